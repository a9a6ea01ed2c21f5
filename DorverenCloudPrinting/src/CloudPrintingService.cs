/*
 * Windows service wrapper around the shared CloudPrintingAgent. The constructor logs the file
 * version, sets the service name, takes the agent and replaces the process-wide TLS setting with
 * only TLS 1.1 and 1.2, so older protocols are not offered on outgoing connections. OnStart opens
 * a WCF host for QueryService before starting the agent, and OnStop closes that host and stops the
 * agent. Custom control code 128 reloads the agent without restarting the service.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using log4net;

namespace Dorveren.Cloud.Printing
{
    public class CloudPrintingService : ServiceBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CloudPrintingService));

        private IContainer components;

        public CloudPrintingService()
        {
            this.LogVersion();
            log.Info("Initializing CloudPrintingService");
            InitializeComponent();
            agent = CloudPrintingAgent.Instance();

            // Enable TLS v1.1 and TLS v1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }

        protected override void OnStart(string[] args)
        {
            // A host left open by an earlier start is closed before a new one replaces it.
            if (queryServiceHost != null)
            {
                queryServiceHost.Close();
            }

            queryServiceHost = new ServiceHost(typeof(QueryService));
            queryServiceHost.Open();

            agent.Start();
        }
        protected override void OnStop()
        {
            if (queryServiceHost != null)
            {
                queryServiceHost.Close();
                queryServiceHost = null;
            }

            agent.Stop();
        }

        /// <summary>
        /// Windows passes only service-defined control codes from 128 to 255 to OnCustomCommand,
        /// and any value other than this one is ignored here.
        /// </summary>
        public const int RELOAD_COMMAND = 128;
        protected override void OnCustomCommand(int command)
        {
            if (command == RELOAD_COMMAND)
            {
                agent.Reload();
            }
        }

        private void LogVersion()
        {
            // Any failure while reading the version is swallowed, so it never stops the service
            // from being constructed.
            try
            {
                var executingAssembly = typeof(CloudPrintingService).Assembly;
                var fileInfo = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
                string message = string.Format("Version: {0}", fileInfo.FileVersion);

                // do a direct logger call here so that it will output at startup regardless of log threshold
                log.Logger.Log(typeof(CloudPrintingService), log4net.Core.Level.Off, message, null);
            }
            catch
            {
            }
        }

        private CloudPrintingAgent agent;
        private ServiceHost queryServiceHost;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }

                if (queryServiceHost != null)
                {
                    queryServiceHost.Close();
                }
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "DorverenCloudPrinting";
        }
    }
}
