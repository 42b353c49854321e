/*
 * Shared string constants and error instances: key names and state values for thing descriptions
 * and commands, the protocol version sent to the gateway, and Errors objects created once so the
 * same instance is returned wherever one of these errors occurs.
 */
using System;
namespace common_agent
{
    public static class Constants
    {
        public const string DebugKey = "debug";
        public const string GatewayKey = "gateway";
        public const string TypeKey = "type";
        public const string TokenKey = "token";
        /// <summary>
        /// Client sends ProtocolVersionValue under the header name protocol_version, the same text
        /// as this key, next to type and token headers whose names match TypeKey and TokenKey.
        /// </summary>
        public const string ProtocolVersionKey = "protocol_version";
        public const string ProtocolVersionValue = "v1.1.2";

        public const string ActionConnect = "connect";
        public const string ActionDisconnect = "disconnect";
        public const string ActionSetRate = "set_rate";
        
        /// <summary>
        /// State values are plain lowercase strings, so any comparison with them has to use exactly
        /// this text and case.
        /// </summary>
        public const string StatePropertyValueCreated = "created";
        public const string StatePropertyValueRegistered = "registered";
        public const string StatePropertyValueDisconnected = "disconnected";
        public const string StatePropertyValueConnected = "connected";
        public const string StatePropertyValueAutoReconnect = "auto_reconnect";
        public const string StatePropertyValueWorking = "working";
        public const string StatePropertyValueError = "error";
        public const string StatePropertyValueWithError = "with_error";
        public const string StatePropertyValueLost = "connection_lost";

        // ////////////////////////
        // W3C WoT Thing keywords //
        // ////////////////////////

        // data schema keywords
        public const string IdKey = "id";
        public const string NameKey = "name";
        public const string TitleKey = "title";
        public const string DescriptionKey = "description";
        public const string SemanticTypeKey = "@type";
        public const string HrefKey = "href";
        
        // Thing keywords
        public const string LinksKey = "links";
        public const string ThingPropertiesKey = "properties";
        public const string ThingActionsKey = "actions";
        
        // auxiliary properties
        public const string ThingStatePropertyKey = "_state";
        /// <summary>
        /// These auxiliary property names all start with an underscore, unlike every other key in
        /// this class.
        /// </summary>
        public const string ThingConfigPropertyKey = "_configuration";
        public const string ThingRatePropertyKey = "_rate";
        
        // Property fields
        public const string PropertyReadOnlyKey = "readOnly";
        /// <summary>
        /// These keys are JSON key names and so are case-sensitive; spellings such as readOnly must
        /// be kept exactly.
        /// </summary>
        public const string PropertyIntendedKey = "intent";
        /// <summary>
        /// Has the same text, "type", as TypeKey; which meaning applies depends on where the key is
        /// read.
        /// </summary>
        public const string PropertyDataTypeKey = "type";
        public const string PropertyValueKey = "value";
        public const string PropertyMinimumKey = "minimum";
        public const string PropertyMaximumKey = "maximum";
        public const string PropertyUnitKey = "unit";
        
        // Action fields
        public const string ActionParameterKey = "input";
        public const string ActionOutputKey = "output";
        public const string ActionStatusKey = "status";
        public const string ActionPendingTimeKey = "timeRequested";
        public const string ActionCompletedTimeKey = "timeCompleted";
        
        // errors
        public static readonly Errors ErrNotFound = new Errors("not found");
        /// <summary>
        /// Each error is a single static instance, so code such as BaseCache.Get returns this exact
        /// object and callers can test for it by reference as well as by message.
        /// </summary>
        public static readonly Errors ErrInvalidMsg = new Errors("invalid message");
        public static readonly Errors ErrAlreadyExists = new Errors("already exists");
        public static readonly Errors ErrWrongVersion = new Errors("wrong version");
        public static readonly Errors ErrNotSupported = new Errors("not supported");
        public static readonly Errors ErrNotConfigured = new Errors("not configured");
        public static readonly Errors ErrInvalidAddress = new Errors("invalid endpoint address");
        public static readonly Errors ErrInvalidValue = new Errors("invalid value");
        public static readonly Errors ErrTimedOut = new Errors("took too long");
        public static readonly Errors ErrUnknownCommand = new Errors("unknown command");
        public static readonly Errors ErrUnknownDataType = new Errors("unknown data type");
        public static readonly Errors ErrConfigNotFound = new Errors("configuration not found");
        public static readonly Errors ErrConfigEmpty = new Errors("empty configuration");
        public static readonly Errors ErrDeviceNotConnected = new Errors("device is not connected");

        // AgentConfig Errors
        public static readonly Errors ErrMissingToken = new Errors("missing agent token");
        /// <summary>
        /// Configurator.AgentConfig returns ErrMissingToken, ErrMissingType and ErrMissingGateway,
        /// checking them in that order.
        /// </summary>
        public static readonly Errors ErrMissingType = new Errors("missing agent type");
        public static readonly Errors ErrMissingGateway = new Errors("missing gateway address");
        public static readonly Errors ErrMissingCA = new Errors("missing CA certificate");
        public static readonly Errors ErrInvalidCertificates = new Errors("invalid certificate/s");
    }
}
