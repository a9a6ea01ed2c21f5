/*
 * Because of the RunInstaller attribute, installer tooling picks up this class, which registers
 * the program as a Windows service that starts automatically and runs under the NetworkService
 * account.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Dorveren.Cloud.Printing
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// InitializeComponent must run here so that both installers are in Installers before
        /// installation begins.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            //
            // serviceProcessInstaller1
            //
            this.serviceProcessInstaller1.Account = ServiceAccount.NetworkService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            //
            // serviceInstaller1
            //
            this.serviceInstaller1.Description = "Retrieves print requests from Cloud-based Dorveren Software and forwards them to a local printer";
            this.serviceInstaller1.DisplayName = "Dorveren Cloud Printing Service";
            this.serviceInstaller1.ServiceName = "DorverenCloudPrinting";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            //
            // ProjectInstaller
            //
            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });

        }

        #endregion
    }
}
