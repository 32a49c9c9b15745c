/*
 * Runs a patch for an installed Hazus-MH copy. It finds Settings.xml and reads the SQL Server name
 * and login from it. It then replaces two hurricane files with copies shipped beside the
 * executable, backing up any existing file as .org, and runs a SQL script against the syHazus
 * database. The constructor tries this at once from the folder above the executable's folder and
 * ends the process when the settings pass; otherwise the form lets the user pick the install root.
 * checkHazusInstallationPath(FileInfo) must succeed before patchDR19050 runs, since it fills the
 * server, login, install path and executable fields that the patch steps read.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Drawing;
using System.Security.Principal; // for SecurityIdentifier
using System.Security.AccessControl; // for FileSystemAccessRule
using System.Data.SqlClient;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Win32;

namespace Dr19050huDamLossFunFix
{
    public class MainForm : Form
    {
        /// <summary>
        /// Filled from Settings.xml by checkHazusInstallationPath(FileInfo) and read by
        /// patchDR19050 to build the SQL Server connection.
        /// </summary>
        private string serverName;
        private string sqlPassword;
        private string sqlUserId;
        /// <summary>
        /// Install root with no trailing backslash; patchFile appends targets such as
        /// \bin\hu\huaAnalysis.dll to it. It is seeded from the registry in btnSelectFolder_Click
        /// and replaced by the Settings.xml folder when the settings check passes.
        /// </summary>
        private string Hazus_MH_Path;
        /// <summary>
        /// Points at this executable; its folder holds the replacement files and the SQL script.
        /// </summary>
        private FileInfo executableFile;
        /// <summary>
        /// Set in btnSelectFolder_Click, where the General key is opened writable to read ProgPath.
        /// </summary>
        private Microsoft.Win32.RegistryKey hklm;
        private Microsoft.Win32.RegistryKey generalKey;
        private string progPath;
        
        /// <summary>
        /// Trimmed text of the SystemCatalog element, or null when the element is absent; it has no
        /// effect on whether the settings check passes.
        /// </summary>
        public string systemCatalog { get; private set; }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// When Settings.xml sits in the parent folder and its settings pass,
        /// checkHazusInstallationPath() patches and ends the process before this constructor
        /// returns. Otherwise the constructor returns normally.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            checkHazusInstallationPath();
            Application.Exit();

        }

        /// <summary>
        /// When the key is absent, generalKey is null and the ?. leaves Hazus_MH_Path null. Either
        /// way the value is replaced by the chosen folder whenever the settings check below passes.
        /// </summary>
        private void btnSelectFolder_Click(object sender, EventArgs e)
        {
            hklm = Microsoft.Win32.Registry.LocalMachine;
            generalKey = hklm.OpenSubKey(@"Software\Wow6432Node\FEMA\Hazus-MH\General", true);
            Hazus_MH_Path = (string)generalKey?.GetValue("ProgPath");
            var dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                // A folder counts as an install root only if it directly contains Settings.xml;
                // choosing C:\H looks for C:\H\Settings.xml.
                FileInfo settingXmlFile = new FileInfo(dialog.FileName + "\\Settings.xml");
                if (!settingXmlFile.Exists){
                    DialogResult msgResult = MessageBox.Show(dialog.FileName + " is not a HAZUS-MH installed root directory.", "Hazus-MH Patch", MessageBoxButtons.OK);
                    if(msgResult==DialogResult.OK){
                        return;
                    }
                }
                // On success, one row with the folder and OK is added and Start Patch appears.
                // Folder selection is then disabled, so only one root can be chosen.
                if (checkHazusInstallationPath(settingXmlFile)){
                    ListViewItem item = new ListViewItem(settingXmlFile.DirectoryName);
                    item.SubItems.Add("OK");
                    listView.Items.Add(item);
                    btnStartPatch.Visible = true;
                    btnSelectFolder.Enabled = false;
                }else{//or it is not.
                    MessageBox.Show("Can not get necessary information from Settings.xml, please contact Hazus-MH support.", "Hazus-MH Patch", MessageBoxButtons.OK);
                }
            }  
        }


        /// <summary>
        /// Steps run in order and stop at the first failure: huaAnalysis.dll, then
        /// huAggrAnalysisFunctions.Loss, then the SQL script. Files copied before a later failure
        /// stay replaced, with their .org backups beside them.
        /// </summary>
        private bool patchDR19050(){
            if(!patchFile("huaAnalysis.dll", "\\bin\\hu\\huaAnalysis.dll")){return false;}
            if (!patchFile("huAggrAnalysisFunctions.Loss", "\\Data\\HU\\huAggrAnalysisFunctions.Loss")){return false;}

            // The script is looked up next to this executable. executableFile is reset to the
            // executable path by every checkHazusInstallationPath call.
            FileInfo patchSqlFile = new FileInfo(executableFile.DirectoryName + "\\Dr19050syHazusDB.sql");
            if (!patchSqlFile.Exists)
            {
                MessageBox.Show("Can not locate Dr19050syHazusDB.sql, please check Hazus-MH support.", "Hazus-MH Patch", MessageBoxButtons.OK);
                return false;
            }
            // SQL Server authentication with the server and login from Settings.xml, against the
            // syHazus catalog.
            SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder();
            connectionBuilder.DataSource = serverName;
            connectionBuilder.InitialCatalog = "syHazus";
            connectionBuilder.UserID = sqlUserId;
            connectionBuilder.Password = sqlPassword;
            SqlConnection connection = new SqlConnection(connectionBuilder.ConnectionString);
            SqlTransaction tran = null;
            try
            {
                connection.Open();
                // The whole script file is sent as a single command in one transaction; Commit
                // runs only if ExecuteNonQuery returns without throwing.
                tran = connection.BeginTransaction("SampleTransaction");
                SqlCommand command = connection.CreateCommand();
                command.Connection = connection;
                command.Transaction = tran;

                command.CommandText = System.IO.File.ReadAllText(executableFile.DirectoryName + "\\Dr19050syHazusDB.sql");
                command.ExecuteNonQuery();
                tran.Commit();
               
            }
            catch (Exception)
            {
                try
                {
                    // tran is null when Open or BeginTransaction threw, so the ?. skips the
                    // rollback. A rollback that itself throws gets the same message and also
                    // returns false.
                    tran?.Rollback();
                }
                catch (Exception)
                {
                    MessageBox.Show("There is an exception while patching syHazusDB, please check Hazus-MH support.", "Hazus-MH Patch", MessageBoxButtons.OK);
                    return false;
                }
                MessageBox.Show("There is an exception while patching syHazusDB, please check Hazus-MH support.", "Hazus-MH Patch", MessageBoxButtons.OK);
                return false;
            }
            finally
            {
                // Runs on success and on failure alike, including the returns inside the catch.
                connection.Close();
            }

            return true;

        }
        /// <summary>
        /// targetFileName must start with a backslash because it is appended directly to the
        /// install root. For example, root C:\H and \bin\hu\huaAnalysis.dll give
        /// C:\H\bin\hu\huaAnalysis.dll, and the backup goes to C:\H\bin\hu\huaAnalysis.dll.org. A
        /// later run overwrites that backup.
        /// </summary>
        private bool patchFile(string sourceFileName, string targetFileName)
        {
            FileInfo fileToBePatched = new FileInfo(Hazus_MH_Path + targetFileName);
            if (fileToBePatched.Exists)
            {
                // The backup is made before the overwrite. If the overwrite throws, the backup
                // made on this run is deleted before false is returned.
                try
                {
                    //backup it original
                    System.IO.File.Copy(Hazus_MH_Path + targetFileName, Hazus_MH_Path + targetFileName + ".org", true);
                    try
                    {
                        //copy the new file.
                        System.IO.File.Copy(executableFile.DirectoryName + "\\" + sourceFileName, Hazus_MH_Path + targetFileName, true);
                    }
                    catch (Exception)
                    {
                        System.IO.File.Delete(Hazus_MH_Path + targetFileName + ".org");
                        MessageBox.Show("There is an exception while patching Hurricane Loss, please contact Hazus-MH support.", "Hazus-MH Patch", MessageBoxButtons.OK);
                        return false;
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("There is an exception while patching Hurricane Loss, please contact Hazus-MH support.", "Hazus-MH Patch", MessageBoxButtons.OK);
                    return false;
                }
            }
            else {
                // A target that does not exist yet is copied in with no backup.
                try
                {
                    //copy the new file.
                    System.IO.File.Copy(executableFile.DirectoryName + "\\" + sourceFileName, Hazus_MH_Path + targetFileName, true);
                }
                catch (Exception)
                { 
                    MessageBox.Show("There is an exception while patching Hurricane Loss, please contact Hazus-MH support.", "", MessageBoxButtons.OK);
                    return false;
                }
            }
                return true;
        }

        /// <summary>
        /// Adds an allow rule giving the world SID (Everyone) full control to the file's existing
        /// ACL. A missing file or any exception only writes to the console, so callers cannot tell
        /// whether the rule was applied.
        /// </summary>
        private static void GrantAccess(string file)
        {
            try
            {
                bool exists = System.IO.File.Exists(file);
                if (!exists)
                {
                    Console.WriteLine("The " + file+ " not found.");
                    return;
                }

                FileInfo fInfo = new FileInfo(file);
                FileSecurity fSecurity = fInfo.GetAccessControl();
                fSecurity.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                fInfo.SetAccessControl(fSecurity);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Directory counterpart of GrantAccess, with the same console-only reporting.
        /// </summary>
        private static void GrantFolderAccess(string folder)
        {
            try
            {
                bool exists = System.IO.Directory.Exists(folder);
                if (!exists)
                {
                    Console.WriteLine("The " + folder + " folder not found.");
                    return ;
                }

                DirectoryInfo dInfo = new DirectoryInfo(folder);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Application.Exit raises FormClosing, so the confirmation in MainForm_FormClosing still
        /// applies here.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Reachable only after a passing folder check, since Start Patch starts hidden. It patches
        /// once, reports the result and then asks the application to exit.
        /// </summary>
        private void btnStartPatch_Click(object sender, EventArgs e)
        {
            if (patchDR19050()) {
                MessageBox.Show("Pacthing successed", "Hazus-MH", MessageBoxButtons.OK);
            }else{
                MessageBox.Show("Pacthing failed, please contact Hazus-MH support.", "Hazus-MH", MessageBoxButtons.OK);
            }
            Application.Exit();
        }

        /// <summary>
        /// Returns false when a row's first column equals the file's folder and its second column
        /// equals the file name. The inner loop breaks after one pass, so only subitems 0 and 1 of
        /// each row are read.
        /// </summary>
        private bool checkListViewItem(FileInfo file)
        {
            for (int i = 0; i < listView.Items.Count; i++)
            {
                for (int j = 0; j < listView.Items[i].SubItems.Count; j++)
                {
                    string pathName = listView.Items[i].SubItems[j].Text;
                    string status = listView.Items[i].SubItems[j + 1].Text;
                    if (file.DirectoryName.Equals(pathName) && file.Name.Equals(status))
                    {

                        return false;
                    }
                    break;
                }
            }
              return true;
        }
  
        private void checkHazusInstallationPath()
        {
            //Get Hurricane Loss Patch Location
            executableFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
            //back to the parent directory. assuming Hazus_MH_Path\working\dr19050he\
            DirectoryInfo Hazus_MH1 = executableFile.Directory.Parent;

            // As in Program, Settings.xml is expected in the parent of the executable's folder. If
            // the file is missing, the method returns without patching.
            FileInfo settingXmlFile = new FileInfo(Hazus_MH1.FullName + "\\Settings.xml");
            if (!settingXmlFile.Exists)
            {
                DialogResult result=  MessageBox.Show("The patch is unable to locate Hazus-MH installed directory. If the Hazus application is not fully installed on this machine and to this location, please contact the Hazus Help Desk for assistance with installing the patch.", "Hazus-MH Patch", MessageBoxButtons.OK);
                if (result == DialogResult.OK)
                    Application.Exit();
                return;
            }
            // A failing settings check shows nothing here and lets the constructor return
            // normally.
            if (checkHazusInstallationPath(settingXmlFile)){
                if (patchDR19050())
                {
                    MessageBox.Show("The patch has successfully updated the Hazus application.", "Hazus-MH", MessageBoxButtons.OK);
                }
                else
                {
                    MessageBox.Show("Pacthing failed, please contact Hazus-MH support.", "Hazus-MH", MessageBoxButtons.OK);
                }
                // The message loop has not started, where Application.Exit closes nothing: end the process.
                Environment.Exit(0);
            }   
        }

        /// <summary>
        /// Reads the server, password and user id into fields that patchDR19050 uses for its
        /// connection. These fields are overwritten even when the result is false. An absent or blank
        /// server, password or user id makes the result false.
        /// </summary>
        private bool checkHazusInstallationPath(FileInfo file)
        {
            bool bResult = true;
            XmlDocument xmlDoc = new XmlDocument();
            // The resolver is cleared so Load does not fetch external DTDs or entities that
            // Settings.xml refers to. A malformed file makes Load throw, and that exception
            // reaches the caller.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(file.FullName);
            XmlNode node;
            node = xmlDoc.SelectSingleNode("/HazusSettings/General/ServerName");
            serverName = node?.InnerText.Trim();
            if (string.IsNullOrEmpty(serverName))
            {
                bResult = false;
            }
            node= xmlDoc.SelectSingleNode("/HazusSettings/General/Password");
            sqlPassword = node?.InnerText.Trim();
            if (string.IsNullOrEmpty(sqlPassword))
            {
                bResult = false;
            }
            node= xmlDoc.SelectSingleNode("/HazusSettings/General/UserID");
            sqlUserId=node?.InnerText.Trim();
            if (string.IsNullOrEmpty(sqlUserId))
            {
                bResult = false;
            }
            // The root must contain bin\hu and data\hu, the folders patchFile writes into. Windows
            // paths ignore case, so the \Data\HU target in patchDR19050 is this same data\hu
            // folder.
            bool directoryExists = Directory.Exists(file.DirectoryName + "\\bin\\hu");
            if (!directoryExists)
            {
                bResult = false;
            }
            node = xmlDoc.DocumentElement.SelectSingleNode("/HazusSettings/General/SystemCatalog");
            systemCatalog = node?.InnerText.Trim();

            directoryExists = Directory.Exists(file.DirectoryName + "\\data\\hu");
            if (!directoryExists)
            {
                bResult = false;
            }
            if (bResult)
            {
                // Only a passing check replaces Hazus_MH_Path; on failure it keeps its earlier
                // value, such as the registry ProgPath. For example, C:\H\Settings.xml with both
                // folders present sets it to C:\H.
                Hazus_MH_Path = file.DirectoryName;
            }
            //Get Hurricane Loss Patch Location
            executableFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
          
            return bResult;
        }

        /// <summary>
        /// Asks before every close, including closes started by Application.Exit; answering No sets
        /// Cancel and keeps the form open.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            DialogResult result = MessageBox.Show("Are you sure that you would like to close the form?", "Form Closing", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be
        /// disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnSelectFolder = new System.Windows.Forms.Button();
            this.listView = new System.Windows.Forms.ListView();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnStartPatch = new System.Windows.Forms.Button();
            this.columnFolder = new System.Windows.Forms.ColumnHeader();
            this.columnStatus = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // btnSelectFolder
            // 
            this.btnSelectFolder.Location = new System.Drawing.Point(12, 117);
            this.btnSelectFolder.Name = "btnSelectFolder";
            this.btnSelectFolder.Size = new System.Drawing.Size(148, 23);
            this.btnSelectFolder.TabIndex = 0;
            this.btnSelectFolder.Text = "Select Hazus-MH Folder";
            this.btnSelectFolder.UseVisualStyleBackColor = true;
            this.btnSelectFolder.Click += new System.EventHandler(this.btnSelectFolder_Click);
            // 
            // listView
            // 
            this.listView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnFolder,
            this.columnStatus});
            this.listView.Location = new System.Drawing.Point(12, 26);
            this.listView.MultiSelect = false;
            this.listView.Name = "listView";
            this.listView.Size = new System.Drawing.Size(424, 85);
            this.listView.TabIndex = 1;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = System.Windows.Forms.View.Details;
            // 
            // columnFolder
            // 
            this.columnFolder.Text = "Folder";
            this.columnFolder.Width = 340;
            // 
            // columnStatus
            // 
            this.columnStatus.Text = "Status";
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(312, 117);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(108, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnStartPatch
            // 
            this.btnStartPatch.Location = new System.Drawing.Point(166, 117);
            this.btnStartPatch.Name = "btnStartPatch";
            this.btnStartPatch.Size = new System.Drawing.Size(140, 23);
            this.btnStartPatch.TabIndex = 3;
            this.btnStartPatch.Text = "Start Patch";
            this.btnStartPatch.UseVisualStyleBackColor = true;
            this.btnStartPatch.Visible = false;
            this.btnStartPatch.Click += new System.EventHandler(this.btnStartPatch_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(448, 164);
            this.Controls.Add(this.btnStartPatch);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.listView);
            this.Controls.Add(this.btnSelectFolder);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Location = new System.Drawing.Point(100, 100);
            this.Name = "MainForm";
            this.Text = "Pacth Hurrican Loss";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.ResumeLayout(false);

        }

        #endregion

        private Button btnSelectFolder;
        private ListView listView;
        private Button btnCancel;
        /// <summary>
        /// Created hidden; btnSelectFolder_Click shows it only after a passing settings check.
        /// </summary>
        private Button btnStartPatch;
        private ColumnHeader columnFolder;
        private ColumnHeader columnStatus;

    }

}
