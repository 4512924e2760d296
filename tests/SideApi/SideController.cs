/*
 * Fixed-text GET /side controller for side-loading tests.
 */
using Microsoft.AspNetCore.Mvc;

namespace SideApi
{
    [Route("[controller]")]
    public class SideController : Controller
    {
        [HttpGet]
        public string Get() => "side api";
    }
}
