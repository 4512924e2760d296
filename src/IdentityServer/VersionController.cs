/*
 * Returns the service version and each loaded API's informational version as plain text, one per
 * line. The values are read from assembly attributes and from the ApiDefinitions list that Startup
 * fills. Both actions build the same text; the test route differs only in requiring authorization.
 */
using Melmedex.Tools.RestServiceConfig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;

namespace Melmedex.IdentityServer
{
    [Route("[controller]")]
    public class VersionController : Controller
    {
        [HttpGet]
        public IActionResult Index()
        {
            var attribute = typeof(Startup).GetTypeInfo().Assembly.GetCustomAttribute(
                typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
            // Example output: the line Service Version: 1.4.0, then one line such as Auth: 2.0.1
            // for each API.
            string version = "Service Version: " + attribute.InformationalVersion + "\n";

            // The list follows the order of ApiSettingsList, because the Startup constructor adds
            // definitions in that order.
            foreach (ApiDefinition apiDefinition in ServiceConfigHelper.ApiDefinitions)
            {
                var api_attribute = apiDefinition.Assembly.GetCustomAttribute(
                typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;

                version += apiDefinition.ApiSettings.Name + ": " + api_attribute.InformationalVersion + "\n";
            }

            return Ok(version);

        }


        /// <summary>
        /// Served at version/test; same body as Index but behind Authorize.
        /// </summary>
        [HttpGet("test")]
        [Authorize]
        public IActionResult Test()
        {
            var attribute = typeof(Startup).GetTypeInfo().Assembly.GetCustomAttribute(
                typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
            string version = "Service Version: " + attribute.InformationalVersion + "\n";

            foreach (ApiDefinition apiDefinition in ServiceConfigHelper.ApiDefinitions)
            {
                var api_attribute = apiDefinition.Assembly.GetCustomAttribute(
                typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;

                version += apiDefinition.ApiSettings.Name + ": " + api_attribute.InformationalVersion + "\n";
            }

            return Ok(version);

        }

    }
}
