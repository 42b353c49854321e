using System;
using System.Buffers.Binary;
using System.IO;
using ValueTuple = System.ValueTuple;
using Grpc.Core;

namespace common_agent
{
    /// <summary>
    /// Helpers for TLS setup, timestamps and data type names and sizes.
    /// </summary>
    public static class Utils
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        
        /// <summary>
        /// The CA certificate is required; a client certificate is used only when both cert and key
        /// are non-empty, otherwise server-only TLS is set up.
        /// </summary>
        public static ValueTuple<SslCredentials, Errors> LoadTLSFiles(string cacert, string clicert, string clikey)
        {
            if (String.IsNullOrEmpty(cacert)) {
                return (null, Constants.ErrMissingCA);
            }

            SslCredentials cred = null;
            Errors err = null;
            try {
                if (!String.IsNullOrEmpty(clicert) && !String.IsNullOrEmpty(clikey)) {
                    cred = new SslCredentials(File.ReadAllText(cacert),
                        new KeyCertificatePair(File.ReadAllText(clicert), File.ReadAllText(clikey)));
                } else {
                    cred = new SslCredentials(File.ReadAllText(cacert));
                }
            }
            catch (Exception e)
            {
                cred = null;
                err = new Errors(e.Message);
            }

            return (cred, err);
        }
        
        /// <summary>
        /// The current Unix time in milliseconds, as UnixMilliEpoch.
        /// </summary>
        public static long UnixMilli()
        {
            return UnixMilliEpoch();
        }
        
        /// <summary>
        /// Milliseconds since 1970-01-01 UTC; one second past the epoch gives 1000.
        /// </summary>
        public static long UnixMilliEpoch()
        {
            return (long)(DateTime.UtcNow - UnixEpoch).TotalMilliseconds;
        }
        
        /// <summary>
        /// Fixed width in bytes of numeric and boolean types; nil, string, array, object and
        /// unknown types give 0, so 0 means no fixed size.
        /// </summary>
        public static int DataTypeBytesLength(DataTypes dataType)
        {
            switch (dataType)
            {
                case DataTypes.DataTypeInt8:
                case DataTypes.DataTypeUInt8:
                case DataTypes.DataTypeBoolean:
                    return 1;
                case DataTypes.DataTypeInt16:
                case DataTypes.DataTypeUInt16:
                    return 2;
                case DataTypes.DataTypeInt32:
                case DataTypes.DataTypeUInt32:
                case DataTypes.DataTypeFloat32:
                    return 4;
                case DataTypes.DataTypeInt64:
                case DataTypes.DataTypeUInt64:
                case DataTypes.DataTypeFloat64:
                    return 8;
                default:
                    return 0;
            }
        }
        
        /// <summary>
        /// Inverse of DataTypeFromString for every known type; anything else maps to "unknown".
        /// </summary>
        public static string DataTypeToString(DataTypes dataType)
        {
            switch (dataType)
            {
                case DataTypes.DataTypeNil:
                    return "nil";
                case DataTypes.DataTypeBoolean:
                    return "boolean";
                case DataTypes.DataTypeInt8:
                    return "int8";
                case DataTypes.DataTypeUInt8:
                    return "uint8";
                case DataTypes.DataTypeInt16:
                    return "int16";
                case DataTypes.DataTypeUInt16:
                    return "uint16";
                case DataTypes.DataTypeInt32:
                    return "int32";
                case DataTypes.DataTypeUInt32:
                    return "uint32";
                case DataTypes.DataTypeFloat32:
                    return "float32";
                case DataTypes.DataTypeInt64:
                    return "int64";
                case DataTypes.DataTypeUInt64:
                    return "uint64";
                case DataTypes.DataTypeFloat64:
                    return "float64";
                case DataTypes.DataTypeString:
                    return "string";
                case DataTypes.DataTypeArray:
                    return "array";
                case DataTypes.DataTypeObject:
                    return "object";
                default:
                    return "unknown";
            }
        }
        
        /// <summary>
        /// Matching is exact and case-sensitive; an unknown name gives Nil plus an error, so check
        /// the error before using the type.
        /// </summary>
        public static ValueTuple<DataTypes, Errors> DataTypeFromString(string dataType)
        {
            switch (dataType)
            {
                case "nil":
                    return (DataTypes.DataTypeNil, null);
                case "boolean":
                    return (DataTypes.DataTypeBoolean, null);
                case "int8":
                    return (DataTypes.DataTypeInt8, null);
                case "uint8":
                    return (DataTypes.DataTypeUInt8, null);
                case "int16":
                    return (DataTypes.DataTypeInt16, null);
                case "uint16":
                    return (DataTypes.DataTypeUInt16, null);
                case "int32":
                    return (DataTypes.DataTypeInt32, null);
                case "uint32":
                    return (DataTypes.DataTypeUInt32, null);
                case "float32":
                    return (DataTypes.DataTypeFloat32, null);
                case "int64":
                    return (DataTypes.DataTypeInt64, null);
                case "uint64":
                    return (DataTypes.DataTypeUInt64, null);
                case "float64":
                    return (DataTypes.DataTypeFloat64, null);
                case "string":
                    return (DataTypes.DataTypeString, null);
                case "array":
                    return (DataTypes.DataTypeArray, null);
                case "object":
                    return (DataTypes.DataTypeObject, null);
                default:
                    return (DataTypes.DataTypeNil, Constants.ErrUnknownDataType);
            }
        }
    }
}
