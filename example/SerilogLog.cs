/*
 * Passes each of the host's three log levels straight to a Serilog logger with the same template
 * and arguments, so Serilog still binds the arguments to the template's named properties.
 */
namespace Syvivel.Models.Providers
{
    /// <summary>An ILog writing to a Serilog logger.</summary>
    public class SerilogLog : ILog
    {
        private readonly Serilog.ILogger _logger;

        public SerilogLog(Serilog.ILogger logger) => _logger = logger;

        public void Debug(string template, params object[] args) => _logger.Debug(template, args);
        public void Information(string template, params object[] args) => _logger.Information(template, args);
        public void Warning(string template, params object[] args) => _logger.Warning(template, args);
    }
}
