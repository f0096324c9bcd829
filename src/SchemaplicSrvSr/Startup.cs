/*
 * OWIN startup configuration. It registers the error-logging module in SignalR's global hub
 * pipeline, then serves SignalR under /signalr with CORS open to any origin, JSONP enabled and
 * detailed errors hidden from clients.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Cors;
using Owin;


namespace SchemaplicSrvSr
{
    class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // Added to the global pipeline, so the module applies to every hub in the process.
            GlobalHost.HubPipeline.AddModule(new ErrorHandlingPipelineModule());

            app.Map("/signalr", map =>
            {
                map.UseCors(CorsOptions.AllowAll);
                var hubConfiguration = new HubConfiguration();
                hubConfiguration.EnableDetailedErrors = false;
                hubConfiguration.EnableJSONP = true;

                map.RunSignalR(hubConfiguration);
            });
        }
    }
}
