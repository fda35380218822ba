/*
 * Checks the update service. One test serves random bytes from a loopback HttpListener, downloads
 * them with progress reporting, and confirms that SHA-256 verification accepts the real digest and
 * rejects a wrong one. The other tests cover refusing a non-loopback host, when a minimum version
 * forces an update, and the content of the generated installer batch script.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace TgTranslateDemo.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task DownloadsTheInstallerFromLoopbackAndChecksItsHash()
    {
        var payload = RandomNumberGenerator.GetBytes(100_000);
        // Port 0 makes the OS pick an unused port, which FreePort releases and the HttpListener
        // then binds.
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request in the background. Setting ContentLength64 before writing
        // gives the downloader a total, which the test relies on when it expects the final
        // progress value to be 1.0.
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.ContentLength64 = payload.Length;
            await context.Response.OutputStream.WriteAsync(payload);
            context.Response.Close();
        });
        var info = new UpdateInfo
        {
            version = "9.1.0",
            url = $"http://127.0.0.1:{port}/setup-9.1.0.exe",
            sha256 = Convert.ToHexString(SHA256.HashData(payload))
        };
        var progress = new List<double>();

        // SyncProgress reports inline, unlike Progress<T>, which posts to the captured context and
        // could still be adding values after the await returns.
        var installer = await UpdateService.DownloadAsync(info, new SyncProgress(progress.Add));
        // Awaiting the server task lets any exception from the listener fail the test.
        await serving;

        try
        {
            Assert.Equal("setup-9.1.0.exe", Path.GetFileName(installer));
            Assert.Equal(1.0, progress.Last());
            Assert.True(UpdateService.VerifySha256(installer!, info.sha256));
            // The digest has the right length but the wrong value, so only the hash comparison can
            // reject it.
            Assert.False(UpdateService.VerifySha256(installer!, new string('0', 64)));
        }
        finally
        {
            UpdateService.TryDelete(installer);
        }
    }

    [Fact]
    public async Task RefusesADownloadFromAnotherHost()
    {
        var info = new UpdateInfo { version = "9.1.0", url = "http://downloads.example/setup.exe", sha256 = new string('a', 64) };
        Assert.Null(await UpdateService.DownloadAsync(info, null));
    }

    [Fact]
    public void ForcesOnlyBelowMinVersion()
    {
        Assert.True(UpdateService.IsForced(new UpdateInfo { minVersion = "99.0" }));
        Assert.False(UpdateService.IsForced(new UpdateInfo { minVersion = UpdateService.CurrentVersion.ToString() }));
        // An unparsable minimum version does not force an update.
        Assert.False(UpdateService.IsForced(new UpdateInfo { minVersion = "soon" }));
    }

    [Fact]
    public void InstallerScriptWaitsForTheProgramAndRunsTheInstaller()
    {
        var script = UpdateService.CreateInstallerScript(@"C:\cache\setup.exe", @"C:\Program Files\ZalsaTec", "9.1.0");
        try
        {
            var content = File.ReadAllText(script);
            Assert.StartsWith("@echo off\r\n", content);
            Assert.Contains($"set \"APP_PID={Environment.ProcessId}\"", content);
            Assert.Contains("\"C:\\cache\\setup.exe\" /VERYSILENT", content);
            // The installer logs into the folder the program keeps its downloads in, and the
            // installed copy is restarted by the program's own file name.
            Assert.Contains(@"LOGFILE=%LOCALAPPDATA%\ZalsaTec\Updates\update-9.1.0-", content);
            Assert.Contains(@"start """" ""!INSTDIR!\ZalsaTec.exe""", content);
            Assert.DoesNotContain("__", content);
        }
        finally
        {
            File.Delete(script);
        }
        // A quote and an ampersand in the version would break into the batch script, so creating
        // the script must throw.
        Assert.Throws<ArgumentException>(() => UpdateService.CreateInstallerScript("setup.exe", "app", "9.1\" & del *"));
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    /// <summary>
    /// Passes each value straight to the callback on the reporting thread.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
