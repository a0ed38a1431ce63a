using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace GarroVik
{
  /// <summary>
  /// This class provides the installation of the service in Service Control Manager.
  /// After this, the service can be managed thanks to ControlPanel
  /// or corresponding tools.
  /// </summary>
  [RunInstaller(true)]
  public class ProjectInstaller : System.Configuration.Install.Installer
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// Constructor of the class.
    /// </summary>
    public ProjectInstaller()
    {
      // This call is required by the Designer.
      InitializeComponent();
    }

    #region Component Designer generated code

    /// <summary>
    /// The process installer sets the LocalSystem account. The service installer registers the
    /// service under the same "GarroVik" name that the Executor uses.
    /// </summary>
    private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
    /// <summary>
    /// The service starts automatically and depends on Tcpip, so the network stack is up before the
    /// service tries DNS or remoting.
    /// </summary>
    private System.ServiceProcess.ServiceInstaller serviceInstaller1;

    /// <summary>
    /// This method is required for Windows.Forms Designer support -
    /// do not modify the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
      serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

      serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
      serviceProcessInstaller1.Password = null;
      serviceProcessInstaller1.Username = null;

      serviceInstaller1.ServiceName = "GarroVik";
      serviceInstaller1.ServicesDependedOn = new String[] { "Tcpip" };
      serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;


      Installers.AddRange(new System.Configuration.Install.Installer[] {
    serviceProcessInstaller1, serviceInstaller1});
    }

    #endregion
  }
}
