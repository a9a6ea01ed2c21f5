/*
 * Starts the printing Windows service under the service control manager, with log4net reading its
 * configuration from the application's config file and reloading it when that file changes.
 */
using System.ServiceProcess;

[assembly: log4net.Config.XmlConfigurator(Watch = true)]

namespace Dorveren.Cloud.Printing
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new CloudPrintingService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
