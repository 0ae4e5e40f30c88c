namespace Syvivel.Models.Providers
{
    /// <summary>The log the host hands a provider. Templates are Serilog message templates.</summary>
    public interface ILog
    {
        void Debug(string template, params object[] args);
        void Information(string template, params object[] args);
        void Warning(string template, params object[] args);
    }
}
