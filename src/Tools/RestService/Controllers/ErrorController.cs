/*
 * Throws an exception carrying the query's message, so a GET on error ends in a server error.
 */
using Microsoft.AspNetCore.Mvc;
using System;

namespace Melmedex.Tools.RestService.Controllers
{
    [Route("[controller]")]
    public class ErrorController : Controller
    {
        [HttpGet]
        public void ThrowError([FromQuery]String message)
        {
            throw new Exception(message);
        }
    }
}
