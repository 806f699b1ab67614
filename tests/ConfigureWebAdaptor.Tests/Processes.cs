/*
 * Runs built assemblies with the dotnet host and captures what they print, so tests drive the tool
 * and the WebAdaptorStub page server as separate processes. Both locate their DLLs through
 * Tool.Built, relative to where this test assembly runs. A Stub picks its own loopback ports and
 * certificate path, starts the stub, and waits until it reports that it is listening. Stop or
 * Dispose kills it and deletes the certificate. Tool.Run can point the tool at that certificate so
 * an https run trusts it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ConfigureWebAdaptor.Tests
{
    /// <summary>
    /// Runs the built tool as a process, as a user would: every run ends in Environment.Exit.
    /// </summary>
    static class Tool
    {
        // This assembly runs from tests/ConfigureWebAdaptor.Tests/bin/CONFIGURATION/TFM.
        static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));

        /// <summary>
        /// Five parents climb TFM, CONFIGURATION, bin, ConfigureWebAdaptor.Tests and tests to the
        /// repository root. For project "src" this gives ROOT/src/bin/CONFIGURATION/TFM/dll, so the
        /// tool must be built with the same configuration and framework as the tests.
        /// </summary>
        public static string Built(string project, string dll)
        {
            string root = Output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
            return Path.Combine(root, project, "bin", Output.Parent.Name, Output.Name, dll);
        }

        public static ProcessStartInfo StartInfo(string dll, IEnumerable<string> args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(dll);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            return start;
        }

        /// <summary>
        /// certFile is set only for https runs against a stub.
        /// </summary>
        public static (int ExitCode, string Output) Run(string? certFile, params string[] args)
        {
            ProcessStartInfo start = StartInfo(Built("src", "ConfigureWebAdaptor.dll"), args);
            if (certFile != null)
            {
                // The stub writes a self-signed certificate here; this variable lets TLS stacks
                // that honour SSL_CERT_FILE trust it.
                start.Environment["SSL_CERT_FILE"] = certFile;
            }
            using Process process = Process.Start(start)!;
            // Standard error is drained in the background while standard output is read, so
            // neither pipe can fill and block the child.
            Task<string> errors = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + errors.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    /// <summary>
    /// The setup page stand-in, started on free loopback ports for one test and stopped after it.
    /// </summary>
    sealed class Stub : IDisposable
    {
        /// <summary>
        /// Both ports come from FreePort, and the stub binds them itself after being handed them on
        /// its command line.
        /// </summary>
        public readonly int HttpPort = FreePort();
        public readonly int HttpsPort = FreePort();
        public readonly string CertFile = Path.GetTempFileName();
        readonly StringBuilder lines = new StringBuilder();
        readonly Process process;

        /// <summary>
        /// Blocks for up to 60 seconds until the stub prints the line that begins with "Listening",
        /// which it writes only after its server has started.
        /// </summary>
        public Stub()
        {
            ManualResetEventSlim listening = new ManualResetEventSlim();
            process = new Process { StartInfo = Tool.StartInfo(Tool.Built("stubs/WebAdaptorStub", "WebAdaptorStub.dll"),
                new[] { HttpPort.ToString(), HttpsPort.ToString(), "admin", "s3cret", CertFile }) };
            // Output events arrive on another thread, so every access to lines takes its lock.
            process.OutputDataReceived += (sender, e) =>
            {
                lock (lines)
                {
                    lines.AppendLine(e.Data);
                }
                // e.Data is null once the stream ends.
                if (e.Data != null && e.Data.StartsWith("Listening"))
                {
                    listening.Set();
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            if (!listening.Wait(TimeSpan.FromSeconds(60)))
            {
                Dispose();
                throw new InvalidOperationException("The stand-in did not start: " + process.StandardError.ReadToEnd());
            }
        }

        /// <summary>Stops the stand-in and returns all that it printed.</summary>
        public string Stop()
        {
            // WaitForExit inside Dispose lets the asynchronous output reader finish, so lines is
            // complete before it is read.
            Dispose();
            lock (lines)
            {
                return lines.ToString();
            }
        }

        /// <summary>
        /// Harmless to call twice, as Stop followed by the using block does: the process has exited
        /// by then, and File.Delete ignores a missing file.
        /// </summary>
        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            File.Delete(CertFile);
        }

        /// <summary>
        /// Port 0 makes the system choose an unused port; the listener is stopped so the port is
        /// free for the caller to bind.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
