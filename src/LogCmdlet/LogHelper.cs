using System.IO;
using ConfigManager;
using LogCmdlet.API;
using LogCmdlet.API.Interfaces;
using SharedModels;

namespace LogCmdlet
{
    /// <summary>
    /// The settings file omConnectors.conf beside this assembly, and the log file beside it.
    /// </summary>
    public static class LogHelper
    {
        private static readonly string _folder = Path.GetDirectoryName(typeof(LogHelper).Assembly.Location);

        public static Configurator<ConfigInstance> Configurator { get; } = new Configurator<ConfigInstance>(Path.Combine(_folder, "omConnectors.conf"));

        public static ConfigInstance Config => Configurator.Config;

        public static ILogManager LogManager { get; } = new LogManager(Path.Combine(_folder, "omConnectors.log"));
    }
}
