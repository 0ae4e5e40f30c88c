using System.Diagnostics;
using System.Net.Sockets;

namespace Syvivel.Tests
{
    /// <summary>moto_server (Python's moto) on a free loopback port, serving ACM, Secrets Manager and STS.</summary>
    public sealed class MotoServer : IDisposable
    {
        private readonly Process _process;

        public MotoServer()
        {
            var port = TestDeployment.FreePort();
            Url = $"http://127.0.0.1:{port}";
            _process = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // the AWS SDK's own way to point STS (the assume-role sign-in) elsewhere
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_STS", Url);

            for (var tries = 0; ; tries++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException) when (tries < 100 && !_process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Url { get; }

        public void Dispose()
        {
            _process.Kill(true);
            _process.Dispose();
        }
    }
}
