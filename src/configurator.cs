/*
 * Builds one options object of type TU from four sources with a fixed priority: command-line flags
 * over environment variables over a YAML file over defaults. Each source is kept in its own field,
 * and MergeSettings folds it into _options while consulting the higher-priority sources already
 * loaded, so a lower one does not overwrite their fields and sources can be loaded in any order. A
 * field counts as unset only when its value is null. AgentConfig() then copies matching properties
 * into an AgentConfig and checks the required ones.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using YamlDotNet.Serialization;
using CommandLine;
using CommandLine.Text;

namespace common_agent
{
    /// <summary>
    /// TU needs a parameterless constructor because the flag and environment merges create fresh
    /// instances of it.
    /// </summary>
    public class Configurator<TU> where TU: new()
    {
        /// <summary>
        /// Empty means environment names are the bare property names; it is changed only through
        /// SetEnvPrefix.
        /// </summary>
        private string _envPrefix;
        private readonly string _name;
        private readonly string _version;
        private TU _defaultOpts;
        private TU _optsFromEnv;
        private TU _optsFromFile;
        private TU _optsFromFlags;
        /// <summary>
        /// The merged result; null until the first source is loaded, and Settings returns it as it
        /// is.
        /// </summary>
        private TU _options;

        private const string FlagKey = "flags";
        private const string EnvKey = "envs";
        private const string FileKey = "file";
        private const string DefKey = "defaults";

        public Configurator(string name, string version = "unknown")
        {
            _envPrefix = ""; 
            _version = version;
            _name = name;
        }

        public TU Settings()
        {
            return _options;
        }

        public HelpText BindArguments(string[] args)
        {
            // HelpWriter is null so the parser prints nothing; any help or error text is returned
            // to the caller instead.
            var parser = new Parser(with => 
            {
                with.HelpWriter = null;
                with.AutoVersion = false;
                with.AutoHelp = true;
            });
            
            var result = parser.ParseArguments<TU>(args);

            result.WithParsed(parsed => _optsFromFlags = parsed);

            HelpText help = null;
            // Runs on a parse failure and also when --help is given, since AutoHelp reports a help
            // request as a not-parsed result.
            result.WithNotParsed(errs =>
            { 
                help = new HelpText
                {
                    AutoVersion = false,
                    Heading = new HeadingInfo(_name, _version),
                    Copyright = CopyrightInfo.Default,
                    AdditionalNewLineAfterOption = true,
                    AddDashesToOption = true
                };
                help = HelpText.DefaultParsingErrorsHandler(result, help);
                help.AddOptions(result);
            });

            // A non-null help means the flags were not accepted, so nothing is merged and the
            // caller gets the text to show.
            if (help != null)
            {
                return help;
            }

            MergeSettings(FlagKey);

            return null;
        }

        public void SetEnvPrefix(string prefix)
        {
            // Null or empty is ignored and keeps the previous prefix; call this before
            // AutomaticEnv for it to take effect.
            if (string.IsNullOrEmpty(prefix))
                return;

            _envPrefix = prefix.ToUpper();
        }
        
        public void AutomaticEnv()
        {
            var envs = Environment.GetEnvironmentVariables();

            _optsFromEnv = new TU();
            var fields = _optsFromEnv.GetType().GetProperties();

            foreach (var field in fields) {
                // No separator is inserted: prefix "ag" and property Token give the variable name
                // AGTOKEN.
                var envKey = _envPrefix != "" ? (_envPrefix + field.Name).ToUpper(): field.Name.ToUpper();
                if (!envs.Contains(envKey))
                    continue;
                
                // Nullable properties are converted to their underlying type; a string that does
                // not convert makes Convert.ChangeType throw, and nothing here catches it.
                var targetType = Nullable.GetUnderlyingType(field.PropertyType) ?? field.PropertyType;
                field.SetValue(_optsFromEnv, Convert.ChangeType(envs[envKey], targetType));
            }

            MergeSettings(EnvKey);
        }

        public void SetDefault(TU defaults)
        {
            _defaultOpts = defaults;
            // With no earlier source the defaults object itself becomes the options; otherwise it
            // only fills fields that no other source set.
            if (_options == null)
            {
                _options = defaults;
            }
            else
                MergeSettings(DefKey);
        }
        
        public Errors LoadConfigFile(string path)
        {
            // A missing file is reported, not thrown, and leaves the options unchanged.
            if (!File.Exists(path))
            {
                return new Errors("file " + path + " not found");
            }
            
            Errors err = null;

            try
            {
                // YAML keys with no matching property in TU are skipped instead of failing the
                // load.
                var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
                _optsFromFile = deserializer.Deserialize<TU>(File.ReadAllText(path));
                MergeSettings(FileKey);
            }
            catch (Exception e)
            {
                // Keeps the inner exception alongside the message so the deserializer's details
                // stay available.
                err = new Errors(e.Message, e.InnerException);
            }

            return err;
        }

        public (AgentConfig, Errors) AgentConfig()
        {
            if (_options == null)
            {
                return (null, new Errors("nothing to configure"));
            }

            var agentConfig = new AgentConfig();
            Errors err = null;
            try
            {
                var agentFields = agentConfig.GetType().GetProperties();
                foreach (var field in agentFields)
                {
                    // Properties are matched by name only; an AgentConfig property absent from TU,
                    // or null there, keeps its default, and a type mismatch throws into the catch
                    // below.
                    var opts = _options.GetType().GetProperty(field.Name);
                    if (opts == null)
                        continue;

                    var value = opts.GetValue(_options);
                    if (value == null)
                        continue;
                    
                    field.SetValue(agentConfig, value);
                }

                // The three checks run in this order, so a configuration lacking all three reports
                // only the missing token.
                if (string.IsNullOrEmpty(agentConfig.Token))
                {
                    return (null, Constants.ErrMissingToken);
                }
                
                if (string.IsNullOrEmpty(agentConfig.Type))
                {
                    return (null, Constants.ErrMissingType);
                }

                if (string.IsNullOrEmpty(agentConfig.Gateway))
                {
                    return (null, Constants.ErrMissingGateway);
                }

                // LogLevel is derived from Debug here, replacing any value copied for it in the
                // loop above.
                agentConfig.LogLevel = Logger.AssignLogLevel(agentConfig.Debug);
            }
            catch (Exception e)
            {
                agentConfig = null;
                err = new Errors(e.Message);
            }

            return (agentConfig, err);
        }

        private void MergeSettings(string source)
        {
            switch (source)
            {
                case DefKey:
                {
                    var fields = _options.GetType().GetProperties();
                    foreach (var field in fields)
                    {
                        var defValue = field.GetValue(_defaultOpts);
                        var flagValue = _optsFromFlags != null ? field.GetValue(_optsFromFlags) : null;
                        var fileValue = _optsFromFile != null ? field.GetValue(_optsFromFile) : null;
                        var envValue = _optsFromEnv != null ? field.GetValue(_optsFromEnv) : null;
                            
                        // Defaults fill a field only when no loaded source gives it a non-null
                        // value; what _options already holds is not consulted.
                        if (defValue == null || flagValue != null || fileValue != null || envValue != null)
                            continue;
                        
                        field.SetValue(_options, defValue);
                    }
                    break;
                }
                // A flag value always overwrites, since flags have the highest priority. If flags
                // are the first source, they are copied onto a new options object, so that later
                // merges do not write into the flags.
                case FlagKey:
                {
                    if (_options != null)
                    {
                        var fields = _options.GetType().GetProperties();
                    
                        foreach (var field in fields)
                        {
                            var value = field.GetValue(_optsFromFlags);
                            if (value == null)
                                continue;

                            field.SetValue(_options, value);
                        }
                    }
                    else
                    {
                        _options = new TU();
                        // Recursing with _options now set takes the branch above and copies the
                        // non-null flag values onto the fresh object.
                        MergeSettings(FlagKey);
                    }
                    break;
                }
                case EnvKey:
                {
                    if (_options != null)
                    {
                        var fields = _options.GetType().GetProperties();
                        
                        foreach (var field in fields)
                        {
                            var value = field.GetValue(_optsFromEnv);
                            var valueFlag = _optsFromFlags != null ? field.GetValue(_optsFromFlags) : null;
                            
                            // Environment values yield to flags and overwrite anything that came
                            // from the file or the defaults.
                            if (value == null || valueFlag != null)
                                continue;

                            field.SetValue(_options, value);
                        }
                    }
                    else
                    {
                        // With no earlier source the environment object becomes the options as it
                        // is.
                        _options = _optsFromEnv;
                    }
                    break;
                }
                case FileKey:
                {
                    if (_options != null)
                    {
                        var fields = _options.GetType().GetProperties();
                        
                        foreach (var field in fields)
                        {
                            var value = field.GetValue(_optsFromFile);
                            var valueFlag = _optsFromFlags != null ? field.GetValue(_optsFromFlags) : null;
                            var valueEnv = _optsFromEnv != null ? field.GetValue(_optsFromEnv) : null;
                            
                            // File values yield to both flags and environment variables, so they
                            // overwrite only defaults.
                            if (value == null || valueFlag != null || valueEnv != null)
                                continue;

                            field.SetValue(_options, value);
                        }
                    }
                    else
                    {
                        _options = _optsFromFile;
                    }
                    break;
                }
                default:
                    throw new Exception("Merging source " + source + " is not supported");
            }
        }
    }
}
