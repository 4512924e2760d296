/*
 * Boots the identity web service. Main first sets the process identity and registers settings
 * hooks, then registers assembly-resolve, crash and exit handlers, and reads command-line switches
 * and environment variables to choose an environment file and a settings file, in that order. The
 * environment file is loaded before logging is chosen. The settings file then creates the
 * registered services. Run takes each service in ServiceCollection through hooks around building
 * and running the host that CreateWebHostBuilder assembles, which also passes the URL and API list
 * to Startup through static properties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Melmedex.HPC.LogUtilities;
using Melmedex.HPC.Tools.Mvc;
using Melmedex.Tools.Common;
using Melmedex.Application.AzureKeyVault;
using Melmedex.Rsm.Utilities;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Logging;
using Melmedex.Monitoring.Core;
using System.Net;
using System.Reflection;
using System.IO;
using System.Linq;
using EnvironmentName = Melmedex.Tools.Common.EnvironmentName;
using LogLevel = Melmedex.HPC.LogUtilities.LogLevel;
using Monitor = Melmedex.Monitoring.Core.Monitor;

namespace Melmedex.IdentityServer
{
    /// <summary>
    /// All members are static; SettingsFile and EnvironmentFile are process-wide state that Main
    /// fills in before Run.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Handles AppDomain.AssemblyResolve for assemblies the runtime could not find. It keeps
        /// the simple name before the first comma and probes three folders in order: the working
        /// directory, the folder holding this program's assembly, and that folder's parent. Each
        /// probe goes through CheckAssemblyExists, so both the bare name and the name with .dll
        /// appended are tried.
        /// </summary>
        private static Assembly CurrentDomain_LocalAssemblyResolver(object source, ResolveEventArgs e)
        {
            // expecting something like: SigningTest, Version=0.1.7683.33446, Culture=neutral, PublicKeyToken=null
            string assemblyRequested = e.Name.Split(',')[0];
            // First probe, e.g. Foo.Bar becomes Foo.Bar in the working directory, then Foo.Bar.dll
            // there.
            string localFileAssumption = Path.Combine(System.Environment.CurrentDirectory, assemblyRequested);
            localFileAssumption = CheckAssemblyExists(localFileAssumption);
            if (string.IsNullOrWhiteSpace(localFileAssumption))
            {
                // hasty search for library called the same way in parent directories (it's possible there's another symlink to working dir)
                FileInfo filename = new FileInfo(typeof(Program).GetTypeInfo().Assembly.Location);
                // The second probe uses the folder of this program's assembly, which need not be
                // the working directory.
                DirectoryInfo localFileAssumptionDir = filename.Directory;
                localFileAssumption = Path.Combine(localFileAssumptionDir.FullName, assemblyRequested);
                localFileAssumption = CheckAssemblyExists(localFileAssumption);
                if (string.IsNullOrWhiteSpace(localFileAssumption))
                {
                    // Third and last probe: the parent of that folder.
                    localFileAssumption = Path.Combine(localFileAssumptionDir.Parent.FullName, assemblyRequested);
                    localFileAssumption = CheckAssemblyExists(localFileAssumption);
                    if (string.IsNullOrWhiteSpace(localFileAssumption))
                    {
                        // Returning null tells the runtime this handler could not resolve the
                        // name, so the load fails as it would without the handler.
                        return null;
                    }
                }

            }
            LogService.Info("Resolving {0}", localFileAssumption);
            // The log line above records which file answered the request before LoadFrom loads it
            // from that path.
            return Assembly.LoadFrom(localFileAssumption);
        }

        /// <summary>
        /// Returns the path if a file exists there, otherwise the path with .dll appended if that
        /// exists, otherwise null. A path that already ends in .dll gets no second suffix: a
        /// missing Foo.dll returns null at once, while a missing Foo goes on to try Foo.dll.
        /// </summary>
        private static string CheckAssemblyExists(string expectedAssembly)
        {
            if (File.Exists(expectedAssembly))
            {
                return expectedAssembly;
            }
            else
            {
                if (expectedAssembly.EndsWith(".dll")) { return null; }
                expectedAssembly += ".dll";
                if (File.Exists(expectedAssembly))
                {
                    return expectedAssembly;
                }
            }
            return null;
        }

        /// <summary>
        /// This is the default name. RESTSERVICE_SETTINGS replaces it, and a -s argument then
        /// overrides both, because the argument loop runs after the variable is checked.
        /// </summary>
        public static string SettingsFile { get; set; } = "service_settings.json";

        /// <summary>
        /// Stays null unless -env or RESTSERVICE_ENVIRONMENT gives a value. The variable is read
        /// after the arguments, so it wins over -env.
        /// </summary>
        public static string EnvironmentFile { get; set; }


        public static async Task Main(string[] args)
        {
            // settings should be immediately read allowing for console debugging setup, 
            // beware of initializations in derived classes which might print to log.

            ConsoleUtils.SetDebugTitleIfDebug("Identity Server");
            // if service authentication is required, then for single user mode, the credentials to be used need to be obtained
            String currentUserIdentity = IdentityHelper.CurrentIdentity;
            // Special admin accounts reduce to the second part of the split identity, and other
            // identities to a form valid in a file name, so the result can be embedded in
            // ServiceInfo below.
            currentUserIdentity = IdentityHelper.IsSpecialAdminAccount(currentUserIdentity) ? IdentityHelper.SplitIdentity(currentUserIdentity).Item2 : IdentityHelper.FileNameValidForm(currentUserIdentity);
            // make service info settings so service can write a file out with that name based on security context
            BaseSettings.ServiceInfo = System.Net.Dns.GetHostName() + "_" + currentUserIdentity;
            BaseSettings.ServiceFriendlyName = "IdentityServer";
            // Registered before any settings are read from file further down.
            BaseSettings.RegisterConfigurationBuilder(KeyVaultConfigurationBuilder.ReadKeyVault);

            // Hooked before settings and services are loaded, so assemblies they pull in can be
            // found by the probing resolver.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_LocalAssemblyResolver);

            // Registered early so that failures and exits during the rest of startup also reach
            // these handlers.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

            // This only sets the default; a -s argument in the loop below takes precedence.
            var settingsFromEnv = Environment.GetEnvironmentVariable("RESTSERVICE_SETTINGS");

            if (!string.IsNullOrWhiteSpace(settingsFromEnv))
                SettingsFile = settingsFromEnv;

            List<string> filteredArgs = new List<string>();

            // Switches that take a value (-s, -env) advance i past that value. Anything
            // unrecognised is kept in filteredArgs and handed to the web host builder, e.g. -s
            // a.json --urls x leaves filteredArgs as --urls, x.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-debug")
                {
                    LogService.Info("Debugging enabled...");
                    Environment.SetEnvironmentVariable("HPC_DEBUG", "1");
                    // Startup blocks here for ten seconds after HPC_DEBUG is set to 1.
                    Thread.Sleep(10000);
                }
                else if (args[i] == "-s") //settings file
                {
                    // The next argument is consumed as the settings path.
                    SettingsFile = args[++i];
                }
                else if (args[i] == "-env") //environment file
                {
                    EnvironmentFile = args[++i];
                }
                else
                {
                    filteredArgs.Add(args[i]);
                }
            }

            // Unlike the settings variable, this one is applied after the arguments, so it takes
            // precedence over -env.
            var envFromEnv = Environment.GetEnvironmentVariable("RESTSERVICE_ENVIRONMENT");

            if (!string.IsNullOrWhiteSpace(envFromEnv))
                EnvironmentFile = envFromEnv;


            // Both flags are false here, while the settings lookup below passes true for both.
            // EnvironmentFile is null at this point if neither source supplied it.
            var fullPath = ProgramHelper.FindFilePathIfNotRooted(EnvironmentFile, "Environment file", false, false);

            LogService.Info("Environment File: {0}", fullPath);

            // Read before the logging choice and before the host is built, so anything it
            // contributes is in place for the environment lookups that follow.
            ProgramHelper.ReadInEnvironmentFromFile(fullPath, false);

            var value = Environment.GetEnvironmentVariable("USE_CONSOLE_LOGGING");

            // This is a case-insensitive substring test, so true, TRUE or any value containing
            // true selects console logging at Debug level. Any other value starts a service log
            // instead.
            if (!string.IsNullOrWhiteSpace(value) && value.Contains("true", StringComparison.InvariantCultureIgnoreCase))
            {
                LogServiceHelper.RedirectLoggingToConsole();
                LogService.LogLevel = LogLevel.Debug;
            }
            else
            {
                string version = typeof(Program).Assembly.GetName().Version.ToString();
                string instanceid = "_" + ProcessHelper.GetCurrentProcessId().ToString();
                LogServiceHelper.StartServiceLog("hpcIdentity_" + version, instanceid, ServiceLogType.Service);
            }

            // The settings file is located only after logging is configured, so the lookup and
            // load are logged.
            fullPath = ProgramHelper.FindFilePathIfNotRooted(SettingsFile, "Settings file", true, true);

            LogService.Info("Settings File: {0}", fullPath);

            // Loaded as WebHostSettings, which supplies the URL, API list and RunHost flag passed
            // to Run.
            var settings = BaseSettings.FromFile<WebHostSettings>(fullPath, true, false);

            // Services must be in ServiceCollection before Run, because every hook loop there and
            // the lookups in Startup read from it.
            await settings.CreateServicesIfNeededAsync();

            await Run(filteredArgs.ToArray(), settings.Url, settings.ApiSettings, runHost: settings.RunHost);

            // Empties the service registry once Run has returned.
            ServiceCollection.Instance.Clear();
        }

        /// <summary>
        /// Takes every registered service through four hooks in order: BeforeCreateHost (given
        /// null), BeforeBuildHost with the builder, BeforeRun with the built host, and AfterRun.
        /// host.Run blocks until the host shuts down, so AfterRun follows shutdown. With runHost
        /// false, AfterRun follows BeforeRun straight away.
        /// </summary>
        public static async Task Run(string[] args, string url, List<ApiSettings> apiSettingsList, bool runHost = true)
        {
            foreach (IService service in ServiceCollection.Instance.GetAllServices())
            {
                service.BeforeCreateHost(null);
            }

            IWebHostBuilder builder = CreateWebHostBuilder(args, url, apiSettingsList);

            foreach (IService service in ServiceCollection.Instance.GetAllServices())
            {
                service.BeforeBuildHost(builder);
            }

            IWebHost host = builder.Build();

            //services may want to do something during the run cycle
            foreach (IService service in ServiceCollection.Instance.GetAllServices())
            {
                LogService.Info("Before run action for: " + service.GetType().FullName);
                service.BeforeRun(host);
            }

            // The log cache is disabled just before the host starts serving.
            LogService.DisableCache();

            if (runHost)
            {
                LogService.Info("Starting Uri Host");
                host.Run();
            }

            foreach (IService service in ServiceCollection.Instance.GetAllServices())
            {
                service.AfterRun(host);
            }

        }

        /// <summary>
        /// Logs the exception at Info and again at Fatal, then publishes it on the Exceptions
        /// channel and waits for the publish to finish before returning. An exception object that
        /// is not an Exception gets only the first log line.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogService.Info("Unhandled Exception");
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                LogService.Info(ex.ToFullStackTrace());
                LogService.Fatal(ex.ToFullStackTrace());

                Monitor.InstancePublishGlobalMessageAsync("Exceptions", ex).Wait();
            }
        }

        /// <summary>
        /// The null-conditional disposes the monitor only if one exists.
        /// </summary>
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            LogService.Info("Exit.");
            Monitor.Instance?.Dispose();
        }

        /// <summary>
        /// Builds the host without running it. It takes the listening URL and an optional HTTPS
        /// certificate from environment variables, stores the url and API list on Startup, and
        /// configures Kestrel, IIS integration and logging.
        /// </summary>
        public static IWebHostBuilder CreateWebHostBuilder(string[] args, string url, List<ApiSettings> apiSettingsList)
        {
            string launchUrl = url;
            // RESTSERVICE_URI overrides the configured url. If launchUrl stays null, no URL is set
            // here and the default builder's own URL settings apply.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("RESTSERVICE_URI")))
            {
                launchUrl = Environment.GetEnvironmentVariable("RESTSERVICE_URI");
                LogService.Info("Overriding URI with: " + launchUrl);
            }
            else if (launchUrl != null)
            {
                LogService.Info("Hosting on URI: " + launchUrl);
            }

            string certificateFile = "";
            string certificatePassword = "";
            // The password variable is read only when a certificate is set; otherwise
            // certificatePassword stays empty.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("RESTSERVICE_CERTIFICATE")))
            {
                certificateFile = Environment.GetEnvironmentVariable("RESTSERVICE_CERTIFICATE");
                LogService.Info("Using Certificate: " + certificateFile);
                if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("RESTSERVICE_CERTIFICATE_PASSWORD")))
                {
                    certificatePassword = Environment.GetEnvironmentVariable("RESTSERVICE_CERTIFICATE_PASSWORD");
                    LogService.Info("Found Certificate Password.");
                }
            }

            // Startup receives the configured url, not the RESTSERVICE_URI override. Its
            // constructor reads these statics, so they must be set before the host builds Startup.
            Startup.BaseUrl = url;
            Startup.ApiSettingsList = apiSettingsList;

            var webHostBuilder = WebHost.CreateDefaultBuilder(args);

            //only use the url from command line if one is present, otherwise use the one from the configuration file
            if (launchUrl != null) webHostBuilder.UseUrls(launchUrl);

            bool useConsoleLog = false;
            var value = Environment.GetEnvironmentVariable("USE_CONSOLE_LOGGING");

            if (!string.IsNullOrWhiteSpace(value) && value.Contains("true", StringComparison.InvariantCultureIgnoreCase))
            {
                useConsoleLog = true;
            }

            // With a certificate, Kestrel listens on the host and port of launchUrl over HTTPS.
            // The lambda captures certificateFile, certificatePassword and launchUrl.
            return webHostBuilder.UseKestrel(options =>
            {
                if (!string.IsNullOrWhiteSpace(certificateFile))
                {
                    // grab certificate only if it exists.
                    var uri = new Uri(launchUrl);
                    // localhost in any letter case maps to the loopback address. Any other host
                    // must be a literal IP address for IPAddress.Parse, e.g. port 443 on 10.0.0.5.
                    IPAddress ipAddress = IPAddress.Loopback;
                    if (uri.Host.ToUpperInvariant() != "LOCALHOST")
                    {
                        ipAddress = IPAddress.Parse(uri.Host);
                    }
                    options.Listen(ipAddress, uri.Port,
                        listenOptions =>
                        {
                            listenOptions.UseHttps(certificateFile, certificatePassword);
                        });

                }
            }).UseIISIntegration().ConfigureLogging(logging =>
            {
                // Removes the default builder's providers, so only the providers added below
                // receive framework log messages.
                logging.ClearProviders();
                EnvironmentInfoService settings = ServiceCollection.Instance.GetService<EnvironmentInfoService>();
                EnvironmentName name = settings.EnvironmentName;
                // The debug provider is added only for LOCAL and TEST; console logging uses the
                // same USE_CONSOLE_LOGGING test as Main.
                if (name == EnvironmentName.LOCAL || name == EnvironmentName.TEST)
                {
                    logging.AddDebug();
                }
                if (useConsoleLog)
                {
                    logging.AddConsole();
                }
                // The minimum level comes from EnvironmentInfoService, which has to be registered
                // by the time logging is configured.
                logging.SetMinimumLevel(settings.MicrosoftLogLevel);
                LogService.Info("Microsoft Minimum Log level set to: " + settings.MicrosoftLogLevel.ToString());
            })
            .UseStartup<Startup>();
        }
    }
}
