/*
 * Stages files for a device application and runs the platform's device install around this
 * product's own setup. Before install, it copies every file from a TEMP staging folder under the
 * system directory into a RemoteTouch subfolder of the ActiveSync directory and runs the CEAPPMGR
 * executable on RemoteTouch.ini there. After install, it empties the staging folder and starts the
 * server executable and a batch file that sit beside this assembly. Before uninstall, it removes
 * that subfolder and force-kills the server.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace InstallerDLL
{
	/// <summary>
	/// Summary description for CustomInstaller.
	/// </summary>
	[RunInstaller(true)]
	public class CustomInstaller : System.Configuration.Install.Installer
	{
        private const string CEAPPMGR_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\CEAPPMGR.EXE";
        private const string ACTIVESYNC_INSTALL_PATH = @"SOFTWARE\Microsoft\Windows CE Services";
        private const string INSTALLED_DIR = "InstalledDir";
        private const string CEAPPMGR_EXE_FILE = "CEAPPMGR.EXE";
        private const string CEAPPMGR_INI_FILE = "RemoteTouch.ini";
        private const string APP_SUBDIR = @"\RemoteTouch";
        /// <summary>
        /// Not const because it calls Environment; with a system directory of C:\Windows\system32
        /// it becomes C:\Windows\system32\TEMP\RemoteTouch.
        /// </summary>
        private string TEMP_PATH = Environment.SystemDirectory + @"\TEMP" + APP_SUBDIR;

		private System.ComponentModel.IContainer components = null;

		protected override void Dispose( bool disposing )
		{
            if (disposing && components != null)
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
            this.components = new System.ComponentModel.Container();
        }
		#endregion

		public CustomInstaller() : base()
		{
			// This call is required by the Designer.
            InitializeComponent();

            // Both install handlers and the uninstall handler are attached here, so the base
            // Installer calls them during Install and Uninstall.
            this.BeforeInstall += new InstallEventHandler(this.CustomInstaller_BeforeInstall);
            this.AfterInstall += new InstallEventHandler(this.CustomInstaller_AfterInstall);
            this.BeforeUninstall += new InstallEventHandler(this.CustomInstaller_BeforeUninstall);
        }

        private string GetAppInstallDirectory() {
            // A missing key throws, which stops the install step. A missing InstalledDir value
            // gives null, and concatenation then yields just \RemoteTouch.
            RegistryKey partnershipKey = Registry.LocalMachine.OpenSubKey(ACTIVESYNC_INSTALL_PATH);
            if (partnershipKey == null) {
                throw new Exception("ActiveSync is not installed.");
            }
            string activeSyncDir = (string) partnershipKey.GetValue(INSTALLED_DIR);
            string appInstallDir = activeSyncDir + APP_SUBDIR;
            partnershipKey.Close();
            return appInstallDir;
        }

		private void CustomInstaller_BeforeInstall(object sender, InstallEventArgs e)
		{
            // copy our files to ActiveSync directory
            string appInstallDir = GetAppInstallDirectory();
            Directory.CreateDirectory(appInstallDir);
            // GetFiles throws if the staging folder does not exist. Overwrite is true, so a
            // reinstall replaces existing copies.
            foreach (string tempFile in Directory.GetFiles(TEMP_PATH))
            {
                File.Copy(tempFile, Path.Combine(appInstallDir, Path.GetFileName(tempFile)), true);
            }

            // install the files on the device
            RegistryKey ceAppMgrKey = Registry.LocalMachine.OpenSubKey(CEAPPMGR_PATH);
            // GetValue(null) reads the key's default value, which holds the executable path.
            string ceAppMgrExe = (string)ceAppMgrKey.GetValue(null);
            ceAppMgrKey.Close();
            // The INI path is quoted so spaces in the ActiveSync directory survive. Process.Start
            // does not wait for the program to finish.
            Process.Start(ceAppMgrExe, "\"" + Path.Combine(appInstallDir, CEAPPMGR_INI_FILE) + "\"");
        }

        private void CustomInstaller_AfterInstall(object sender, InstallEventArgs e) {
            // Only the files are removed; the staging folder itself is left in place.
            foreach (string tempFile in Directory.GetFiles(TEMP_PATH))
            {
                File.Delete(tempFile);
            } 
            

            // The assemblypath parameter holds this installer assembly's path, so the server and
            // batch file are expected in the same folder.
            string strFilePath = this.Context.Parameters["assemblypath"];
            string strDir = Path.GetDirectoryName(strFilePath);

            string strPath = Path.Combine(strDir, "Remote Touch Server.exe");
            Process.Start(strPath);

            string strBat = Path.Combine(strDir, "FINDLOCALIP.bat");
            Process.Start(strBat);
        }

        private void CustomInstaller_BeforeUninstall(object sender, InstallEventArgs e) {
            // delete our files from ActiveSync directory
            string appInstallDir = GetAppInstallDirectory();
            // Directory.Delete without recursion needs an empty folder, so files are deleted
            // first. Any subfolder would still make it throw.
            if (Directory.Exists(appInstallDir)) {
                foreach (string installedFile in Directory.GetFiles(appInstallDir)) {
                    File.Delete(installedFile);
                }
                Directory.Delete(appInstallDir);
            }

            // kill Remote Touch server
            string appName = "Remote Touch Server.exe";
            string taskKillPath = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
            // If taskkill.exe is absent, the server is left running and no error is raised.
            if (File.Exists(taskKillPath)) {
                Process.Start(taskKillPath, " /f /im \"" + appName + "\"");
            }
        }
	}
}
