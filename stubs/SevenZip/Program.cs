// Stand-in for 7-Zip's 7z.exe: takes "x <archive> -o<folder> -y", as sevenZip.unZip gives it,
// and extracts the zip archive with the framework's System.IO.Compression, overwriting.
// It ends with 0 when all is extracted, else with 2 and the reason on standard error.
using System;
using System.IO;
using System.IO.Compression;

namespace SevenZip
{
    static class Program
    {
        static int Main(String[] args)
        {
            try
            {
                if (args.Length < 3 || args[0] != "x" || !args[2].StartsWith("-o"))
                {
                    throw new ArgumentException("Usage: 7z x <archive> -o<folder> -y");
                }
                String folder = args[2].Substring(2);
                using (ZipArchive archive = ZipFile.OpenRead(args[1]))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        String path = Path.Combine(folder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (entry.Name != "")
                        {
                            entry.ExtractToFile(path, true);
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: " + ex.Message);
                return 2;
            }
        }
    }
}
