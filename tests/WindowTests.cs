using System.IO;
using Xunit;

namespace Dr19050huDamLossFunFix.Tests
{
    /// <summary>MainForm, started by Dr19050huDamLossFunFixForm.exe and driven in its window.</summary>
    public class WindowTests
    {
        const string Exe = "Dr19050huDamLossFunFixForm.exe";
        /// <summary>
        /// xdotool's search is anchored at both ends, so this must match the window title character
        /// for character.
        /// </summary>
        const string Title = "Pacth Hurrican Loss";
        // Parts of the window's list: its first row, and the rows below that.
        const string FirstRow = "480x14+16+50", LaterRows = "480x40+16+68";

        /// <summary>Started outside an install, working in folder, and that folder picked.</summary>
        static void StartAndSelect(Ui ui, string folder)
        {
            // Copying the patch outside the install means no Settings.xml lies above it, so the
            // message comes first and the patch does not run at start as in
            // PatchesAtStartInsideInstall.
            ui.Start(ui.CopyPatch("away/patch"), Exe, folder);
            ui.Answer("Hazus-MH Patch", "OK");
            ui.Window(Title);
            ui.Click("Select Hazus-MH Folder");
            ui.Answer("Browse For Folder", "OK");
        }

        /// <summary>The install picked and patched, the patch's failure reported, the window closed.</summary>
        static void StartAndFail(Ui ui)
        {
            StartAndSelect(ui, ui.Root);
            ui.Click("Start Patch");
            ui.Answer("Hazus-MH Patch", "OK");
            ui.Answer("Hazus-MH", "OK");
            ui.Answer("Form Closing", "Yes");
            Assert.True(ui.Exited());
        }

        [Fact]
        public void RejectsFolderWithoutSettingsAndAsksBeforeClosing()
        {
            using (Ui ui = new Ui())
            {
                StartAndSelect(ui, Path.Combine(ui.Root, "bin"));
                ui.Answer("Hazus-MH Patch", "OK");
                // Ink is 0 only when the crop is all white, so the list stays empty for a folder
                // without Settings.xml.
                Assert.Equal(0, ui.Ink(Title, FirstRow));
                Assert.False(ui.Shown("Start Patch"));

                ui.Click("Cancel");
                // Answering No must keep the window open; only Yes lets the process exit.
                ui.Answer("Form Closing", "No");
                Assert.True(ui.Shown(Title));
                ui.Click("Cancel");
                ui.Answer("Form Closing", "Yes");
                Assert.True(ui.Exited());
            }
        }

        [Fact]
        public void ListsAndPatchesSelectedInstall()
        {
            using (Ui ui = new Ui())
            {
                ui.Serve();
                StartAndSelect(ui, ui.Root);
                ui.Window("Start Patch");
                Assert.True(ui.Ink(Title, FirstRow) > 0);
                // The first row is drawn and the rows below are blank, so exactly one install is
                // listed.
                Assert.Equal(0, ui.Ink(Title, LaterRows));
                ui.Click("Select Hazus-MH Folder");
                Assert.False(ui.Shown("Browse For Folder"));

                ui.Click("Start Patch");
                ui.Answer("Hazus-MH", "OK");
                ui.Answer("Form Closing", "Yes");
                Assert.True(ui.Exited());
                ui.AssertPatched();
            }
        }

        [Fact]
        public void PatchesAtStartInsideInstall()
        {
            using (Ui ui = new Ui())
            {
                ui.Serve();
                ui.Start(ui.Patch, Exe, ui.Patch);
                ui.Answer("Hazus-MH", "OK");
                Assert.True(ui.Exited());
                ui.AssertPatched();
            }
        }

        [Fact]
        public void FailsWithoutServerAndRollsBackFailingScript()
        {
            using (Ui ui = new Ui())
            {
                // No server: the failure is reported and the window closes.
                StartAndFail(ui);

                // The server rolls back the script that fails.
                ui.Serve();
                // Both statements sit in one batch with no GO, unlike the silent test, so the
                // server's rollback leaves both factors at 1.0.
                File.WriteAllText(Path.Combine(ui.Patch, "Dr19050syHazusDB.sql"),
                    "UPDATE huDamLossFun SET Factor = 2 WHERE Id = 1;\nUPDATE missing SET Factor = 3;\n");
                StartAndFail(ui);
                Assert.Equal("[(1.0,), (1.0,)]", ui.Sql("SELECT Factor FROM huDamLossFun ORDER BY Id"));
            }
        }
    }
}
