/*
 * Registers the KWICService Windows service at install time: RunInstaller(true) lets installer
 * tools find this class, and InitializeComponent adds a process installer running under
 * LocalSystem and a service installer set to start automatically.
 */
using System.ServiceProcess;


using System.ComponentModel;
using System.Configuration.Install;
using System.Collections.Generic;

namespace KWICService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller KWICService;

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

        #region Designer generated code

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.KWICService = new ServiceInstaller();

            // Account and credentials
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // Service Info
            this.KWICService.Description = "KWIC Service";
            this.KWICService.DisplayName = "KWIC Service";
            this.KWICService.ServiceName = "KWICService";
            this.KWICService.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.KWICService});

        }
        #endregion
    }
}
