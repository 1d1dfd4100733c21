/*
 * Chooses which form to run from the command-line mode and its arguments; unknown modes or wrong
 * argument counts show a message instead.
 */
using System;
using System.Windows.Forms;

namespace Calleria.ApplyDownloadServicePack
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Index 0 holds the program path, so args[1] is the mode and args[2] and args[3] are
            // the server and client versions.
            String[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                if (args[1].Equals("downloadsp"))
                {
                    Application.Run(new ApplyPatch());
                    return;
                }
                if (args[1].Equals("autosp"))
                {
                    // Exactly four entries are needed; any other count falls through to the
                    // invalid-argument message.
                    if (args.Length.Equals(4))
                    {
                        Application.Run(new AutoServicePackDownloadFromDB(args[2], args[3], false));
                        return;
                    }
                }
                if (args[1].Equals("hotsp"))
                {
                    if (args.Length.Equals(4))
                    {
                        Application.Run(new AutoServicePackDownloadFromDB(args[2], args[3], true));
                        return;
                    }
                }
                // With no arguments at all the program ends without showing this message.
                MessageBox.Show("Invalid Argument Value", "Calleria Soft", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
