/*
 * Finds an instance's Launchpad and database engine Windows services and runs an action while they
 * are held running or stopped, then puts them back. AfterStart and AfterStop record only the
 * services they actually changed, so their finally blocks undo just those changes. Each start or
 * stop waits at most ServiceWaitTimeInSecs, which comes from configuration and defaults to 20
 * seconds.
 */
namespace Microsoft.SqlServer.Server
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.ServiceProcess;

    /// <summary>
    /// Class that starts and stops SQL instance, given the instance name.
    /// </summary>
    static class SqlServiceController
    {
        /// <summary>
        /// Gets required timeout for SQL services from the configuration file.
        /// </summary>
        internal static readonly TimeSpan ServiceWaitTimeInSecs = TimeSpan.FromSeconds(Settings.ParseIntegerWithDefault(ConfigurationManager.AppSettings["ServiceWaitTimeInSecs"], 20));

        /// <summary>
        /// Launchpad is left out when skipsqlext is set, and the engine service is left out for
        /// XCopy installs. A service that is not installed appears as null, and the start and stop
        /// loops skip nulls.
        /// </summary>
        internal static IEnumerable<ServiceController> GetServices(string instanceName, bool isXcopyInstall, bool skipSqlExt)
        {
            List<ServiceController> services = new List<ServiceController>();
            if (!skipSqlExt)
            {
                services.Add(GetLaunchpadService(instanceName));
            }
            if (!isXcopyInstall)
            {
                services.Add(GetSqlServerService(instanceName));
            }

            return services;
        }

        /// <summary>
        /// A service is recorded before Start is called, so one that fails to start, and every one
        /// started before it, is still sent a stop, even when the action throws.
        /// </summary>
        internal static void AfterStart(IEnumerable<ServiceController> servicesToStart, Action action)
        {
            List<ServiceController> startedServices = new List<ServiceController>();
            try
            {
                StartServices(servicesToStart, startedServices);
                action();
            }
            finally
            {
                StopServices(startedServices, new List<ServiceController>());
            }
        }

        /// <summary>
        /// Mirrors AfterStart: only services this call stopped are restarted, even when the action
        /// or a stop fails.
        /// </summary>
        internal static void AfterStop(IEnumerable<ServiceController> servicesToStop, Action action)
        {
            List<ServiceController> stoppedServices = new List<ServiceController>();
            try
            {
                StopServices(servicesToStop, stoppedServices);
                action();
            }
            finally
            {
                StartServices(stoppedServices, new List<ServiceController>());
            }
        }

        static ServiceController GetSqlServerService(string instanceName)
        {
            return GetService(GetServiceName("mssql", instanceName, "mssqlserver"));
        }

        static ServiceController GetLaunchpadService(string instanceName)
        {
            return GetService(GetServiceName("mssqllaunchpad", instanceName, "mssqllaunchpad"));
        }

        static void StartServices(IEnumerable<ServiceController>services, List<ServiceController> servicesStarted)
        {
            // Clearing the list first means it holds only the changes made by this call.
            servicesStarted.Clear();
            foreach (ServiceController service in services)
            {
                if (service == null)
                {
                    continue;
                }

                // ServiceController caches its status, so Refresh is needed before reading it.
                service.Refresh();

                var status = service.Status;

                if (status != ServiceControllerStatus.Running)
                {
                    Logger.WriteInfo("Starting service {0}...", service.ServiceName);
                    servicesStarted.Add(service);
                    // A paused service is continued, and one already starting is only waited for.
                    if (status == ServiceControllerStatus.Paused)
                    {
                        service.Continue();
                    }
                    else if (status == ServiceControllerStatus.Stopped)
                    {
                        service.Start();
                    }
                    // WaitForStatus throws System.ServiceProcess.TimeoutException if Running is
                    // not reached within the configured wait.
                    service.WaitForStatus(ServiceControllerStatus.Running, ServiceWaitTimeInSecs);
                }
            }
        }

        static void StopServices(IEnumerable<ServiceController> services, List<ServiceController> servicesStopped)
        {
            servicesStopped.Clear();
            foreach (ServiceController service in services)
            {
                if (service == null)
                {
                    continue;
                }

                service.Refresh();

                var status = service.Status;

                if (status != ServiceControllerStatus.Stopped)
                {
                    Logger.WriteInfo("Stopping service {0}...", service.ServiceName);
                    servicesStopped.Add(service);
                    // Stop also stops the running services that depend on this one, so they are
                    // recorded too and start again with it.
                    servicesStopped.AddRange(service.DependentServices.Where(dependent => dependent.Status == ServiceControllerStatus.Running));
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceWaitTimeInSecs);
                }
            }
        }

        static string GetServiceName(string prefix, string instanceName, string defaultName)
        {
            // A blank instance gives the default name; for example, prefix "mssql" with instance
            // "INST" gives "mssql$INST".
            return string.IsNullOrWhiteSpace(instanceName) ? defaultName : string.Format("{0}${1}", prefix, instanceName);
        }

        static ServiceController GetService(string serviceName)
        {
            // Matches the names of all installed services case-insensitively and returns null when
            // none match.
            return ServiceController.GetServices().FirstOrDefault(service => string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
