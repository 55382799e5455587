using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

[RunInstaller(true)]
public class ProjectInstaller : Installer
{
    internal ServiceProcessInstaller myServiceProcessInstaller;
    internal ServiceInstaller myWindowsServiceInstaller;
    
    // Boilerplate - the constructor that calls our routine.
    public ProjectInstaller()
    {
        InitializeComponent();
    }
    
    #region Component Designer generated code
    
    // The designer is fairly smart about this - if the component
    // had any components in it, they would be declared here also.
    private System.ComponentModel.IContainer components = null;
    
    // Dispose as designed.
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (components != null)
            {
                components.Dispose();
            }
        }
        base.Dispose(disposing);
    }
    
    #endregion
    
    private void InitializeComponent()
    {
        this.myServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
        this.myWindowsServiceInstaller = new System.ServiceProcess.ServiceInstaller();
        // 
        // myServiceProcessInstaller
        // 
        this.myServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
        // 
        // The following properties can be changed to run under a
        // specific user account.
        // 
        this.myServiceProcessInstaller.Password = null;
        this.myServiceProcessInstaller.Username = null;
        // 
        // myWindowsServiceInstaller
        // 
        this.myWindowsServiceInstaller.DisplayName = global::HttpService.Properties.Settings.Default.SERVICE_DESCRIPTION;
        this.myWindowsServiceInstaller.ServiceName = global::Utils.Properties.Settings.Default.SERVICE_NAME;
        this.myWindowsServiceInstaller.Description = global::HttpService.Properties.Settings.Default.SERVICE_DESCRIPTION;
        this.myWindowsServiceInstaller.ServicesDependedOn = new string[] {
            "RpcSs"};
        this.myWindowsServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
        
        this.myWindowsServiceInstaller.Committed += new InstallEventHandler(this.myWindowsServiceInstaller_Committed);
        // 
        // ProjectInstaller
        // 
        this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.myServiceProcessInstaller,
            this.myWindowsServiceInstaller});
    }

    private void InstallSslCertificates()
    {
    }

    private void myWindowsServiceInstaller_Committed(object sender, InstallEventArgs e)
    {
        using (Utils.ServiceControlManager scm = new Utils.ServiceControlManager(Utils.Properties.Settings.Default.SERVICE_NAME))
        {
            scm.SetDescription(HttpService.Properties.Settings.Default.SERVICE_DESCRIPTION);
            scm.ChangeStartType(ServiceStartMode.Automatic);
            scm.SetRestartOnFailure();
        }
    }
}
