using System;
using System.Windows.Forms;

namespace Dr19050huDamLossFunFix
{
    /// <summary>
    /// Entry point of the patch window.
    /// </summary>
    static class FormProgram
    {
        [STAThread]
        static void Main()
        {
            MainForm form = new MainForm();
            // Mono leaves a quit queued for each Application.Exit in the constructor; drop them so Run opens the window, as on .NET.
            Application.DoEvents();
            Application.DoEvents();
            Application.Run(form);
        }
    }
}
