/*
 * End-to-end tests of the IdentityServer program, grouped as start-up behaviour, request handling
 * and edge cases. Most tests start the built program through their own Server, then assert on HTTP
 * responses and on captured console or file logs. Each test uses a fresh temporary directory and
 * port, so none share files or listeners. StartupAddsEachApiToServiceConfigurations instead builds
 * Startup in-process from the settings file in the test output directory, setting Startup's static
 * inputs before constructing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Melmedex.IdentityServer;
using Melmedex.Tools.Common;
using Melmedex.Tools.RestServiceConfig;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IdentityServer.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task FindsDefaultSettingsInWorkingDirectory_EnvFileTurnsOnConsoleLogging()
        {
            // No -s argument is given, so the program must find service_settings.json in its
            // working directory on its own.
            using var server = new Server();
            server.Write("service_settings.json", Server.Settings(server.Port));
            // The comment line and blank line check that both are skipped when the file is read.
            server.Write("vars.env", "# chosen by the environment file\n\nUSE_CONSOLE_LOGGING=true\n");
            // The variable is emptied, so the "Settings File:" line can only show up in Output if
            // vars.env turned console logging back on.
            await server.Start(new Dictionary<string, string> { ["USE_CONSOLE_LOGGING"] = "" }, "-env", "vars.env").Ready();
            Assert.Contains("Settings File: " + Path.Combine(server.Dir, "service_settings.json"), server.Output);
        }

        [Fact]
        public async Task SettingsArgumentBeatsVariable_UriVariableBeatsSettingsUrl()
        {
            using var server = new Server();
            server.Write("from_variable.json", Server.Settings(server.Port));
            // This file points at port 1, so Ready reaching server.Url proves RESTSERVICE_URI
            // overrode its Url, while the variable's file names the right port yet must lose to
            // the argument.
            string chosen = server.Write("from_argument.json", Server.Settings(1));
            await server.Start(new Dictionary<string, string> { ["RESTSERVICE_SETTINGS"] = "from_variable.json", ["RESTSERVICE_URI"] = server.Url }, "-s", "from_argument.json").Ready();
            // chosen is the absolute path from Write, so the program must log the resolved full
            // path.
            Assert.Contains("Settings File: " + chosen, server.Output);
        }

        [Fact]
        public async Task VersionListsEachLoadedApiInSettingsOrder_WithSecurityHeaders()
        {
            using var server = new Server();
            server.Write("service_settings.json", Server.Settings(server.Port));
            await server.Start().Ready();
            var response = await Server.Http.GetAsync(server.Url + "/version");
            // The first line gives the service version, then one line per API in the order of the
            // ApiSettings array; StartsWith tolerates any trailing text such as a carriage return.
            string[] lines = (await response.Content.ReadAsStringAsync()).Split('\n');
            Assert.StartsWith("Service Version: 1.0.0", lines[0]);
            Assert.StartsWith("ServiceConfiguration: 1.0.0", lines[1]);
            Assert.StartsWith("RestService: 1.0.0", lines[2]);
            Assert.Equal("SAMEORIGIN", response.Headers.GetValues("X-Frame-Options").Single());
            Assert.Equal("none", response.Headers.GetValues("X-Permitted-Cross-Domain-Policies").Single());
            Assert.Contains("API Loaded RestService version 1.0.0", server.Output);
        }

        [Fact]
        public void StartupAddsEachApiToServiceConfigurations()
        {
            // Reads the copy in the test output directory, not a server's temporary one, and
            // remembers it as the settings file for later configuration reads.
            var settings = BaseSettings.FromFile<WebHostSettings>(Path.Combine(AppContext.BaseDirectory, "service_settings.json"), true, false);
            // These static properties must be set before constructing Startup, which reads them.
            Startup.ApiSettingsList = settings.ApiSettings;
            Startup.BaseUrl = settings.Url;
            new Startup();
            var configurations = ((ServiceConfigApiSettings)ApiSettingsRegistry.GetApiSettings("ServiceConfiguration")).ServiceConfigurations;
            // One configuration per API, in the file's order.
            Assert.Equal(new[] { "ServiceConfiguration", "RestService" }, configurations.Select(c => c.ApiName));
            // The second entry is RestService; the expected endpoint is the base URL plus its name
            // and a trailing slash, which depends on the Url held in that file.
            Assert.Equal("http://localhost:5080/RestService/", configurations[1].EndPoint);
        }

        [Fact]
        public void RunHostFalseRunsHooksAndExitsWithoutListening_LoggingToFile()
        {
            using var server = new Server();
            server.Write("service_settings.json", Server.Settings(server.Port, runHost: false));
            // No Ready here, since with RunHost false nothing listens; emptying
            // USE_CONSOLE_LOGGING sends the log to a file instead.
            server.Start(new Dictionary<string, string> { ["USE_CONSOLE_LOGGING"] = "" });
            Assert.Equal(0, server.WaitForExit());
            // Single requires exactly one log file under logs whose name ends with this process
            // id.
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(server.Dir, "logs"), "hpcIdentity_*_" + server.ProcessId + ".log").Single());
            // Hooks still run for registered services even though the host is never started.
            Assert.Contains("Before run action for: Melmedex.Tools.Common.EnvironmentInfoService", log);
            Assert.DoesNotContain("Starting Uri Host", log);
        }
    }

    public class RequestTests
    {
        /// <summary>
        /// Differs from Server.SigningKey so the test can tell which key the program validates
        /// with.
        /// </summary>
        private const string VaultKey = "vault-signing-key-0123456789-abcdefghij";

        /// <summary>
        /// Issuer matches the settings; the token expires five minutes ahead and is HMAC-SHA256
        /// signed, the only algorithm the JWT bearer setup accepts.
        /// </summary>
        private static string Token(string key, string audience) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = "test-issuer",
            Audience = audience,
            Expires = DateTime.UtcNow.AddMinutes(5),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256)
        });

        [Fact]
        public async Task VersionTestNeedsATokenSignedWithTheKeyForTheAudience()
        {
            using var server = new Server();
            server.Write("service_settings.json", Server.Settings(server.Port));
            // Given through KEY_VAULT_FILE, this key is expected to replace the settings key.
            string vault = server.Write("vault.json", $$"""{ "Authentication": { "SigningKey": "{{VaultKey}}" } }""");
            await server.Start(new Dictionary<string, string> { ["KEY_VAULT_FILE"] = vault }).Ready();
            async Task<HttpResponseMessage> Get(string token)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, server.Url + "/version/test");
                if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                return await Server.Http.SendAsync(request);
            }
            // Without a bearer token the protected route answers 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(null)).StatusCode);
            var accepted = await Get(Token(VaultKey, "test-audience"));
            Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
            Assert.StartsWith("Service Version: ", await accepted.Content.ReadAsStringAsync());
            // The settings key is refused once the vault key is loaded, so the key was replaced,
            // not added.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(Token(Server.SigningKey, "test-audience"))).StatusCode);
            // The right key with a wrong audience is still refused.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(Token(VaultKey, "another-audience"))).StatusCode);
        }

        [Theory]
        [InlineData("PRODUCTION", false)]
        [InlineData("TEST", true)]
        public async Task ErrorAnswers500WithTheMessage_StackTraceOnlyWhenVerbose(string environment, bool verbose)
        {
            using var server = new Server();
            server.Write("service_settings.json", Server.Settings(server.Port, environment));
            await server.Start().Ready();
            // The message is URL-encoded; its braces check that it reaches the answer and the log
            // literally.
            var response = await Server.Http.GetAsync(server.Url + "/error?message=broken%20%7Bjob%7D");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("broken {job}", (string)body["message"]);
            // ErrorController.ThrowError appears only when the stack trace is included: true for
            // TEST, false for PRODUCTION.
            Assert.Equal(verbose, body.ToString().Contains("ErrorController.ThrowError"));
            Assert.Contains("System.Exception: broken {job}", server.Output);
        }

        [Theory]
        [InlineData("PRODUCTION", false)]
        [InlineData("LOCAL", true)]
        public async Task CorsAllowsListedOriginsInAnyCase_HttpFormOnlyInLocal(string environment, bool httpAllowed)
        {
            using var server = new Server();
            server.Write("service_settings.json", Server.Settings(server.Port, environment));
            await server.Start().Ready();
            async Task<HttpResponseHeaders> Send(HttpMethod method, string origin)
            {
                var request = new HttpRequestMessage(method, server.Url + "/version");
                request.Headers.Add("Origin", origin);
                request.Headers.Add("Access-Control-Request-Method", "GET");
                return (await Server.Http.SendAsync(request)).Headers;
            }
            // Gives the one allowed origin, or null when the header is missing.
            static string Allowed(HttpResponseHeaders headers) =>
                headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
            var simple = await Send(HttpMethod.Get, "HTTPS://App.Example.TEST");
            Assert.Equal("HTTPS://App.Example.TEST", Allowed(simple));
            Assert.Equal("true", simple.GetValues("Access-Control-Allow-Credentials").Single());
            // An OPTIONS preflight, with Access-Control-Request-Method set, also gets the origin
            // back.
            Assert.Equal("https://app.example.test", Allowed(await Send(HttpMethod.Options, "https://app.example.test")));
            Assert.Null(Allowed(await Send(HttpMethod.Get, "https://other.example.test")));
            // The http form of the listed origin is accepted only in LOCAL.
            Assert.Equal(httpAllowed, Allowed(await Send(HttpMethod.Get, "http://app.example.test")) != null);
        }
    }

    public class EdgeTests
    {
        [Fact]
        public async Task SideLoadedApiResolvesFromTheWorkingDirectory()
        {
            using var server = new Server();
            // The DLL sits only in the working directory, not beside the program, so loading must
            // search there.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SideApi.dll"), Path.Combine(server.Dir, "SideApi.dll"));
            // extraApi starts with a comma because Settings appends it after the last array entry.
            server.Write("service_settings.json", Server.Settings(server.Port, extraApi: """, { "Name": "SideApi", "Assembly": "SideApi", "Version": "1.0.0" }"""));
            await server.Start().Ready();
            Assert.Contains("Resolving " + Path.Combine(server.Dir, "SideApi.dll"), server.Output);
            // The line, delimited by newlines so it is neither first nor last, shows 2.5.0-side
            // rather than the settings' 1.0.0.
            Assert.Contains("\nSideApi: 2.5.0-side\n", await Server.Http.GetStringAsync(server.Url + "/version"));
            // The controller from the side-loaded assembly is routed like a built-in one.
            Assert.Equal("side api", await Server.Http.GetStringAsync(server.Url + "/side"));
        }

        [Fact]
        public async Task CertificateVariablesServeHttpsWithThatCertificate()
        {
            using var server = new Server();
            using var rsa = RSA.Create(2048);
            // A self-signed certificate for localhost, valid from one day before to one day after
            // now, exported below as a password-protected PFX.
            using var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            string pfx = Path.Combine(server.Dir, "server.pfx");
            File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "secret"));
            server.Write("service_settings.json", Server.Settings(server.Port));
            string url = "https://localhost:" + server.Port;
            // The certificate is not trusted, so this client accepts only a server presenting
            // exactly this thumbprint.
            using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, presented, _, _) => presented.Thumbprint == certificate.Thumbprint });
            // The https URI on the same port overrides the settings' http Url.
            var environment = new Dictionary<string, string> { ["RESTSERVICE_CERTIFICATE"] = pfx, ["RESTSERVICE_CERTIFICATE_PASSWORD"] = "secret", ["RESTSERVICE_URI"] = url };
            // The shared Http client would reject this certificate, so Ready gets this client and
            // the https URL.
            await server.Start(environment).Ready(client, url);
            Assert.StartsWith("Service Version: ", await client.GetStringAsync(url + "/version"));
        }

        [Fact]
        public void MissingSettingsFileCrashIsLoggedAndPublished()
        {
            using var server = new Server();
            // No settings file is written, so start-up must fail; Ready is skipped.
            server.Start("-s", "missing_settings.json");
            Assert.NotEqual(0, server.WaitForExit());
            // The crash must be logged both as information and as a fatal error, then published to
            // the monitor.
            Assert.Contains("Info Unhandled Exception", server.Output);
            Assert.Contains("Fatal System.IO.FileNotFoundException: Settings file not found: missing_settings.json", server.Output);
            Assert.Contains("Monitor published on Exceptions: Settings file not found: missing_settings.json", server.Output);
        }

        [Fact]
        public async Task TerminationLogsExit()
        {
            using var server = new Server();
            server.Write("service_settings.json", Server.Settings(server.Port));
            // Ready first ensures the program is running when SIGTERM arrives.
            await server.Start().Ready();
            server.Terminate();
            server.WaitForExit();
            // Exit is logged only on an orderly shutdown after the signal.
            Assert.Contains("Info Exit.", server.Output);
        }
    }
}
