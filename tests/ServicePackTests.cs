using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Calleria.ApplyDownloadServicePack;
using Mono.Data.Sqlite;
using Xunit;

// Each test writes Config.ini beside the program (the test assembly's folder), so they run one at a time, in one class.
// Each gets a folder of its own: the stand-in SQL Server's database "Calleria" and the install folder with Zip\7z.exe.
public class ServicePackTests : IDisposable
{
    static readonly String _programFolder = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The folder is named by a fresh GUID, and xUnit makes a new instance for each test, so no two
    /// tests share files or a database.
    /// </summary>
    readonly String _folder = Path.Combine(Path.GetTempPath(), "servicepack-test-" + Guid.NewGuid().ToString("N"));
    readonly String _installPath;
    readonly Process _sqlServer;

    public ServicePackTests()
    {
        _installPath = Path.Combine(_folder, "install");
        Directory.CreateDirectory(Path.Combine(_installPath, "Zip"));
        File.Copy(Path.Combine(_programFolder, "7z.exe"), Path.Combine(_installPath, "Zip", "7z.exe"));
        TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
        freePort.Start();
        int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
        freePort.Stop();
        _sqlServer = Process.Start(new ProcessStartInfo("mono", "SqlServer.exe " + port + " \"" + _folder + "\"")
        {
            WorkingDirectory = _programFolder,
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        // The server prints one line once it is listening, so blocking on that line keeps the
        // program from connecting before the port is open.
        _sqlServer.StandardOutput.ReadLine();
        // Config.ini is written here with all keys; the theory test rewrites it with one key left
        // out.
        writeConfig(null, port);
    }

    public void Dispose()
    {
        // The server is ended and waited for before the folder holding its database is deleted.
        _sqlServer.Kill();
        _sqlServer.WaitForExit();
        Directory.Delete(_folder, true);
    }

    void writeConfig(String leftOut, int port)
    {
        String[] lines = { "[Config]", "ServerName=localhost", "SqlInstanceName=SQLEXPRESS", "SqlPort=" + port, "InstallPath=" + _installPath, "SqlDatabaseName=Calleria", "SqlUserId=sa", "SqlPassword=sa" };
        // With leftOut null all eight lines stay; otherwise the line starting with that key and
        // '=' is dropped, so "ServerName" removes "ServerName=localhost" and ConfigIniSetting
        // leaves that field null.
        File.WriteAllLines(Path.Combine(_programFolder, "Config.ini"), Array.FindAll(lines, line => leftOut == null || !line.StartsWith(leftOut + "=")));
    }

    void execute(String sql, params Object[] values)
    {
        using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(_folder, "Calleria")))
        using (SqliteCommand command = new SqliteCommand(sql, connection))
        {
            connection.Open();
            for (int i = 0; i < values.Length; i++)
            {
                // Values bind to @p0, @p1 and on in order, so a byte array is stored as a blob.
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            command.ExecuteNonQuery();
        }
    }

    // A service pack zip whose Bin\Calleria.ServicePack.exe is the given program of the test's folder.
    static byte[] pack(String installer)
    {
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(Path.Combine(_programFolder, installer), "Bin/Calleria.ServicePack.exe");
        }
        // The central directory is written when the archive is disposed, and ToArray still works
        // on the closed MemoryStream.
        return zip.ToArray();
    }

    byte[] storeAutoServicePack(byte[] files)
    {
        execute("create table auto_service_pack_files (aspf_version text, aspf_files blob)");
        // The pack is stored at version 2.0 and returned, so a test can compare it byte for byte
        // with the zip the program writes.
        execute("insert into auto_service_pack_files values (@p0, @p1)", "2.0", files);
        return files;
    }

    // Runs the built program as its users do; it must end by itself.
    static int runProgram(String arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo("mono", "Calleria.ApplyDownloadServicePack.exe " + arguments) { WorkingDirectory = _programFolder, UseShellExecute = false };
        // MONO_IOMAP=all lets the program's backslash paths and names in the wrong case resolve on
        // Linux.
        startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
        Process program = Process.Start(startInfo);
        // Waits up to 60 seconds; a program still running is killed before the assert fails, so no
        // process outlives the test.
        Boolean ended = program.WaitForExit(60000);
        if (!ended)
        {
            program.Kill();
        }
        Assert.True(ended, "the program did not end by itself");
        return program.ExitCode;
    }

    // Shows the form in this process and reads its log once it has done its work; then Close must end its message loop.
    static String runForm(out Boolean redWithCloseShowing)
    {
        String log = null;
        Boolean redWithClose = false;
        Thread thread = new Thread(() =>
        {
            Form form = new AutoServicePackDownloadFromDB("2.0", "1.0", false);
            form.Shown += (sender, e) =>
            {
                RichTextBox txt_ScriptLog = (RichTextBox)form.Controls.Find("txt_ScriptLog", true)[0];
                log = txt_ScriptLog.Text;
                // Both must hold: a red log and Panel2 of spc_Main shown, the panel that holds the
                // Close button clicked next.
                redWithClose = txt_ScriptLog.ForeColor == Color.Red && !((SplitContainer)form.Controls.Find("spc_Main", true)[0]).Panel2Collapsed;
                ((Button)form.Controls.Find("but_Close", true)[0]).PerformClick();
            };
            Application.Run(form);
        });
        // Windows Forms needs a single-threaded apartment for its message loop.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // If Application.Run is still looping after two minutes, Join returns false and the test
        // fails.
        Assert.True(thread.Join(120000), "Close did not end the program");
        // Read only after Join, once the form thread has finished writing it.
        redWithCloseShowing = redWithClose;
        return log;
    }

    String installed(String path)
    {
        return Path.Combine(_installPath, path);
    }

    [Theory]
    [InlineData("ServerName", "Server Name is Null")]
    [InlineData("SqlInstanceName", "Instance Name is Null")]
    [InlineData("InstallPath", "Install Path is Null")]
    public void A_setting_missing_from_Config_ini_is_shown_in_red(String key, String message)
    {
        // Port 1 has no server behind it; the test checks only that the log begins with the
        // message for the missing key.
        writeConfig(key, 1);
        Boolean redWithCloseShowing;
        Assert.StartsWith(message, runForm(out redWithCloseShowing));
        Assert.True(redWithCloseShowing);
    }

    [Fact]
    public void Autosp_downloads_extracts_and_applies_the_service_pack()
    {
        byte[] stored = storeAutoServicePack(pack("Calleria.ServicePack.exe"));
        Directory.CreateDirectory(installed("autopatch"));
        // A leftover file in the old autopatch folder shows whether that folder is cleared before
        // the new extraction.
        File.WriteAllText(installed("autopatch/old.txt"), "previous service pack");

        Assert.Equal(0, runProgram("autosp 2.0 1.0"));
        Assert.Equal(stored, File.ReadAllBytes(installed("autopatch.zip")));
        Assert.False(File.Exists(installed("autopatch/old.txt")));
        Assert.True(File.Exists(installed("autopatch/Bin/Calleria.ServicePack.exe")));
        Assert.Equal("autosp", File.ReadAllText(installed("ServicePackLog/ServicePack.log")).Trim());
        Assert.False(File.Exists(installed("ServicePackLog/ServicePack.suc")));
    }

    [Fact]
    public void Hotsp_applies_the_hot_service_pack_of_the_server()
    {
        execute("create table hot_service_pack_applied_system (hspas_isserver integer, hspas_files blob)");
        // Row 0 holds a different pack, so the byte comparison below shows the program took the
        // row with hspas_isserver 1.
        execute("insert into hot_service_pack_applied_system values (0, @p0)", pack("7z.exe"));
        byte[] serverPack = pack("Calleria.ServicePack.exe");
        execute("insert into hot_service_pack_applied_system values (1, @p0)", serverPack);

        Assert.Equal(0, runProgram("hotsp 2.0 1.0"));
        Assert.Equal(serverPack, File.ReadAllBytes(installed("hotpatch.zip")));
        Assert.Equal("hotsp", File.ReadAllText(installed("ServicePackLog/ServicePack.log")).Trim());
    }

    [Fact]
    public void Downloadsp_applies_the_auto_service_pack()
    {
        byte[] stored = storeAutoServicePack(pack("Calleria.ServicePack.exe"));

        Assert.Equal(0, runProgram("downloadsp"));
        Assert.Equal(stored, File.ReadAllBytes(installed("autopatch.zip")));
        // downloadsp passes no versions yet must still run the installer with autosp, as the log
        // shows.
        Assert.Equal("autosp", File.ReadAllText(installed("ServicePackLog/ServicePack.log")).Trim());
    }

    [Fact]
    public void A_folder_that_cannot_be_deleted_makes_way_for_one_named_after_the_server_version()
    {
        storeAutoServicePack(pack("Calleria.ServicePack.exe"));
        Directory.CreateDirectory(installed("autopatch"));
        // An immutable folder: not even root can delete it.
        Process.Start("chattr", "+i \"" + installed("autopatch") + "\"").WaitForExit();
        // The flag is cleared in finally, so Dispose can delete the folder even when the assert
        // fails.
        try
        {
            Assert.Equal(0, runProgram("autosp 2.0 1.0"));
        }
        finally
        {
            Process.Start("chattr", "-i \"" + installed("autopatch") + "\"").WaitForExit();
        }
        // With autopatch kept, the pack is extracted to autopatch_2.0, named after the first
        // version argument.
        Assert.True(File.Exists(installed("autopatch_2.0/Bin/Calleria.ServicePack.exe")));
    }

    [Fact]
    public void An_installer_that_writes_no_success_file_fails_the_service_pack()
    {
        // 7z.exe, run as the installer, ends without writing ServicePack.suc.
        storeAutoServicePack(pack("7z.exe"));
        Boolean redWithCloseShowing;
        String log = runForm(out redWithCloseShowing);
        Assert.Contains("Service Pack Extracted", log);
        // The log must show a finished extraction and end with the failure line, so the failure
        // comes from the missing success file and not from 7-Zip.
        Assert.EndsWith("Service Pack Status Is Failed.", log.Trim());
        Assert.True(redWithCloseShowing);
    }

    [Fact]
    public void A_stored_pack_that_does_not_extract_stops_before_the_installer()
    {
        storeAutoServicePack(new byte[] { 1, 2, 3 });
        Boolean redWithCloseShowing;
        String log = runForm(out redWithCloseShowing);
        Assert.Contains("7-Zip could not extract", log);
        Assert.DoesNotContain("Service Pack Extracted", log);
        Assert.True(redWithCloseShowing);
    }

    [Fact]
    public void A_database_without_the_table_shows_the_server_error()
    {
        execute("create table other (id integer)");
        Boolean redWithCloseShowing;
        Assert.Contains("no such table: auto_service_pack_files", runForm(out redWithCloseShowing));
        Assert.True(redWithCloseShowing);
    }
}
