/*
 * Downloads a service pack archive stored in SQL Server, extracts it under the install path and
 * runs the installer it contains, writing progress to a log box. The constructor only stores the
 * arguments; all the work runs synchronously in the Shown handler on the UI thread, which is why
 * each UI change is followed by Refresh. A false hot flag uses the autopatch file names and the
 * auto_service_pack_files query; a true flag uses the hotpatch names and the
 * hot_service_pack_applied_system query. Success ends the application through the Close handler,
 * while failure reveals the red log and Close button, and FormClosing cancels every ordinary
 * close.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Calleria.Tools.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Calleria.ApplyDownloadServicePack
{
    public partial class AutoServicePackDownloadFromDB : Form
    {
        /// <summary>
        /// Both version strings are shown in the header buttons; the server version also names the
        /// fallback extract folder.
        /// </summary>
        String _serverVersion;
        String _clientVersion;
        /// <summary>
        /// Selects the window text, file and folder names, query and installer argument.
        /// </summary>
        Boolean _hotSP;

        public AutoServicePackDownloadFromDB(String serverVersion, String clientVersion, Boolean hotSP)
        {
            InitializeComponent();
            _serverVersion = serverVersion;
            _clientVersion = clientVersion;
            _hotSP = hotSP;
        }

        /// <summary>
        /// Forces the outer size back to 467 by 325 on every resize, matching the designer's 445 by
        /// 281 client area.
        /// </summary>
        private void AutoServicePackDownloadFromDB_Resize(object sender, EventArgs e)
        {
            this.Width = 467;
            this.Height = 325;
        }

        private void AutoServicePackDownloadFromDB_Shown(object sender, EventArgs e)
        {

            try
            {
                // StartPosition is Manual, so these values place the window at the screen's
                // top-left corner.
                this.Left = 0;
                this.Top = 0;
                // Panel2 holds the Close button; it stays hidden during a normal run and is shown
                // again on each failure path.
                spc_Main.Panel2Collapsed = true;
                if (_hotSP)
                {
                    this.Text = "Hot Service Pack Download";
                    but_Title.Text = "Hot Service Pack";
                }
                but_Title.Refresh();
                but_ServerVersion.Text = "Server Version " + _serverVersion;
                but_ServerVersion.Refresh();
                but_ClientVersion.Text = "Client Version " + _clientVersion;
                but_ClientVersion.Refresh();
                // Must run before the properties below are read.
                ConfigIniSetting.setConfigIniSetting("");
                String ServerName = ConfigIniSetting.ServerName;
                String SqlInstanceName = ConfigIniSetting.SqlInstanceName;
                long SqlPort = 0;
                // A bad or missing port leaves 0, which means no port is added to the data source.
                long.TryParse(ConfigIniSetting.SqlPort, out SqlPort);
                String InstallPath = ConfigIniSetting.InstallPath;
                String SqlDatabaseName = ConfigIniSetting.SqlDatabaseName;
                String SqlUserId = ConfigIniSetting.SqlUserId;
                String SqlPassword = ConfigIniSetting.SqlPassword;
                // A missing server name, instance name or install path stops the run with the log
                // in red; the database name, user and password are not checked here.
                if (ServerName == null)
                {
                    writeLog("Server Name is Null", true);
                    spc_Main.Panel2Collapsed = false;
                    txt_ScriptLog.ForeColor = Color.Red;
                    return;
                }
                if (SqlInstanceName == null)
                {
                    writeLog("Instance Name is Null", true);
                    spc_Main.Panel2Collapsed = false;
                    txt_ScriptLog.ForeColor = Color.Red;
                    return;
                }
                if (InstallPath == null)
                {
                    writeLog("Install Path is Null", true);
                    spc_Main.Panel2Collapsed = false;
                    txt_ScriptLog.ForeColor = Color.Red;
                    return;
                }
                writeLog("Started Download " + (_hotSP ? "Hot" : "") + " Service Pack From Database", false);
                // The blob is copied in 100-byte pieces through this one buffer.
                int chunkSize = 100;
                byte[] buffer = new byte[chunkSize];
                long bytesRead;
                long startIndex = 0;

                String DownloadServicePackPath = InstallPath + @"\autopatch.zip";
                String ExtractServicePackPath = InstallPath +  @"\autopatch";
                if (_hotSP)
                {
                    DownloadServicePackPath = InstallPath + @"\hotpatch.zip";
                    ExtractServicePackPath = InstallPath + @"\hotpatch";
                }

                writeLog("Deleting Previouse " + (_hotSP ? "hotpatch" : "autopatch") + ".zip file", false);
                if (File.Exists(DownloadServicePackPath))
                {
                    File.Delete(DownloadServicePackPath);
                }
                writeLog("Deleted Previouse " + (_hotSP ? "hotpatch" : "autopatch") + ".zip file", false);
                writeLog("Deleting Previouse " + (_hotSP ? "hotpatch" : "autopatch") + " folder", false);
                // If the old folder cannot be removed, extraction goes to a folder suffixed with
                // the server version instead, e.g. server version 7.1 gives
                // InstallPath\autopatch_7.1.
                try
                {
                    new DelTree(ExtractServicePackPath);
                }
                catch (Exception ex)
                {
                    writeLog("Deleted Previouse " + (_hotSP ? "hotpatch" : "autopatch") + " folder error " + ex.Message, false);
                    if (_hotSP)
                    {
                        ExtractServicePackPath = InstallPath + @"\hotpatch_" + _serverVersion;
                    }
                    else
                    {
                        ExtractServicePackPath = InstallPath + @"\autopatch_" + _serverVersion;
                    }
                    writeLog("Extract Folder changed. Due to unable to delete the folder. New folder name is " + ExtractServicePackPath, false);
                }
                writeLog("Deleted Previouse " + (_hotSP ? "hotpatch" : "autopatch") + " folder", false);

                SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
                // Example: server SRV, instance SQLEXPRESS and port 1433 give SRV\SQLEXPRESS,1433;
                // port 0 gives SRV\SQLEXPRESS.
                sqlConnectionStringBuilder.DataSource = ServerName + "\\" + SqlInstanceName + (SqlPort > 0 ? "," + SqlPort.ToString() : "");
                sqlConnectionStringBuilder.InitialCatalog = SqlDatabaseName;
                sqlConnectionStringBuilder.UserID = SqlUserId;
                sqlConnectionStringBuilder.Password = SqlPassword;
                sqlConnectionStringBuilder.ConnectTimeout = 15;
                sqlConnectionStringBuilder.PersistSecurityInfo = true;
                // If the entry assembly's name cannot be read, a fixed application name is used
                // instead.
                try
                {
                    sqlConnectionStringBuilder.ApplicationName = Assembly.GetEntryAssembly().GetName().Name;
                }
                catch
                {
                    sqlConnectionStringBuilder.ApplicationName = "SPDOWNLOAD_APP";
                }
                using SqlConnection sqlConnection = new SqlConnection(sqlConnectionStringBuilder.ConnectionString);
                sqlConnection.Open();
                SqlCommand sqlCommand = null;
                if (_hotSP)
                {
                    // The column is aliased to aspf_files so the reading loop below serves both
                    // queries.
                    sqlCommand = new SqlCommand("select hspas_files as aspf_files from hot_service_pack_applied_system with(nolock) where hspas_isserver=1", sqlConnection);

                }
                else
                {
                    sqlCommand = new SqlCommand("select aspf_version,aspf_files from auto_service_pack_files with(nolock)", sqlConnection);
                }
                sqlCommand.CommandType = CommandType.Text;
                using SqlDataReader sqlDataReader = sqlCommand.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
                int ordinal;
                // Every row is written to the same download path.
                while (sqlDataReader.Read())
                {
                    ordinal = sqlDataReader.GetOrdinal("aspf_files");

                    using FileStream outStream = new FileStream(DownloadServicePackPath, FileMode.OpenOrCreate, FileAccess.Write);
                    using BinaryWriter writer = new BinaryWriter(outStream);


                    startIndex = 0;
                    // Full 100-byte reads repeat until a shorter read ends the loop, and that last
                    // piece is written with its real length. Example: a 250-byte blob reads 100 at
                    // offset 0, 100 at 100, then 50 at 200, and writes 50; a 200-byte blob ends
                    // with a read of 0 and writes nothing more.
                    bytesRead = sqlDataReader.GetBytes(ordinal, startIndex, buffer, 0, chunkSize);
                    while (bytesRead == chunkSize)
                    {

                        writer.Write(buffer);
                        writer.Flush();
                        startIndex += chunkSize;
                        bytesRead = sqlDataReader.GetBytes(ordinal, startIndex, buffer, 0, chunkSize);
                    }

                    writer.Write(buffer, 0, (int)bytesRead);

                    writer.Flush();
                    writer.Close();
                    outStream.Close();
                }
                sqlDataReader.Close();
                sqlCommand.Dispose();

                writeLog("Completed Download " + (_hotSP ? "Hot" : "Auto") + " Service Pack From Database", true);
                writeLog("Started Service Pack Extracting.....", false);
                // Unpacks the downloaded archive into the extract folder; the first argument is
                // the Zip folder under the install path.
                sevenZip.unZip(InstallPath + @"\Zip", DownloadServicePackPath, ExtractServicePackPath);
                writeLog("Service Pack Extracted", true);

                // For an auto pack the old success marker is removed first, so after the installer
                // exits its presence reflects only this run.
                if (_hotSP == false && File.Exists(InstallPath + @"\ServicePackLog\ServicePack.suc"))
                {
                    File.Delete(InstallPath + @"\ServicePackLog\ServicePack.suc");
                }
                // WaitForExit blocks until the installer ends, so the window is minimized
                // meanwhile and restored afterward.
                this.WindowState = FormWindowState.Minimized;
                Process myProcess = new Process();
                myProcess.StartInfo.FileName = ExtractServicePackPath + @"\Bin\Calleria.ServicePack.exe";
                // Tells the installer which kind of pack it is applying.
                myProcess.StartInfo.Arguments = (_hotSP? "hotsp":"autosp");
                myProcess.Start();
                myProcess.WaitForExit();
                this.WindowState = FormWindowState.Normal;
                // Only an auto pack is judged by the marker; a hot pack goes on to exit whatever
                // the installer did.
                if (_hotSP == false && File.Exists(InstallPath + @"\ServicePackLog\ServicePack.suc") == false)
                {
                    spc_Main.Panel2Collapsed = false;
                    txt_ScriptLog.ForeColor = Color.Red;
                    writeLog("Service Pack Status Is Failed.", true);
                    return;
                }
                // The marker is cleared for the next run, and a failure to delete it is ignored.
                try
                {
                    if (File.Exists(InstallPath + @"\ServicePackLog\ServicePack.suc"))
                    {
                        File.Delete(InstallPath + @"\ServicePackLog\ServicePack.suc");
                    }
                }
                catch
                {

                }
                 // Ends the application once the pack has been applied.
                 but_Close_Click(but_Close, new EventArgs());

            }
            catch (Exception ex)
            {
                // Any exception above lands here: the window is restored and the log shown in red,
                // preferring the inner exception's full text over the outer message and trace.
                this.WindowState = FormWindowState.Normal;
                spc_Main.Panel2Collapsed = false;
                txt_ScriptLog.ForeColor = Color.Red;
                if (ex.InnerException != null)
                {
                    writeLog(ex.InnerException.ToString(), true);
                }
                else
                {
                    writeLog(ex.Message + Environment.NewLine + "Trace ::" + ex.StackTrace, true);
                }
            }
        }

        /// <summary>
        /// Appends the message and a line break, plus a blank line when asked, then repaints at
        /// once because the caller blocks the UI thread.
        /// </summary>
        public void writeLog(String message, Boolean doubleNewLine)
        {
            txt_ScriptLog.AppendText(message);
            txt_ScriptLog.AppendText(Environment.NewLine);
            if (doubleNewLine)
                txt_ScriptLog.AppendText(Environment.NewLine);
            txt_ScriptLog.Refresh();

        }

        /// <summary>
        /// Application.Exit raises FormClosing, which this form cancels; ExitThread then ends the
        /// message loop.
        /// </summary>
        private void but_Close_Click(object sender, EventArgs e)
        {
            Application.Exit();
            Application.ExitThread();
        }

        private void AutoServicePackDownloadFromDB_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Refuses every close request, so the caption button cannot dismiss the form mid-run.
            e.Cancel = true;
        }


    }
}
