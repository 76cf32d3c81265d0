/*
 * Declares Windows service access: its ServiceController, a permission check by machine and
 * service name, starting it, and its Status.
 */
using System.ServiceProcess;

namespace ZALDETOR.Service
{
    public interface IServiceController
    {
        ServiceController GetService();
        bool GetServiceControllerPermission(ServiceControllerPermissionAccess permission, string machineName, string serviceName);
        bool StartService();
        ServiceControllerStatus Status { get;  }


    }
}
