// Stand-in for Topshelf, which the NuGet registry here does not serve. It hosts the service in the console;
// this machine has no Windows service manager, so the install and uninstall commands register nothing.
using System;
using System.Threading;
using Topshelf.HostConfigurators;

namespace Topshelf
{
    /// <summary>
    /// Topshelf has more exit codes, including some between AbnormalExit and StartServiceFailed, so
    /// the numbers of the later values here differ from Topshelf's.
    /// </summary>
    public enum TopshelfExitCode
    {
        Ok,
        AbnormalExit,
        StartServiceFailed,
    }

    public interface HostControl
    {
        void Stop(TopshelfExitCode exitCode);
    }

    public interface ServiceControl
    {
        bool Start(HostControl hostControl);

        bool Stop(HostControl hostControl);
    }

    public class ServiceRecoveryConfigurator
    {
        internal int? RestartDelay;

        public void RestartService(int delayInMinutes)
        {
            // Only the last delay is kept, whereas Topshelf adds one restart action per call, for
            // successive failures.
            RestartDelay = delayInMinutes;
        }
    }

    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            string[] args = Environment.GetCommandLineArgs();
            // Only the first argument is read, as the command; Topshelf parses the whole command
            // line, options included.
            return host.Run(args.Length > 1 ? args[1] : "run");
        }
    }
}

namespace Topshelf.ServiceConfigurators
{
    public class ServiceConfigurator<T>
    {
        internal Func<T> Factory;
        internal Func<T, HostControl, bool> Started, Stopped;

        public void ConstructUsing(Func<T> factory) => Factory = factory;

        public void WhenStarted(Func<T, HostControl, bool> start) => Started = start;

        public void WhenStopped(Func<T, HostControl, bool> stop) => Stopped = stop;
    }
}

namespace Topshelf.HostConfigurators
{
    using Topshelf.ServiceConfigurators;

    public class HostConfigurator : HostControl
    {
        private readonly ManualResetEvent m_Stopped = new ManualResetEvent(false);
        private readonly ServiceRecoveryConfigurator m_Recovery = new ServiceRecoveryConfigurator();
        private Action<Exception> m_OnException = ex => { };
        private Action m_AfterInstall = () => { }, m_AfterUninstall = () => { };
        private Func<HostControl, bool> m_Start, m_Stop;
        private string m_ServiceName, m_DisplayName, m_Description;
        private TopshelfExitCode m_ExitCode;

        public void Service<T>(Action<ServiceConfigurator<T>> configure)
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            T instance = default(T);
            m_Start = host => service.Started(instance = service.Factory(), host);
            m_Stop = host => service.Stopped(instance, host);
        }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(m_Recovery);

        public void OnException(Action<Exception> action) => m_OnException += action;

        // The actions get this configurator, which holds the settings the service was installed with.
        public void AfterInstall(Action<HostConfigurator> action) => m_AfterInstall += () => action(this);

        public void AfterUninstall(Action action) => m_AfterUninstall += action;

        public void SetDescription(string description) => m_Description = description;

        public void SetDisplayName(string displayName) => m_DisplayName = displayName;

        public void SetServiceName(string serviceName) => m_ServiceName = serviceName;

        public void Stop(TopshelfExitCode exitCode)
        {
            m_ExitCode = exitCode;
            m_Stopped.Set();
        }

        internal TopshelfExitCode Run(string command)
        {
            if (command == "install" || command == "uninstall")
            {
                Console.WriteLine("\"{0}\" ({1}, {2}; restart after {3} min) is not {4}ed: no service manager here.", m_ServiceName, m_DisplayName, m_Description, m_Recovery.RestartDelay, command);
                (command == "install" ? m_AfterInstall : m_AfterUninstall)();
                return TopshelfExitCode.Ok;
            }
            if (command != "run")
            {
                Console.WriteLine("Unknown command: " + command);
                return TopshelfExitCode.AbnormalExit;
            }

            // Registered before the start, so that Mono's console is ready for Ctrl+C once the service runs.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                m_Stopped.Set();
            };
            try
            {
                if (!m_Start(this))
                {
                    return m_ExitCode == TopshelfExitCode.Ok ? TopshelfExitCode.StartServiceFailed : m_ExitCode;
                }
                m_Stopped.WaitOne();
                m_Stop(this);
            }
            catch (Exception ex)
            {
                m_OnException(ex);
                return TopshelfExitCode.AbnormalExit;
            }
            return m_ExitCode;
        }
    }
}
