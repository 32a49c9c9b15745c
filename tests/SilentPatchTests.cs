using System.IO;
using System.Text;
using Xunit;

namespace Dr19050huDamLossFunFix.Tests
{
    /// <summary>Program.Main, the silent patch, run from the stand-in install's patch folder.</summary>
    public class SilentPatchTests
    {
        const string Exe = "Dr19050huDamLossFunFix.exe";

        [Fact]
        public void PatchesFilesAndDatabase()
        {
            using (Ui ui = new Ui())
            {
                // Enough statements that sqlcmd's "rows affected" lines overfill an unread pipe.
                string script = Path.Combine(ui.Patch, "Dr19050syHazusDB.sql");
                File.WriteAllText(script, new StringBuilder().Insert(0, "UPDATE huDamLossFun SET Factor = 3;\n", 5000) + File.ReadAllText(script));
                ui.Start(ui.Patch, Exe, ui.Patch);
                ui.Answer("Hazus-MH", "OK");
                Assert.True(ui.Exited());
                ui.AssertPatched();
            }
        }

        [Fact]
        public void FailsWithoutSettingsOrWithFailingScript()
        {
            using (Ui ui = new Ui())
            {
                // No Settings.xml above the exe's folder: the message, nothing copied.
                string outside = ui.CopyPatch("bin/patch");
                ui.Start(outside, Exe, outside);
                ui.Answer("Hazus-MH Patch", "OK");
                Assert.True(ui.Exited());
                Assert.Equal("old dll", ui.Read("bin/hu/huaAnalysis.dll"));

                // sqlcmd fails on the script's second batch: the program ends, the store keeps the first batch.
                File.WriteAllText(Path.Combine(ui.Patch, "Dr19050syHazusDB.sql"),
                    "UPDATE huDamLossFun SET Factor = 2 WHERE Id = 1;\nGO\nUPDATE missing SET Factor = 3;\n");
                ui.Start(ui.Patch, Exe, ui.Patch);
                ui.Answer("Hazus-MH", "OK");
                Assert.True(ui.Exited());
                Assert.Equal("[(2.0,), (1.0,)]", ui.Sql("SELECT Factor FROM huDamLossFun ORDER BY Id"));
            }
        }
    }
}
