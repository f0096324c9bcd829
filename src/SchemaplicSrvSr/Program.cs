/*
 * Entry point that hosts SignalRService through Topshelf, which can run it as a console
 * application or as a Windows service. The host is configured with start and stop callbacks,
 * automatic restart on failure, logging of exceptions and install events, and the service names.
 * Topshelf's result becomes the process exit code.
 */
using System;
using Topshelf.HostConfigurators;
using Topshelf.ServiceConfigurators;
using Topshelf;

namespace SchemaplicSrvSr
{
    class Program
    {
        static void Main(string[] args)
        {            
            // Set before the host starts, so every log entry from this process, including those
            // from Topshelf callbacks, uses the service name as its event source.
            Logger.Source = SignalRService.ServiceName;

            try
            {
                TopshelfExitCode rc = HostFactory.Run(hostConfig =>
                {
                    hostConfig.Service<SignalRService>(serviceConfig =>
                    {
                        serviceConfig.ConstructUsing(() => new SignalRService());
                        serviceConfig.WhenStarted((tc, hostControl) => tc.Start(hostControl));
                        serviceConfig.WhenStopped((tc, hostControl) => tc.Stop(hostControl));
                    });

                    hostConfig.EnableServiceRecovery(serviceRecovery =>
                    {
                        // Asks the service manager to restart the service after a delay of 0
                        // minutes when it fails.
                        serviceRecovery.RestartService(0);
                    });

                    hostConfig.OnException((ex) =>
                    {
                        Logger.LogException(ex, "Exception...");
                    });

                    hostConfig.AfterUninstall(() =>
                    {
                        Logger.LogInformation("Service désinstallé le " + DateTime.Now.ToShortDateString() + " à " + DateTime.Now.ToShortTimeString());
                    });

                    hostConfig.AfterInstall(tc =>
                    {
                        Logger.LogInformation("Service installé le " + DateTime.Now.ToShortDateString() + " à " + DateTime.Now.ToShortTimeString());
                    });

                    hostConfig.SetDescription(SignalRService.DisplayName);
                    hostConfig.SetDisplayName(SignalRService.DisplayName);
                    hostConfig.SetServiceName(SignalRService.ServiceName);
                });

                // Converts the enum through its own type code to a plain integer, so the numeric
                // Topshelf code becomes the process exit code.
                Environment.ExitCode = (int)Convert.ChangeType(rc, rc.GetTypeCode());

            }
            catch (Exception ex)
            {
                // Exceptions escaping the host are logged, and the exit code is left unchanged.
                Logger.LogException(ex, "Exception main");
            }
        }
    }
}
