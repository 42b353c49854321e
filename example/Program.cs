using System;
using System.Threading;
using Api;
using common_agent;
using Gateway;
using Microsoft.Extensions.Logging;
using Action = Gateway.Action;

namespace example
{
    /// <summary>
    /// A small agent: it keeps the things the gateway sends, echoes writes back as WRITE deltas and
    /// answers actions with their parameter.
    /// </summary>
    public class ExampleAgent : IBaseAgent
    {
        private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(10);
        private readonly BaseCache<ulong, Thing> _things = new BaseCache<ulong, Thing>();
        private readonly ILogger _logger;
        private IService _service;

        public ExampleAgent(LogLevel level)
        {
            _logger = Logger.CreateLogger<ExampleAgent>(level);
        }

        public Errors Initialize(CancellationToken ctx, IService service)
        {
            _service = service;
            return null;
        }

        public Errors HandleThing(Thing thing)
        {
            return _things.Save(thing.Id.ThingId, thing);
        }

        public Errors HandleConfiguration(Config config)
        {
            return _things.Get(config.Id.ThingId).Item2;
        }

        public Errors HandleProperty(Property property)
        {
            return _things.Get(property.Id.ThingId).Item2;
        }

        public Errors HandleDelete(Delete delete)
        {
            return _things.Delete(delete.Id.ThingId);
        }

        /// <summary>
        /// Sends the written value back to the gateway as a WRITE delta and waits for its ack.
        /// </summary>
        public Errors HandleWrite(Write write)
        {
            var err = _things.Get(write.Id.ThingId).Item2;
            if (err != null)
            {
                return err;
            }

            var update = new UpdateBuilder();
            update.AddDelta(write.Id.ThingId, write.Id.Name, Delta.Types.DeltaType.Write, write.Value);
            return Acked(_service.UpdateValue(update.Get()));
        }

        public Errors HandleMultipleWrite(Writes writes)
        {
            var errors = new MultiError();
            foreach (var write in writes.Writes_)
            {
                var err = HandleWrite(write);
                if (err != null)
                {
                    errors.Append(err);
                }
            }

            return errors.Count() == 0 ? null : new Errors(errors.FullMessage());
        }

        /// <summary>
        /// Answers the action with its own parameter as output.
        /// </summary>
        public Errors HandleAction(Action action)
        {
            var err = _things.Get(action.Id.ThingId).Item2;
            if (err != null)
            {
                return err;
            }

            return Acked(_service.ResponseToAction(new ActionResponse {Id = action.Id, Output = action.Parameter}));
        }

        public Errors HandleComState(ComState state)
        {
            _logger.LogInformation($"Communication status {state.Status}: {state.Msg}");
            return null;
        }

        public Errors Close()
        {
            return _things.Clean();
        }

        private static Errors Acked(IWaitToken token)
        {
            var ack = token.Wait(AckTimeout).Result;
            return ack.Status == ResponseStatus.Error ? new Errors(ack.Msg) : null;
        }
    }

    public static class Program
    {
        private const string Version = "1.0.0";

        /// <summary>
        /// Configures from flags, AGENT* variables, the -c YAML file and defaults, then runs the
        /// agent until Ctrl+C.
        /// </summary>
        public static int Main(string[] args)
        {
            var configurator = new Configurator<BaseArguments>("example", Version);
            var help = configurator.BindArguments(args);
            if (help != null)
            {
                Console.WriteLine(help);
                return 1;
            }

            configurator.SetEnvPrefix("agent");
            configurator.AutomaticEnv();
            var file = configurator.Settings().ConfigFile;
            var fileErr = string.IsNullOrEmpty(file) ? null : configurator.LoadConfigFile(file);
            if (fileErr != null)
            {
                Console.Error.WriteLine(fileErr.Message);
                return 1;
            }

            configurator.SetDefault(new BaseArguments {Type = "example", Debug = false});
            if (configurator.Settings().Version == true)
            {
                Console.WriteLine("example agent " + Version);
                return 0;
            }

            var (cfg, err) = configurator.AgentConfig();
            if (err != null)
            {
                Console.Error.WriteLine(err.Message);
                return 1;
            }

            Client.NewClient(cfg).Run(new ExampleAgent(cfg.LogLevel), new CancellationTokenSource());
            return 0;
        }
    }
}
