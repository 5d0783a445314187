/*
 * Serves a temporary update folder with Python's http.server on a free loopback port and runs the
 * program against that URL, checking version checks and refused installs. Zip puts version
 * archives into the folder, and Dispose stops the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Update checks and installs, against an update site served on 127.0.0.1.
public class UpdateTests : IDisposable
{
    private readonly string site = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vtvl-site-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly Process server;
    private readonly string url;

    public UpdateTests()
    {
        // Binding port 0 makes the system choose a free port, which is released again for the
        // server to take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + site + "\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        });
        url = "http://127.0.0.1:" + port + "/";
        // Connects every 100 ms until the server accepts, and rethrows on the 101st failure, about
        // ten seconds in.
        for (int i = 0; ; i++)
            try { using (new TcpClient("127.0.0.1", port)) break; }
            catch (SocketException) { if (i == 100) throw; Thread.Sleep(100); }
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        Directory.Delete(site, true);
    }

    private void Zip(string version, params string[] names)
    {
        using (ZipArchive z = ZipFile.Open(Path.Combine(site, version + ".zip"), ZipArchiveMode.Create))
            foreach (string name in names)
                using (var w = new StreamWriter(z.CreateEntry(name).Open()))
                    w.Write(name.EndsWith(".sig") ? Convert.ToBase64String(new byte[384]) : "MZ" + new string('x', 200000));
    }

    [Fact]
    public void Check_compares_the_site_version_with_this_one()
    {
        using (var app = new Running("", url))
        {
            File.WriteAllText(Path.Combine(site, "version.txt"), "2.8.3\n");
            // The trailing newline is dropped, and 2.8.3, above the running 2.8.2, is reported as
            // site version|running version.
            Assert.Equal("update-available:2.8.3|2.8.2", app.Ask("check-update:manual", "update-"));
            File.WriteAllText(Path.Combine(site, "version.txt"), "2.8");
            // A version of only two parts is an error.
            Assert.StartsWith("update-error:", app.Ask("check-update:manual", "update-"));
            app.Send("check-update");
            Thread.Sleep(1000);
            File.WriteAllText(Path.Combine(site, "version.txt"), "2.8.2");
            Assert.Equal("update-none:2.8.2", app.Ask("check-update:manual", "update-"));
        }
    }

    [Fact]
    public void Install_refuses_an_old_version_a_zip_without_installer_and_a_bad_signature()
    {
        Zip("2.8.3", "VTVL-Setup.exe", "VTVL-Setup.exe.sig");
        Zip("2.8.4", "readme.txt");
        using (var app = new Running("", url))
        {
            // No 2.8.2 archive exists, so the version is refused before anything is fetched.
            Assert.Equal("update-error:phiên bản không mới hơn bản đang dùng", app.Ask("update-install:2.8.2", "update-error:"));
            Assert.Equal("update-error:tệp cập nhật không có bộ cài", app.Ask("update-install:2.8.4", "update-error:"));
            app.Send("update-install:2.8.3");
            app.Expect("update-progress:100");
            Assert.Equal("update-error:chữ ký bộ cài không hợp lệ, không cài", app.Expect("update-"));
            // The program still answers after the failed install.
            Assert.Equal("win:normal", app.Ask("ready", "win:"));
        }
    }
}
