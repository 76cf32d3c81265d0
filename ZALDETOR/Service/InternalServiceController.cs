/*
 * Wraps a ServiceController for one service on one machine and keeps both names so the controller
 * can be rebuilt. Status reads the current state; if the service cannot be queried, it shows an
 * error box and reports Stopped. StartService builds a fresh controller and asserts control
 * permission. It then starts the service if it is stopped or stopping and polls every 200 ms until
 * it leaves StartPending. It returns whether the service ended up Running and logs any exception
 * as a failed start.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using System.Threading;
using System.Windows;

namespace ZALDETOR.Service 
{
    [ExcludeFromCodeCoverage]

    public class InternalServiceController : IServiceController
    {
        /// <summary>
        /// Replaced with a new instance on each StartService call; GetService returns whichever
        /// instance is current.
        /// </summary>
        private ServiceController sc;

        /// <summary>
        /// Kept so StartService can create a new controller for the same service.
        /// </summary>
        private string serviceName, machineName;

        public InternalServiceController(string serviceName, string machineName)
        {
            sc = new ServiceController(serviceName, machineName);

            this.serviceName = serviceName;
            this.machineName = machineName;

        }

        #region Methoden

        public ServiceController GetService()
        {
            return sc;
        }

        public bool GetServiceControllerPermission(ServiceControllerPermissionAccess permission, string machineName, string serviceName)
        {
            ServiceControllerPermission scp = new ServiceControllerPermission(permission, machineName, serviceName);
            // Assert lets this code use the permission even if callers further up the stack lack
            // it; the method returns true whenever Assert does not throw.
            scp.Assert();

            // Refresh discards cached state, so the next Status read queries the service again.
            sc.Refresh();

            return true;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    // ServiceController.Status throws when the service does not exist or cannot be
                    // reached.
                    return sc.Status;
                }
                catch
                {
                    MessageBox.Show(
                        "Der Dienst konnte nicht gefunden werden.",
                        "Fehler im Dienst ",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                        );

                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        public bool StartService()
        {
            try
            {
                // A fresh controller carries no state cached from earlier calls.
                sc.Dispose();
                sc = new ServiceController(serviceName, machineName);

                GetServiceControllerPermission(ServiceControllerPermissionAccess.Control, Environment.MachineName, "Belleto Check-In Service");

                // Returns true when the service is running, already or after the start below.
                if (sc.Status.Equals(ServiceControllerStatus.Running))
                {
                    return true;
                }
                else if (sc.Status.Equals(ServiceControllerStatus.Stopped) ||
                    sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    // Start is issued only after a stopping service has fully reached Stopped,
                    // polling every 200 ms.
                    while (sc.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        Thread.Sleep(200);
                        sc.Refresh();
                    }
                    sc.Start();
                    sc.Refresh();
                }

                // A second start attempt runs if the status still reads Stopped or StopPending
                // after the first.
                if (sc.Status.Equals(ServiceControllerStatus.Stopped) ||
                   sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    while (sc.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        Thread.Sleep(200);
                        sc.Refresh();
                    }
                    sc.Start();
                    sc.Refresh();
                }

                // Polls every 200 ms with no upper limit on how long the service may stay in
                // StartPending.
                while (sc.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    Thread.Sleep(200);
                    sc.Refresh();
                }

                // Any other final state, such as Paused, gives false; a service already Paused at
                // the start is not started.
                return sc.Status.Equals(ServiceControllerStatus.Running);
            }
            catch (Exception e)
            {
                // Exceptions from the permission assert, Start or a status query are logged and
                // reported as false.
                ZALDETOR_Service.Logging.Logger.LogError(ZALDETOR_Service.Logging.TraceCode.ServiceStartedError, "StartService: " + e);
                return false;
            }
        }

        #endregion
    }
}
