using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

		#region RunInstaller
/// <summary>
/// installutil registers this service only because of this attribute; without it the installers
/// below never run.
/// </summary>
[System.ComponentModel.RunInstallerAttribute(true)]
public class Installer1 : System.Configuration.Install.Installer {
    private System.ComponentModel.Container components = null;
    private System.ServiceProcess.ServiceProcessInstaller prcInstaller;
    private System.ServiceProcess.ServiceInstaller svcInstaller1;

    public Installer1() {
        // This call is required by the Windows.Forms Designer.
        InitializeComponent();

        prcInstaller = new System.ServiceProcess.ServiceProcessInstaller();
        svcInstaller1 = new System.ServiceProcess.ServiceInstaller();
        //service runs under the system account
        prcInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
        
        svcInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
        
        // The service is registered, started and removed under this name.
        svcInstaller1.ServiceName = "NC_Net";

        svcInstaller1.DisplayName = "NC_Net";

        //must be automatic as it is running a service
        svcInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
        // Only installers in this collection run; the process installer supplies the LocalSystem
        // account for the service.
        Installers.Add(svcInstaller1);
        Installers.Add(prcInstaller);
    }

    public override void Install(IDictionary mySavedState) {
        base.Install(mySavedState);
    }


    protected override void Dispose(bool disposing) {
        if (disposing) {
            if (components != null) {
                components.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    public override void Uninstall(IDictionary mySavedState) {
        // With no saved install state, uninstall removes nothing and the base uninstall is not
        // called.
        if (mySavedState == null) {
            return;
        }
        base.Uninstall(mySavedState);
    }

    // Required method for Designer support - do not modify
    // the contents of this method with the code editor.
    private void InitializeComponent() {
        components = new System.ComponentModel.Container();
    }
}
#endregion
