/*
 * Runs 7z.exe from the given folder to extract an archive into a folder, with no window and with
 * -y overwriting existing files. It waits with no time limit, and any exit code other than zero
 * becomes an exception that names the archive and the code.
 */
using System;
using System.Diagnostics;

namespace Calleria.Tools.Common
{
    /// <summary>
    /// Extracts archives with 7-Zip's 7z.exe.
    /// </summary>
    public static class sevenZip
    {
        public static void unZip(String sevenZipFolder, String zipFile, String extractFolder)
        {
            Process process = new Process();
            process.StartInfo.FileName = sevenZipFolder + @"\7z.exe";
            process.StartInfo.Arguments = "x \"" + zipFile + "\" -o\"" + extractFolder + "\" -y";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new Exception("7-Zip could not extract " + zipFile + " (exit code " + process.ExitCode + ")");
            }
        }
    }
}
