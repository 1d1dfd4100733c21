/*
 * Loads seven settings from Config.ini into static fields, which the rest of the program can read
 * only after setConfigIniSetting has run. Each line is split at its first '=' and both sides are
 * trimmed. Unknown keys, section headers and lines without '=' are skipped, and a key given twice
 * keeps its last value.
 */
using System;
using System.IO;

namespace Calleria.Tools.Common
{
    /// <summary>
    /// The settings of Config.ini, read by setConfigIniSetting. A key the file lacks stays null.
    /// </summary>
    public static class ConfigIniSetting
    {
        public static String ServerName;
        public static String SqlInstanceName;
        public static String SqlPort;
        public static String InstallPath;
        public static String SqlDatabaseName;
        public static String SqlUserId;
        public static String SqlPassword;

        /// <param name="configFolder">The folder that holds Config.ini; "" is the program's own folder.</param>
        public static void setConfigIniSetting(String configFolder)
        {
            // Every field is cleared first, so a second call with a file that lacks a key leaves
            // that field null instead of keeping the earlier value.
            ServerName = SqlInstanceName = SqlPort = InstallPath = SqlDatabaseName = SqlUserId = SqlPassword = null;
            if (configFolder == "")
            {
                configFolder = AppDomain.CurrentDomain.BaseDirectory;
            }
            foreach (String line in File.ReadAllLines(Path.Combine(configFolder, "Config.ini")))
            {
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                // Only the first '=' splits the line, so "SqlPassword=a=b" gives the value "a=b".
                String value = line.Substring(equals + 1).Trim();
                switch (line.Substring(0, equals).Trim())
                {
                    case "ServerName": ServerName = value; break;
                    case "SqlInstanceName": SqlInstanceName = value; break;
                    case "SqlPort": SqlPort = value; break;
                    case "InstallPath": InstallPath = value; break;
                    case "SqlDatabaseName": SqlDatabaseName = value; break;
                    case "SqlUserId": SqlUserId = value; break;
                    case "SqlPassword": SqlPassword = value; break;
                }
            }
        }
    }
}
