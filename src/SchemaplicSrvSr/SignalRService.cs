/*
 * Topshelf service control that starts and stops the OWIN web app hosting SignalR. Start reads and
 * validates the HubUrl app setting before listening. Stop releases the listener held in the
 * SignalR property.
 */
using Microsoft.Owin.Hosting;
using System;
using System.Configuration;
using Topshelf;

namespace SchemaplicSrvSr
{
    public class SignalRService : ServiceControl
    {
        public static readonly string ServiceName = "SignalR Server";
        public static readonly string DisplayName = "Schemaplic SignalR Server";

        /// <summary>
        /// Holds the running web app; disposing it stops listening, and it stays null if Start
        /// failed before the app started.
        /// </summary>
        public IDisposable SignalR { get; set; }

        public bool Start(HostControl hostControl)
        {
            bool result = true;

            try
            {
                string hubUrl = ConfigurationManager.AppSettings["HubUrl"];
                if (string.IsNullOrWhiteSpace(hubUrl))
                {
                    throw new Exception("Le champ HubUrl doit être correctement rempli");
                }
                Uri hubUri;
                // Accepts only absolute http or https URLs; a relative path or another scheme,
                // such as ftp, fails here before any listener is opened.
                if (!Uri.TryCreate(hubUrl, UriKind.Absolute, out hubUri) || (hubUri.Scheme != Uri.UriSchemeHttp && hubUri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new Exception("Le champ HubUrl n'est pas une URL valide");
                }

                // Starts listening on the URL, with the app configured through OWIN's startup
                // class discovery.
                SignalR = WebApp.Start(hubUrl);

                Logger.LogInformation("Service à l'écoute sur " + hubUrl);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "SignalRService::Start");

                // Asks the host to stop with a start-failure code, and returns false so the start
                // is reported as failed.
                hostControl.Stop(TopshelfExitCode.StartServiceFailed);
                result = false;
            }

            return result;
        }

        public bool Stop(HostControl hostControl)
        {
            if (SignalR != null)
            {
                SignalR.Dispose();
            }

            return true;
        }
    }
}
