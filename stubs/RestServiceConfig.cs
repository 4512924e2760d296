// Stand-in for the maker's Melmedex.Tools.RestServiceConfig library: the registry of loaded APIs and
// the services that the REST host registers, token authentication among them.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Melmedex.HPC.Tools.Mvc;
using Melmedex.Tools.Common;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace Melmedex.Tools.RestServiceConfig
{
    public class ApiDefinition
    {
        public Assembly Assembly { get; set; }
        public ApiSettings ApiSettings { get; set; }
    }

    public class ApiConfig
    {
        public string ApiName { get; set; }
        public string ApiRootPath { get; set; }
        public bool ExternalRouting { get; set; }
        public bool RemoteRegistrationEnabled { get; set; }
        public string ApiVersion { get; set; }
        public string EndPoint { get; set; }
    }

    public class ServiceConfigApiSettings : ApiSettings
    {
        public string ExternalBaseUrl { get; set; }
        public List<ApiConfig> ServiceConfigurations { get; set; } = new List<ApiConfig>();
    }

    public static class ApiSettingsRegistry
    {
        private static readonly Dictionary<string, ApiSettings> Settings = new Dictionary<string, ApiSettings>();

        public static void AddApiSettings(ApiSettings settings) => Settings[settings.Name] = settings;

        public static ApiSettings GetApiSettings(string name) => Settings.GetValueOrDefault(name);
    }

    public static class ServiceConfigHelper
    {
        public static List<ApiDefinition> ApiDefinitions { get; } = new List<ApiDefinition>();

        /// <summary>
        /// Registers session, the action context accessor, the loaded API assemblies as MVC
        /// application parts, and JWT bearer authentication from the configuration section.
        /// </summary>
        public static void Startup(IServiceCollection services, string section)
        {
            services.AddDistributedMemoryCache();
            services.AddSession();
            services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
            services.AddMvcCore().ConfigureApplicationPartManager(manager =>
            {
                foreach (Assembly assembly in ApiDefinitions.Select(api => api.Assembly))
                {
                    if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == assembly))
                        manager.ApplicationParts.Add(new AssemblyPart(assembly));
                }
            });

            var authentication = BaseSettings.GetConfiguration(true, null).GetSection(section);
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuer = authentication["Issuer"],
                    ValidAudience = authentication["Audience"],
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(authentication["SigningKey"])),
                    ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 }
                };
            });
        }
    }

    /// <summary>Adds the authentication middleware after CORS.</summary>
    public class TokenAuthenticationService : IService, IMiddlewareProvider
    {
        public void UseFirst(IApplicationBuilder app)
        {
        }

        public void Use(IApplicationBuilder app)
        {
            app.UseAuthentication();
        }
    }
}
