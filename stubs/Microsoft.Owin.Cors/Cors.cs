// Stand-in for Microsoft.Owin.Cors, which the NuGet registry here does not serve: the allow-all policy alone.
using Microsoft.Owin.Cors;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Owin.Cors
{
    /// <summary>
    /// Microsoft.Owin.Cors gives AllowAll a policy provider, while this class is empty and the
    /// allow-all behaviour lives in UseCors alone.
    /// </summary>
    public class CorsOptions
    {
        public static readonly CorsOptions AllowAll = new CorsOptions();
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class CorsExtensions
    {
        // Answers every origin, with credentials; a preflight request is answered here and goes no further.
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            // The options argument is ignored, unlike Microsoft.Owin.Cors, which takes its policy
            // from options.PolicyProvider, so any CorsOptions allows every origin, method and
            // header here.
            return app.Use(new Func<AppFunc, AppFunc>(next => env =>
            {
                var request = (IDictionary<string, string[]>)env["owin.RequestHeaders"];
                var response = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
                string[] origin, method, headers;
                if (!request.TryGetValue("Origin", out origin))
                {
                    return next(env);
                }

                response["Access-Control-Allow-Origin"] = origin;
                response["Access-Control-Allow-Credentials"] = new[] { "true" };
                if ((string)env["owin.RequestMethod"] != "OPTIONS" || !request.TryGetValue("Access-Control-Request-Method", out method))
                {
                    return next(env);
                }

                response["Access-Control-Allow-Methods"] = method;
                if (request.TryGetValue("Access-Control-Request-Headers", out headers))
                {
                    response["Access-Control-Allow-Headers"] = headers;
                }
                return Task.FromResult(0);
            }));
        }
    }
}
