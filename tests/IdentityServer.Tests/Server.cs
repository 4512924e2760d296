/*
 * Runs the built IdentityServer program as a child dotnet process for end-to-end tests. Each
 * instance has its own temporary working directory and a loopback port chosen at construction.
 * Tests write settings and other files into Dir and call Start with variables and arguments. They
 * then call Ready to poll /version, or WaitForExit when the program should stop by itself.
 * Standard output and error are gathered under a lock so tests can assert on log text. Start must
 * come before Ready, WaitForExit, Terminate and ProcessId, since process stays null until then.
 * Dispose kills the process tree and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace IdentityServer.Tests
{
    /// <summary>The built server started with dotnet in a temporary working directory, on a free localhost port.</summary>
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// Written into the Authentication section by Settings; RequestTests expects tokens signed
        /// with it to be rejected once a vault file supplies another key.
        /// </summary>
        public const string SigningKey = "test-signing-key-0123456789-abcdefghij";
        /// <summary>
        /// Shared by every Server and test, so it is never disposed here.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Maps the test output folder onto the program's, for example
        /// .../tests/IdentityServer.Tests/bin/Debug/ to
        /// .../src/IdentityServer/bin/Debug/IdentityServer.dll; if the path lacks that segment it
        /// stays unchanged.
        /// </summary>
        private static readonly string ProgramDll = Path.Combine(AppContext.BaseDirectory.Replace(
            Path.Combine("tests", "IdentityServer.Tests"), Path.Combine("src", "IdentityServer")), "IdentityServer.dll");
        /// <summary>
        /// Appended to from two event-handler threads, so every read and write takes a lock on it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        public string Dir { get; } = Directory.CreateTempSubdirectory("identity-server-test").FullName;
        /// <summary>
        /// The OS reported this port free when it was chosen, but nothing holds it until the
        /// program binds.
        /// </summary>
        public int Port { get; } = FreePort();
        public string Url => "http://localhost:" + Port;
        public string Output { get { lock (output) return output.ToString(); } }
        public int ProcessId => process.Id;

        /// <summary>
        /// The $$ raw string keeps single braces literal and interpolates only {{...}}; runHost
        /// becomes "true" or "false". extraApi is pasted inside the ApiSettings array, so it must
        /// start with a comma. The first entry's $type names a class in the Stubs assembly, read
        /// through FromFile's TypeNameHandling.Auto.
        /// </summary>
        public static string Settings(int port, string environment = "PRODUCTION", bool runHost = true, string extraApi = "") => $$"""
            { "Url": "http://localhost:{{port}}", "RunHost": {{runHost.ToString().ToLower()}}, "EnvironmentName": "{{environment}}",
              "MicrosoftLogLevel": "Warning", "AllowedCorsOrigins": [ "https://app.example.test" ],
              "Authentication": { "SigningKey": "{{SigningKey}}", "Issuer": "test-issuer", "Audience": "test-audience" },
              "ApiSettings": [
                { "$type": "Melmedex.Tools.RestServiceConfig.ServiceConfigApiSettings, Stubs", "Name": "ServiceConfiguration", "Assembly": "Stubs", "Version": "1.0.0" },
                { "Name": "RestService", "Assembly": "RestService", "Version": "1.0.0" }{{extraApi}} ] }
            """;

        /// <summary>
        /// Returns the full path so a test can pass it on or compare it with logged paths.
        /// </summary>
        public string Write(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Starts with console logging unless the environment given sets USE_CONSOLE_LOGGING.</summary>
        public Server Start(Dictionary<string, string> environment, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(ProgramDll);
            args.ToList().ForEach(info.ArgumentList.Add);
            // Set before the caller's variables, so any caller entry for USE_CONSOLE_LOGGING, such
            // as an empty value, replaces this default.
            info.Environment["USE_CONSOLE_LOGGING"] = "true";
            foreach (var variable in environment) info.Environment[variable.Key] = variable.Value;
            process = new Process { StartInfo = info };
            // At end of stream e.Data is null, which adds an empty line.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            // The asynchronous reads may only begin after Start; they keep both pipes drained so
            // the child never blocks on a full buffer.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return this;
        }

        public Server Start(params string[] args) => Start(new Dictionary<string, string>(), args);

        /// <summary>Waits until GET /version answers at the base URL.</summary>
        public async Task<Server> Ready(HttpClient client = null, string baseUrl = null)
        {
            // Retries every 200 ms for up to 60 seconds; the loop's step awaits the delay.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(200))
            {
                // Fails at once with the collected output rather than waiting out the timeout.
                if (process.HasExited) throw new Exception("Server exited:\n" + Output);
                try
                {
                    (await (client ?? Http).GetAsync((baseUrl ?? Url) + "/version")).Dispose();
                    return this;
                }
                catch (HttpRequestException) { }
            }
            throw new TimeoutException("Server did not answer:\n" + Output);
        }

        public int WaitForExit()
        {
            // The timed wait gives up after 60 seconds; the untimed wait that follows returns only
            // when redirected output is fully read, so Output is complete for assertions.
            if (!process.WaitForExit(60000)) throw new TimeoutException("Server did not exit:\n" + Output);
            process.WaitForExit();
            return process.ExitCode;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        /// <summary>
        /// Sends signal 15 (SIGTERM) through libc, so this works only where libc exists; unlike
        /// Kill, it lets the program shut down and log its exit.
        /// </summary>
        public void Terminate() => kill(process.Id, 15);

        private static int FreePort()
        {
            // Port 0 asks the OS to pick any free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kills the whole tree if still running; the wait below ensures exit before the
            // directory, which holds its logs, is deleted.
            if (process != null && !process.HasExited) process.Kill(true);
            process?.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
