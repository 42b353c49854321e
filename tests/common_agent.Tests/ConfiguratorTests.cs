using System;
using System.IO;
using common_agent;
using Microsoft.Extensions.Logging;
using Xunit;

namespace common_agent.Tests
{
    public class ConfiguratorTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FlagsBeatEnvBeatFileBeatDefaults(bool fileBeforeEnv)
        {
            Environment.SetEnvironmentVariable("CFGTESTTOKEN", "env-token");
            Environment.SetEnvironmentVariable("CFGTESTGATEWAY", "env-gateway");
            Environment.SetEnvironmentVariable("CFGTESTDEBUG", "true");
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "token: file-token\ngateway: file-gateway\ngateway-ca: file-ca\n");

            var configurator = new Configurator<BaseArguments>("test");
            Assert.Null(configurator.BindArguments(new[] {"-t", "flag-token", "-c", file}));
            configurator.SetEnvPrefix("cfgtest");
            if (fileBeforeEnv)
            {
                Assert.Null(configurator.LoadConfigFile(file));
            }

            configurator.AutomaticEnv();
            if (!fileBeforeEnv)
            {
                Assert.Null(configurator.LoadConfigFile(configurator.Settings().ConfigFile));
            }

            configurator.SetDefault(new BaseArguments {Type = "default-type", GatewayCA = "default-ca", GatewayCliCert = "default-cert"});
            var (cfg, err) = configurator.AgentConfig();
            File.Delete(file);

            Assert.Null(err);
            Assert.Equal("flag-token", cfg.Token);
            Assert.Equal("env-gateway", cfg.Gateway);
            Assert.Equal("file-ca", cfg.GatewayCA);
            Assert.Equal("default-type", cfg.Type);
            Assert.Equal("default-cert", cfg.GatewayCliCert);
            Assert.Equal(LogLevel.Trace, cfg.LogLevel);
        }

        [Fact]
        public void BadFlagGivesHelpText()
        {
            var help = new Configurator<BaseArguments>("test").BindArguments(new[] {"--no-such-flag"});

            Assert.NotNull(help);
            Assert.Contains("--token", help.ToString());
        }

        [Fact]
        public void MissingFileIsAnError()
        {
            Assert.NotNull(new Configurator<BaseArguments>("test").LoadConfigFile("/no/such/file.yaml"));
        }

        [Theory]
        [InlineData(null, "type", "gateway", "missing agent token")]
        [InlineData("token", null, "gateway", "missing agent type")]
        [InlineData("token", "type", null, "missing gateway address")]
        public void MissingRequiredValueIsAnError(string token, string type, string gateway, string message)
        {
            var configurator = new Configurator<BaseArguments>("test");
            configurator.SetDefault(new BaseArguments {Token = token, Type = type, Gateway = gateway});

            var (cfg, err) = configurator.AgentConfig();

            Assert.Null(cfg);
            Assert.Equal(message, err.Message);
        }
    }
}
