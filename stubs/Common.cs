// Stand-in for the maker's Melmedex.Tools.Common library: the service hooks, the settings file and
// the program helpers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Tools.RestServiceConfig;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using MicrosoftLogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Melmedex.Tools.Common
{
    /// <summary>Hooks around building and running the web host; a hook with nothing to do does nothing.</summary>
    public interface IService
    {
        void BeforeCreateHost(object context) { }

        void BeforeBuildHost(IWebHostBuilder builder) { }

        void BeforeRun(IWebHost host) { }

        void AfterRun(IWebHost host) { }
    }

    public class ServiceCollection
    {
        private readonly List<IService> services = new List<IService>();

        public static ServiceCollection Instance { get; } = new ServiceCollection();

        public void Add(IService service) => services.Add(service);

        public IEnumerable<IService> GetAllServices() => services.ToList();

        public T GetService<T>() => services.OfType<T>().FirstOrDefault();

        public void Clear() => services.Clear();
    }

    public enum EnvironmentName { PRODUCTION, DEVELOPMENT, TEST, LOCAL }

    public class EnvironmentInfoService : IService
    {
        public EnvironmentName EnvironmentName { get; set; }

        public MicrosoftLogLevel MicrosoftLogLevel { get; set; }
    }

    public class ExternalUrisService : IService
    {
        public List<string> AllowedCorsOrigins { get; set; } = new List<string>();

        public IEnumerable<string> GetAllowedCorsOriginsUris() => AllowedCorsOrigins;
    }

    public class ApiSettings
    {
        public string Name { get; set; }
        public string Assembly { get; set; }
        public string Version { get; set; }
        public string RootPath { get; set; }
        public bool ExternalRouting { get; set; }
        public bool RemoteRegistrationEnabled { get; set; }
    }

    public class BaseSettings
    {
        private static readonly List<Action<IConfigurationBuilder>> Builders = new List<Action<IConfigurationBuilder>>();
        private static string settingsFile;

        public static string ServiceInfo { get; set; }
        public static string ServiceFriendlyName { get; set; }

        public static void RegisterConfigurationBuilder(Action<IConfigurationBuilder> builder) => Builders.Add(builder);

        /// <summary>Reads the JSON file, honouring $type names.</summary>
        public static T FromFile<T>(string file, bool rememberAsSettingsFile, bool createIfMissing) where T : new()
        {
            if (createIfMissing && !File.Exists(file))
                File.WriteAllText(file, JsonConvert.SerializeObject(new T(), Formatting.Indented));
            if (rememberAsSettingsFile) settingsFile = file;
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(file), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
        }

        /// <summary>The file (the remembered settings file when null), the environment and every registered builder.</summary>
        public static IConfiguration GetConfiguration(bool addEnvironmentVariables, string file)
        {
            var builder = new ConfigurationBuilder();
            file ??= settingsFile;
            if (file != null) builder.AddJsonFile(Path.GetFullPath(file), optional: false);
            if (addEnvironmentVariables) builder.AddEnvironmentVariables();
            Builders.ForEach(register => register(builder));
            return builder.Build();
        }
    }

    public class WebHostSettings : BaseSettings
    {
        public string Url { get; set; }
        public List<ApiSettings> ApiSettings { get; set; } = new List<ApiSettings>();
        public bool RunHost { get; set; } = true;
        public EnvironmentName EnvironmentName { get; set; }
        public MicrosoftLogLevel MicrosoftLogLevel { get; set; } = MicrosoftLogLevel.Information;
        public List<string> AllowedCorsOrigins { get; set; } = new List<string>();

        /// <summary>Adds the environment, external URI and token authentication services unless one of each type is there.</summary>
        public Task CreateServicesIfNeededAsync()
        {
            var services = ServiceCollection.Instance;
            if (services.GetService<EnvironmentInfoService>() == null)
                services.Add(new EnvironmentInfoService { EnvironmentName = EnvironmentName, MicrosoftLogLevel = MicrosoftLogLevel });
            if (services.GetService<ExternalUrisService>() == null)
                services.Add(new ExternalUrisService { AllowedCorsOrigins = AllowedCorsOrigins });
            if (services.GetService<TokenAuthenticationService>() == null)
                services.Add(new TokenAuthenticationService());
            return Task.CompletedTask;
        }
    }

    public static class ProgramHelper
    {
        /// <summary>
        /// A rooted path as it is; a relative one in the working directory, else the program
        /// directory. Null when the file is unnamed or missing, unless the flags ask for an error.
        /// </summary>
        public static string FindFilePathIfNotRooted(string file, string description, bool required, bool throwIfMissing)
        {
            if (string.IsNullOrWhiteSpace(file))
                return required ? throw new ArgumentException(description + " is not named.") : null;
            string found = Path.IsPathRooted(file) ? file
                : new[] { Environment.CurrentDirectory, AppContext.BaseDirectory }.Select(folder => Path.Combine(folder, file)).FirstOrDefault(File.Exists);
            if (File.Exists(found)) return found;
            if (throwIfMissing) throw new FileNotFoundException(description + " not found: " + file, file);
            return null;
        }

        /// <summary>Sets an environment variable for each NAME=VALUE line; blank lines and # comments are skipped.</summary>
        public static void ReadInEnvironmentFromFile(string file, bool required)
        {
            if (file == null || !required && !File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#") || equals <= 0) continue;
                Environment.SetEnvironmentVariable(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
        }
    }

    public static class ConsoleUtils
    {
        public static void SetDebugTitleIfDebug(string title)
        {
            if (Debugger.IsAttached) Console.Title = title;
        }
    }
}
