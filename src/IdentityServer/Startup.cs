/*
 * Configures the ASP.NET Core host for the identity service from static state that Program sets
 * before building it. The constructor registers each API from ApiSettingsList, loads its assembly,
 * and adds an ApiConfig entry with a computed version and endpoint to the ServiceConfiguration
 * settings. ConfigureServices wires up MVC, antiforgery, localization and JSON, and picks PII
 * display and verbose errors by environment. Configure builds the middleware pipeline in this
 * order: the services' first-stage middleware, session, CORS, the services' remaining middleware,
 * security headers, localization, cookie policy and MVC.
 */
using Melmedex.HPC.LogUtilities;
using Melmedex.HPC.Tools.Mvc;
using Melmedex.Tools.Common;
using Melmedex.Tools.RestServiceConfig;
using IdentityServer.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Melmedex.Cloud.Localization;
using Microsoft.AspNetCore.Mvc.DataAnnotations;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using Microsoft.IdentityModel.Logging;
using EnvironmentName = Melmedex.Tools.Common.EnvironmentName;
using ServiceCollection = Melmedex.Tools.Common.ServiceCollection;

namespace Melmedex.IdentityServer
{
    public class Startup
    {
        /// <summary>
        /// Set by Program.CreateWebHostBuilder before the host is built; the constructor iterates
        /// over it.
        /// </summary>
        public static List<ApiSettings> ApiSettingsList { get; set; }
        /// <summary>
        /// Starts as the configured URL and is replaced by the ServiceConfiguration ExternalBaseUrl
        /// when that is set. The constructor then normalises it to end in a single slash.
        /// </summary>
        public static string BaseUrl { get; set; }

        public IConfiguration Configuration { get; }

        /// <summary>
        /// Uses the version from the API settings unless RootPath is blank, in which case the
        /// assembly's informational version is used. For example, settings version 2.0 with a blank
        /// RootPath and informational version 2.0.1-beta returns 2.0.1-beta.
        /// </summary>
        public static string DetermineApiVersion(ApiDefinition api)
        {
            //default api version is the service version
            string apiVersion = api.ApiSettings.Version.ToString();
            //when RootPath is blank, this api is inherint to existance of the service that is calling it and therefor
            //the apiVersion is the version of the api which is inherint to the service version
            if (string.IsNullOrWhiteSpace(api.ApiSettings.RootPath))
            {
                var attribute = api.Assembly.GetCustomAttribute(typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
                apiVersion = attribute.InformationalVersion;
            }
            return apiVersion;
        }

        public Startup()
        {
            Configuration = BaseSettings.GetConfiguration(true, null);

            foreach (ApiSettings apiSetting in ApiSettingsList)
            {
                // Each API is registered in ApiSettingsRegistry and gets an ApiDefinition whose
                // assembly is loaded by name. These definitions feed the endpoint list below and
                // VersionController.
                ApiSettingsRegistry.AddApiSettings(apiSetting);

                ApiDefinition apiDefinition = new ApiDefinition { Assembly = Assembly.Load(apiSetting.Assembly), ApiSettings = apiSetting };

                ServiceConfigHelper.ApiDefinitions.Add(apiDefinition);
                LogService.Info("API Loaded " + apiSetting.Name + " version " + DetermineApiVersion(apiDefinition));

            }

            // Any exception in this block is caught and ignored, so startup continues even when
            // the endpoint list cannot be built.
            try
            {
                ServiceConfigApiSettings apiSettings = ApiSettingsRegistry.GetApiSettings("ServiceConfiguration") as ServiceConfigApiSettings;
                if (!String.IsNullOrWhiteSpace(apiSettings.ExternalBaseUrl))
                    BaseUrl = apiSettings.ExternalBaseUrl;

                // TrimEnd removes every trailing slash before one is added, e.g. base/ids//
                // becomes base/ids/.
                BaseUrl = BaseUrl.TrimEnd('/') + "/";

                foreach (ApiDefinition apiDefinition in ServiceConfigHelper.ApiDefinitions)
                {
                    // For example, BaseUrl base/ with API Auth and a blank RootPath gives
                    // base/Auth/. With a RootPath set, the endpoint is just base/, and the
                    // RootPath is reported separately as ApiRootPath.
                    string current_endpoint = Startup.BaseUrl != null ? Startup.BaseUrl : "";
                    if (string.IsNullOrWhiteSpace(apiDefinition.ApiSettings.RootPath))
                        current_endpoint += apiDefinition.ApiSettings.Name;
                    current_endpoint = current_endpoint.TrimEnd('/') + "/";
                    apiSettings.ServiceConfigurations.Add(new ApiConfig()
                    {
                        ApiName = apiDefinition.ApiSettings.Name,
                        ApiRootPath = apiDefinition.ApiSettings.RootPath,
                        ExternalRouting = apiDefinition.ApiSettings.ExternalRouting,
                        RemoteRegistrationEnabled = apiDefinition.ApiSettings.RemoteRegistrationEnabled,
                        ApiVersion = DetermineApiVersion(apiDefinition),
                        EndPoint = current_endpoint
                    });
                }
            }
            catch { }
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // The shared service configuration is registered under the name Authentication before
            // the additions below.
            ServiceConfigHelper.Startup(services, "Authentication");


            //https://stackoverflow.com/questions/39417335/best-practice-to-access-urlhelper-methods-in-net-core
            services.AddScoped<IUrlHelper>(factory =>
            {
                // Creates the helper from the current action context, so an IActionContextAccessor
                // must be registered in the container.
                var actionContext = factory.GetService<IActionContextAccessor>().ActionContext;
                return new UrlHelper(actionContext);
            });

            // The antiforgery cookie is named _af and is HttpOnly, and it is marked Secure only
            // when the request is. The token is also read from the X-XSRF-TOKEN header.
            services.AddAntiforgery(options =>
            {
                options.Cookie.Name = "_af";
                options.Cookie.HttpOnly = true;
                options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                options.HeaderName = "X-XSRF-TOKEN";
            });

            EnvironmentInfoService environmentInfoService = ServiceCollection.Instance.GetService<EnvironmentInfoService>();
            EnvironmentName environmentName = environmentInfoService.EnvironmentName;
            // DEVELOPMENT and LOCAL count as dev, which turns on PII in identity-model logs. TEST
            // shares verbose API errors with dev but not PII.
            var isDev = (environmentName == EnvironmentName.DEVELOPMENT || environmentName == EnvironmentName.LOCAL);
            var isTest = (environmentName == EnvironmentName.TEST);

            if (isDev)
            {
                //we are in development environment
                IdentityModelEventSource.ShowPII = true;
            }

            // MVC requirements
            services
                 .AddMvc(options =>
                 {
                     // MVC directive
                     // https://docs.microsoft.com/en-us/aspnet/core/mvc/controllers/routing?view=aspnetcore-2.1#enabling-attribute-routing
                     options.EnableEndpointRouting = false;

                     // The exception filter gives verbose error details only in dev and test
                     // environments.
                     options.Filters.Add(new ApiExceptionFilterAttribute { VerboseError = isDev || isTest });

                 })
                 .AddViewLocalization(LanguageViewLocationExpanderFormat.Suffix, opts => { opts.ResourcesPath = "Resources"; })
                 .AddDataAnnotationsLocalization(options =>
                 {
                     // Every data-annotation message uses the localizer for Shared, whatever the
                     // model type.
                     options.DataAnnotationLocalizerProvider = (type, factory) =>
                         AdvancedLocalizer<Shared>.GetLocalizer(factory);
                 })
                  .AddNewtonsoftJson(options =>
                  {
                      // With TypeNameHandling.None, serialized JSON carries no .NET type names,
                      // and type names in incoming JSON are not acted on.
                      options.SerializerSettings.TypeNameHandling = TypeNameHandling.None;
                  })
                 .SetCompatibilityVersion(CompatibilityVersion.Version_2_1);
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env, ILoggerFactory loggerFactory)
        {

            // Services that provide middleware get two slots: UseFirst here, ahead of everything
            // else, and Use after CORS further down. Moving either loop changes where their
            // middleware sits in the pipeline.
            foreach (IService service in ServiceCollection.Instance.GetAllServices())
            {
                //this is first
                if (service is IMiddlewareProvider)
                {
                    (service as IMiddlewareProvider).UseFirst(app);
                }
            }


            if (env.IsDevelopment())
            {
                LogService.Info("Adding Development Logger");
                app.UseDeveloperExceptionPage();
            }


            // Session sits after the first-stage middleware and before CORS.
            app.UseSession();
            //test the services
            ApiSettings apiSettings = ApiSettingsRegistry.GetApiSettings("ServiceConfiguration");

            IEnumerable<string> corsOriginAllowedSource = ServiceCollection.Instance.GetService<ExternalUrisService>().GetAllowedCorsOriginsUris();

            var environmentInfoService = ServiceCollection.Instance.GetService<EnvironmentInfoService>();

            //local environment
            if (environmentInfoService.EnvironmentName == EnvironmentName.LOCAL)
            {
                // In LOCAL every origin is first rewritten to https, and then an http copy of each
                // is appended, so both schemes are allowed for each configured origin.
                corsOriginAllowedSource = corsOriginAllowedSource.Select(p => p.Replace("http:", "https:"));
                corsOriginAllowedSource = corsOriginAllowedSource.Concat(corsOriginAllowedSource.Select(p => p.Replace("https:", "http:")));
                IdentityModelEventSource.ShowPII = true;
            }

            // Materialised once, so the CORS callbacks below match against a fixed array instead
            // of re-running the query.
            string[] corsOriginAllowed = corsOriginAllowedSource.ToArray();

            // Origins are matched case-insensitively through SetIsOriginAllowed. Credentials are
            // allowed, and browsers may cache preflight results for one hour.
            app.UseCors(b => b
                .SetIsOriginAllowed((host) => corsOriginAllowed.Any(origin => string.Compare(host, origin, true) == 0))
                .WithOrigins(corsOriginAllowed)
                .AllowAnyHeader()
                .AllowAnyMethod()
                .AllowCredentials()
                .SetPreflightMaxAge(TimeSpan.FromHours(1)));

            foreach (IService service in ServiceCollection.Instance.GetAllServices())
            {
                //this is last
                if (service is IMiddlewareProvider)
                {
                    (service as IMiddlewareProvider).Use(app);
                }
            }

            // Adds fixed headers to every response that reaches this point, then passes it on.
            // They limit framing to the same origin, turn off MIME sniffing and restrict content
            // sources.
            app.Use(async (context, next) =>
            {
                context.Response.Headers.Add("X-Frame-Options", "SAMEORIGIN");
                context.Response.Headers.Add("X-Content-Type-Options", "nosniff");
                context.Response.Headers.Add("x-xss-protection", "1; mode=block");
                context.Response.Headers.Add("Content-Security-Policy", "default-src 'self'; style-src 'self' fonts.googleapis.com; img-src 'self' www.vendor.example; font-src 'self' www.vendor.example fonts.gstatic.com");
                context.Response.Headers.Add("X-Content-Security-Policy", "default-src 'self'; style-src 'self' fonts.googleapis.com; img-src 'self' www.vendor.example; font-src 'self' www.vendor.example fonts.gstatic.com");
                context.Response.Headers.Add("X-Permitted-Cross-Domain-Policies", "none");
                await next();
            });

            // Uses the RequestLocalizationOptions registered in the container.
            var options = app.ApplicationServices.GetService<IOptions<RequestLocalizationOptions>>();
            app.UseRequestLocalization(options.Value);

            app.UseCookiePolicy();

            // MVC runs last, with the default route alongside attribute routes such as those on
            // the controllers. This relies on endpoint routing being turned off in
            // ConfigureServices.
            app.UseMvcWithDefaultRoute();
        }
    }
}
