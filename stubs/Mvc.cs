// Stand-in for the maker's Melmedex.HPC.Tools.Mvc library: the API exception filter and the
// middleware provider contract.
using System.Collections.Generic;
using Melmedex.HPC.LogUtilities;
using Melmedex.Rsm.Utilities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Melmedex.HPC.Tools.Mvc
{
    /// <summary>
    /// Logs an unhandled action exception and answers 500 with its message; the full stack trace
    /// goes into the body only when VerboseError is set.
    /// </summary>
    public class ApiExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public bool VerboseError { get; set; }

        public override void OnException(ExceptionContext context)
        {
            string stackTrace = context.Exception.ToFullStackTrace();
            LogService.Info(stackTrace);
            var body = new Dictionary<string, string> { ["message"] = context.Exception.Message };
            if (VerboseError) body["stackTrace"] = stackTrace;
            context.Result = new JsonResult(body) { StatusCode = 500 };
            context.ExceptionHandled = true;
        }
    }

    /// <summary>A service that adds middleware first in the pipeline (UseFirst) and after CORS (Use).</summary>
    public interface IMiddlewareProvider
    {
        void UseFirst(IApplicationBuilder app);

        void Use(IApplicationBuilder app);
    }
}
