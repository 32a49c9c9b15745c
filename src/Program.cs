/*
 * Runs the same patch without a window. Main looks for Settings.xml in the parent of the
 * executable's folder and reads the SQL Server settings. If they pass, it copies huaAnalysis.dll
 * and huAggrAnalysisFunctions.Loss over the install, backing up existing files as .org, then runs
 * Dr19050syHazusDB.sql through a sqlcmd process. State lives in static fields that
 * checkHazusInstallationPath(FileInfo) fills and the patch methods read, so the check must come
 * first. Results are reported only through message boxes.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Diagnostics;


namespace Dr19050huDamLossFunFix
{
    static class Program
    {
        /// <summary>
        /// Filled by the settings check, which requires all three to be non-blank before any
        /// patching starts.
        /// </summary>
        private static string serverName;
        private static string sqlPassword;
        private static string sqlUserId;
        /// <summary>
        /// Set only when the settings check passes; patchFile prefixes every target with it.
        /// </summary>
        private static string Hazus_MH_Path;
        private static FileInfo executableFile;
        public static string systemCatalog { get; private set; }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        /// 
        [STAThread]
        static void Main()
        {
            // No Application.Run is called, so there is no message loop; the program ends when
            // Main returns after the check and patch.
            checkHazusInstallationPath();
            Application.Exit();

        }

        /// <summary>
        /// A missing Settings.xml shows a message and patches nothing, while a failing settings
        /// check shows no message. For an executable in C:\A\B, the file sought is
        /// C:\A\Settings.xml.
        /// </summary>
        private static void checkHazusInstallationPath()
        {
            //Get Hurricane Loss Patch Location
            executableFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
            //back to the parent directory. assuming Hazus_MH_Path\working\dr19050he\
            DirectoryInfo Hazus_MH1 = executableFile.Directory.Parent;
            FileInfo settingXmlFile = new FileInfo(Hazus_MH1.FullName+"\\Settings.xml");
            if (!settingXmlFile.Exists)
            {
               MessageBox.Show("The patch is unable to locate Hazus-MH installed directory. If the Hazus application is not fully installed on this machine and to this location, please contact the Hazus Help Desk for assistance with installing the patch.", "Hazus-MH Patch", MessageBoxButtons.OK);
            }else{
                if (checkHazusInstallationPath(settingXmlFile)){
                    if (patchDR19050())
                    {
                        MessageBox.Show("The patch has successfully updated the Hazus application.", "Hazus-MH", MessageBoxButtons.OK);
                    }
                    else
                    {
                        MessageBox.Show("The patch was failed, please contact the Hazus Help Desk for assistance with installing the patch.", "Hazus-MH", MessageBoxButtons.OK);
                    }
                }
                Application.Exit();
            }   
        }
        
        private static bool checkHazusInstallationPath(FileInfo file)
        {
            bool bResult = true;
            XmlDocument xmlDoc = new XmlDocument();
            // Same checks as the MainForm version: three non-blank settings plus bin\hu and
            // data\hu under the Settings.xml folder. With the resolver cleared, external DTDs and
            // entities are not fetched.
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
            // Nothing else in Program assigns Hazus_MH_Path, so after a failed check it stays
            // null.
            if (bResult)
            {
                Hazus_MH_Path = file.DirectoryName;
            }
            //Get Hurricane Loss Patch Location
            executableFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
          
            return bResult;
        }
        /// <summary>
        /// Files are patched before the script runs, so a sqlcmd failure leaves both replaced files
        /// and their .org backups in place.
        /// </summary>
        private static bool patchDR19050()
        {
            if (!patchFile("huaAnalysis.dll", "\\bin\\hu\\huaAnalysis.dll")) { return false; }
            if (!patchFile("huAggrAnalysisFunctions.Loss", "\\Data\\HU\\huAggrAnalysisFunctions.Loss")) { return false; }

            FileInfo patchSqlFile = new FileInfo(executableFile.DirectoryName + "\\Dr19050syHazusDB.sql");
            if (!patchSqlFile.Exists)
            {
                MessageBox.Show("Can not locate Dr19050syHazusDB.sql, please contact the Hazus Help Desk for assistance with installing the patch.", "Hazus-MH Patch", MessageBoxButtons.OK);
                return false;
            }

            // -i names the script; the path is quoted so a folder containing spaces stays one
            // argument.
            string arguments = "-S .\\HAZUSPLUSSRVR -U sa -P YOUR_SQL_PASSWORD -i \"" + patchSqlFile.FullName + "\" ";

            // Start the process with the info we specified.
            // Call WaitForExit and then the using statement will close.
            // When timeout is a number greater than zero, WaitForExit(timeout)
            // returns true when the process exit, false if it timed out.
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "SQLCMD.EXE";
            info.Arguments = arguments;
            // UseShellExecute must be false for output redirection; SQLCMD.EXE is then found by
            // the normal Windows executable search, which includes PATH.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;

            // The timeout is in milliseconds: 50000 means 50 seconds. When it expires the process is
            // killed and the method returns false.
            int timeout = 50000;
            try
            {
                using (Process exeProcess = new Process())
                {
                    exeProcess.StartInfo = info;

                    exeProcess.Start();
                    // Both pipes are read in the background, so sqlcmd never blocks on a full one.
                    exeProcess.BeginOutputReadLine();
                    exeProcess.BeginErrorReadLine();
                    if (!exeProcess.WaitForExit(timeout))
                    {
                        exeProcess.Kill();
                        System.Console.WriteLine("Timeout");
                        return false;
                    }
                    // Any nonzero exit code from sqlcmd counts as failure; the caller, not this
                    // method, shows the message.
                    if (exeProcess.ExitCode != 0)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions from Start, such as sqlcmd not being found, also return false without
                // a message from this method.
                return false;
            }
            return true;

        }
        /// <summary>
        /// Targets start with a backslash and are appended to Hazus_MH_Path, e.g. C:\H plus
        /// \bin\hu\huaAnalysis.dll. An existing target is first copied to the same path plus .org,
        /// overwriting an older backup, and that backup is deleted if the new copy then fails. A
        /// missing target is copied in without a backup. Sources are read from the executable's
        /// folder.
        /// </summary>
        private static bool patchFile(string sourceFileName,string targetFileName )
        {
            FileInfo fileToBePatched = new FileInfo(Hazus_MH_Path + targetFileName);
            if (fileToBePatched.Exists)
            {
                try
                {
                    //backup it original
                    System.IO.File.Copy(Hazus_MH_Path + targetFileName, Hazus_MH_Path + targetFileName+".org", true);
                    try
                    {
                        //copy the new file.
                        System.IO.File.Copy(executableFile.DirectoryName + "\\" + sourceFileName, Hazus_MH_Path + targetFileName, true);
                    } catch(Exception)
                    {
                        System.IO.File.Delete(Hazus_MH_Path + targetFileName + ".org");
                        MessageBox.Show("There is an exception while patching Hurricane Loss, please contact the Hazus Help Desk for assistance with installing the patch.", "Hazus-MH Patch", MessageBoxButtons.OK);
                        return false;
                    }
                }catch (Exception)
                {
                    MessageBox.Show("There is an exception while patching Hurricane Loss, please contact the Hazus Help Desk for assistance with installing the patch.", "Hazus-MH Patch", MessageBoxButtons.OK);
                    return false;
                }
            }
            else {
                try{
                    //copy the new file.
                    System.IO.File.Copy(executableFile.DirectoryName + "\\" + sourceFileName, Hazus_MH_Path + targetFileName, true);
                }catch (Exception){ 
                    MessageBox.Show("There is an exception while patching Hurricane Loss, please contact the Hazus Help Desk for assistance with installing the patch.", "", MessageBoxButtons.OK);
                    return false;
                }
               
            }
                return true;


        }
    }
}
