/*
 * Registers the service with the Windows service control manager at install time. It runs as
 * LocalSystem and starts automatically with a delay after boot, under the same service name that
 * AcquisitionService sets.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace CALLAREL.ACQ.Service
{
  [RunInstaller(true)]
  public class ProjectInstaller : Installer
  {
    private IContainer components;
    private ServiceProcessInstaller serviceProcessInstaller;
    private ServiceInstaller serviceInstaller;

    public ProjectInstaller()
    {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
        components.Dispose();

      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.serviceProcessInstaller = new ServiceProcessInstaller();
      this.serviceInstaller = new ServiceInstaller();

      // Run As 'LocalSystem'
      this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
      this.serviceProcessInstaller.Password = null;
      this.serviceProcessInstaller.Username = null;

      this.serviceInstaller.DelayedAutoStart = true;
      this.serviceInstaller.Description = "Manages and control the primary CALLAREL Data Acquisition service";
      this.serviceInstaller.DisplayName = "CALLAREL Data Acquisition (ACQ)";
      this.serviceInstaller.ServiceName = "CALLAREL ACQ";
      this.serviceInstaller.StartType = ServiceStartMode.Automatic;

      this.Installers.AddRange(new Installer[]
      {
        this.serviceProcessInstaller,
        this.serviceInstaller
      });
    }
  }
}
