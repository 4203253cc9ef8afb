using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace CCRSAppServer
{
	/// <summary>
	/// InstallUtil finds this installer through the RunInstaller attribute and registers the
	/// service as "CCRSAppServer", started automatically at boot.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ServiceProcess.ServiceProcessInstaller CCRSAppServerProcessInstaller;
		/// <summary>
		/// With a null user name and password and the default User account, installation prompts
		/// for the account the service runs under.
		/// </summary>
		private System.ServiceProcess.ServiceInstaller CCRSAppServerInstaller;
		private System.ComponentModel.Container components = null;

		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.CCRSAppServerProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.CCRSAppServerInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// CCRSAppServerProcessInstaller
			// 
			this.CCRSAppServerProcessInstaller.Password = null;
			this.CCRSAppServerProcessInstaller.Username = null;
			// 
			// CCRSAppServerInstaller
			// 
			this.CCRSAppServerInstaller.ServiceName = "CCRSAppServer";
			this.CCRSAppServerInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					  this.CCRSAppServerProcessInstaller,
																					  this.CCRSAppServerInstaller});

		}
		#endregion
	}
}
