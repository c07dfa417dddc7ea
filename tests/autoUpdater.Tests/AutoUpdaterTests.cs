/*
 * Runs the auto-updater end to end in a temporary folder. Versions builds a 2.0 release in src/
 * with an emitted app.exe, the real updater executable, a library file and a versions.xml holding
 * file hashes. Stage downloads that release for a 1.0 client from disk or a local HTTP listener,
 * and the last test runs the staged updater to install it over an emitted 1.0 app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using autoUpdater;
using Xunit;

public class AutoUpdaterTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "au" + Guid.NewGuid().ToString("N"));
    string src => dir + "/src/";
    string App(string f) => Path.Combine(dir, "app", f);

    // a managed exe of the given file version that writes its arguments to restarted.txt
    void Exe(string folder, string version)
    {
        Directory.CreateDirectory(folder);
        // DefineVersionInfoResource embeds a version resource built from the assembly, so the file
        // version follows the version passed in, which getFileVersion reads back later.
        var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("app") { Version = new Version(version) }, AssemblyBuilderAccess.Save, folder);
        var tb = ab.DefineDynamicModule("app", "app.exe").DefineType("P");
        var main = tb.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, null, new[] { typeof(string[]) });
        var il = main.GetILGenerator();
        // Main calls File.WriteAllLines on restarted.txt with its arguments, so each argument
        // becomes one line.
        il.Emit(OpCodes.Ldstr, dir + "/restarted.txt");
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllLines", new[] { typeof(string), typeof(string[]) }));
        il.Emit(OpCodes.Ret);
        tb.CreateType();
        ab.SetEntryPoint(main);
        ab.DefineVersionInfoResource();
        ab.Save("app.exe");
    }

    // version 2.0 in src/, its files named by root (a folder or an url)
    string Versions(string root)
    {
        Exe(src, "2.0.0.0");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "autoUp_dater.exe"), src + "upd.exe");
        File.WriteAllText(src + "lib.txt", "lib 2");
        // The executable, updater and copied file are all addressed through root, so the same
        // release can be served from the folder or over HTTP.
        var v2 = new autoUpdaterCommon.VersionInfo { version = new Version(2, 0), executable = root + "app.exe", updater = root + "upd.exe" };
        v2.filesToCopySource.Add(root + "lib.txt");
        v2.filesToCopyDestination.Add("sub/lib.txt");
        v2.filesToDelete.Add("old.txt");
        // The hashes come from the src copies, so any later change to those files breaks the hash
        // check.
        v2.copyFilesHashes.AddRange(new[] { "app.exe", "upd.exe", "lib.txt" }.Select(f => autoUpdaterCommon.calculateHashForLocalFile(src + f)));
        // A 1.0 entry is listed as well; only 2.0 is newer than the 1.0 client.
        autoUpdaterCommon.writeVersions(src + "versions.xml", new List<autoUpdaterCommon.VersionInfo> { v2, new autoUpdaterCommon.VersionInfo { version = new Version(1, 0) } });
        return src + "versions.xml";
    }

    autoUpdaterAttached.tryCheckForUpdateResult Stage(string local, string http = null) =>
        autoUpdaterAttached.DownloadUpdate(new autoUpdaterAttached.UpdateSettings { CurrentVersion = new Version(1, 0), updateDir = App("update"), versionsFileLocal = local, versionsFileHttp = http }, CancellationToken.None);

    [Theory]
    [InlineData("1.0", false, true, true)]
    [InlineData("2.0", false, true, false)]
    [InlineData("1.0", true, false, false)]
    public void ChecksVersionsFileForNewerVersion(string mine, bool libMissing, bool ok, bool newer)
    {
        var versions = Versions(src);
        if (libMissing)
            File.Delete(src + "lib.txt");
        // A missing listed file makes the check itself fail and find nothing. A client already at
        // 2.0 checks successfully but finds nothing newer.
        Assert.Equal(ok, autoUpdaterCommon.tryCheckIfNewVersionExists(versions, new Version(mine), out bool found));
        Assert.Equal(newer, found);
    }

    [Fact]
    public void EmptyVersionsFileOrRelativeMissingFileGivesFalse()
    {
        Directory.CreateDirectory(src);
        File.WriteAllText(src + "versions.xml", "");
        // An empty versions file fails the check, and fileExists returns false for a relative path
        // that does not exist.
        Assert.False(autoUpdaterCommon.tryCheckIfNewVersionExists(src + "versions.xml", new Version(1, 0), out bool found));
        Assert.False(found);
        Assert.False(new FileCopyMaybeHttp().fileExists("no-such-file.txt"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StagesUpdateWithCheckedHashes(bool overHttp)
    {
        var http = new HttpListener();
        // The TcpListener only finds a free loopback port and is stopped before the HttpListener
        // binds it.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}/";
        t.Stop();
        http.Prefixes.Add(url);
        http.Start();
        Task.Run(() =>
        {
            while (http.IsListening)
            {
                var c = http.GetContext();
                // Serves any src file by its URL path; HEAD requests get the response without a
                // body.
                var b = File.ReadAllBytes(src + c.Request.Url.AbsolutePath.Trim('/'));
                if (c.Request.HttpMethod != "HEAD")
                    c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        });
        // Over HTTP the local path ends in .none and does not exist, so the update can only come
        // through versionsFileHttp.
        var r = overHttp ? Stage(Versions(url) + ".none", url + "versions.xml") : Stage(Versions(src));
        http.Stop();
        Assert.True(r.checkSuccessful && r.isNewerVersionAvailable);
        Assert.Equal(new Version(2, 0), r.NewVersion);
        Assert.Equal("lib 2", File.ReadAllText(App("update/files/sub/lib.txt")));
        Assert.True(autoUpdaterCommon.checkHashesForUpdateFile(App("update/update.xml"), false));
    }

    [Fact]
    public void HashMismatchDropsStagedUpdate()
    {
        var versions = Versions(src);
        File.WriteAllText(src + "lib.txt", "tampered");
        var r = Stage(versions);
        Assert.True(r.checkSuccessful);
        // A hash mismatch still counts as a successful check, but no newer version is reported and
        // the update folder is removed.
        Assert.False(r.isNewerVersionAvailable);
        Assert.False(Directory.Exists(App("update")));
    }

    [Fact]
    public void StagedUpdaterExeInstallsUpdateAndRestartsCaller()
    {
        Stage(Versions(src));
        Exe(App(""), "1.0.0.0");
        File.WriteAllText(App("old.txt"), "");
        // The updater gets the app to replace, the staged update.xml and the app's own arguments;
        // the quoted "a b" must reach the restarted app as one argument.
        using (var updater = Process.Start(App("update/autoUp_dater.exe"), $"\"{App("app.exe")}\" \"{App("update/update.xml")}\" \"a b\""))
            Assert.True(updater.WaitForExit(20000) && updater.ExitCode == 0);
        Assert.Equal(new Version(2, 0, 0, 0), autoUpdaterCommon.getFileVersion(App("app.exe")));
        Assert.Equal("lib 2", File.ReadAllText(App("sub/lib.txt")));
        Assert.False(File.Exists(App("old.txt")));
        var restarted = dir + "/restarted.txt";
        // The restarted app may still be writing after the updater exits, so this waits up to ten
        // seconds for its three lines.
        for (int i = 0; i < 100 && !(File.Exists(restarted) && File.ReadAllLines(restarted).Length == 3); i++)
            Thread.Sleep(100);
        // Before the original argument, the updater passes the old file version and the update
        // folder to delete.
        Assert.Equal(new[] { "updateFromOldVersion=1.0.0.0", "deleteAutoUpdaterFile=" + App("update"), "a b" }, File.ReadAllLines(restarted));
    }

    public void Dispose() => Directory.Delete(dir, true);
}
