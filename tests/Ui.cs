using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dr19050huDamLossFunFix.Tests
{
    /// <summary>
    /// A stand-in install made by stubs/standin-install, the patch programs started in it under mono,
    /// and their windows driven with xdotool on the display that xvfb-run gives.
    /// </summary>
    sealed class Ui : IDisposable
    {
        static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public readonly string Root = Path.Combine(Path.GetTempPath(), "hz-" + Guid.NewGuid().ToString("N"));
        public Process Program, Server;

        public Ui()
        {
            Run("bash", Path.Combine(Top, "stubs/standin-install") + " " + Root);
        }

        public string Patch { get { return Path.Combine(Root, "patch"); } }

        /// <summary>A copy of the patch folder at folder (below the root), outside the install's own patch folder.</summary>
        public string CopyPatch(string folder)
        {
            string copy = Path.Combine(Root, folder);
            Directory.CreateDirectory(copy);
            foreach (string file in Directory.GetFiles(Patch)) { File.Copy(file, Path.Combine(copy, Path.GetFileName(file)), true); }
            return copy;
        }

        public string Read(string file) { return File.ReadAllText(Path.Combine(Root, file)).Trim(); }

        public string Sql(string query)
        {
            return Run("python3", "-c \"import sqlite3,sys; print(sqlite3.connect(sys.argv[1]).execute(sys.argv[2]).fetchall())\" " + Path.Combine(Root, "sql.db") + " \"" + query + "\"").Trim();
        }

        /// <summary>Starts exe (in folder) under mono, working in cwd, with the install's environment.</summary>
        public void Start(string folder, string exe, string cwd)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(folder, exe)) { UseShellExecute = false, WorkingDirectory = cwd };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            info.EnvironmentVariables["STUB_SQL_DB"] = Path.Combine(Root, "sql.db");
            info.EnvironmentVariables["PATH"] = Path.Combine(Top, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            Program = Process.Start(info);
        }

        /// <summary>Starts stubs/sqlserver.py on the port of the stand-in Settings.xml and waits for it.</summary>
        public void Serve()
        {
            ProcessStartInfo info = new ProcessStartInfo("python3", Path.Combine(Top, "stubs/sqlserver.py") + " 14330") { UseShellExecute = false };
            info.EnvironmentVariables["STUB_SQL_DB"] = Path.Combine(Root, "sql.db");
            Server = Process.Start(info);
            for (int i = 0; i < 100; i++)
            {
                try { new System.Net.Sockets.TcpClient("127.0.0.1", 14330).Close(); return; }
                catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>Both install files hold the payload, the backups the old contents, the store the script's change.</summary>
        public void AssertPatched()
        {
            Assert.Equal("new dll", Read("bin/hu/huaAnalysis.dll"));
            Assert.Equal("old dll", Read("bin/hu/huaAnalysis.dll.org"));
            Assert.Equal("new loss", Read("Data/HU/huAggrAnalysisFunctions.Loss"));
            Assert.Equal("old loss", Read("Data/HU/huAggrAnalysisFunctions.Loss.org"));
            Assert.Equal("[(0.5,), (0.25,)]", Sql("SELECT Factor FROM huDamLossFun ORDER BY Id"));
        }

        /// <summary>The visible window of that exact name, waited for.</summary>
        public string Window(string name)
        {
            for (int i = 0; i < 300; i++)
            {
                string id = Find(name);
                if (id.Length > 0) { return id.Split('\n')[0]; }
                Thread.Sleep(100);
            }
            throw new Exception("no window " + name);
        }

        string Find(string name)
        {
            return Run("xdotool", "search --onlyvisible --name \"^" + name + "$\"").Trim();
        }

        public bool Shown(string name)
        {
            Thread.Sleep(1000);
            return Find(name).Length > 0;
        }

        public void Click(string button)
        {
            Run("xdotool", "mousemove --window " + Window(button) + " 5 5 click 1");
        }

        /// <summary>Waits for the dialog with that caption, clicks its button and waits for it to close.</summary>
        public void Answer(string caption, string button)
        {
            string id = Window(caption);
            Click(button);
            for (int i = 0; i < 100 && Find(caption).Contains(id); i++) { Thread.Sleep(100); }
        }

        /// <summary>How much of a part of the window (ImageMagick geometry) is drawn on, 0 when it is all white.</summary>
        public double Ink(string window, string crop)
        {
            return 1 - double.Parse(Run("import", "-window " + Window(window) + " -crop " + crop + " -format %[fx:mean] info:"), System.Globalization.CultureInfo.InvariantCulture);
        }

        public bool Exited() { return Program.WaitForExit(20000); }

        public static string Run(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            foreach (Process process in new[] { Program, Server })
            {
                if (process != null && !process.HasExited) { process.Kill(); }
            }
            Run("rm", "-rf " + Root);
        }
    }
}
