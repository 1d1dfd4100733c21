// Stand-in for a service pack's own installer, Bin\Calleria.ServicePack.exe inside the pack:
// run with autosp or hotsp, it appends that word to ServicePackLog\ServicePack.log and writes
// ServicePackLog\ServicePack.suc in the install folder, two folders above its own Bin.
using System;
using System.IO;
using System.Reflection;

namespace ServicePack
{
    static class Program
    {
        static void Main(String[] args)
        {
            // Under MONO_IOMAP the location may still hold backslashes.
            String location = Assembly.GetEntryAssembly().Location.Replace('\\', Path.DirectorySeparatorChar);
            String logFolder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(location))), "ServicePackLog");
            Directory.CreateDirectory(logFolder);
            File.AppendAllText(Path.Combine(logFolder, "ServicePack.log"), args[0] + Environment.NewLine);
            File.WriteAllText(Path.Combine(logFolder, "ServicePack.suc"), args[0]);
        }
    }
}
