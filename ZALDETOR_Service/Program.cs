using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.ServiceProcess;
using ZALDETOR_Service.Logging;

namespace ZALDETOR_Service
{
    [ExcludeFromCodeCoverage]
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Logs go beside the executable rather than the working directory, which for a service
            // is the system directory.
            var thisAssemblyInstallPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (thisAssemblyInstallPath == null)
            {
                // if the executing assembly's install path could not be found, throw an exception
                throw new ArgumentNullException("installPath",
                    "The installation path could not be found, please contact your support!");
            }

            var logFilePath = Path.Combine(thisAssemblyInstallPath, "Logs");

            // Logging starts before ServiceBase.Run, which blocks until the service stops.
            Logger.Init(logFilePath, "service");
            Logger.DeleteOldLogFiles(logFilePath, 14);

            var ServicesToRun = new ServiceBase[]
            {
                new CService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
