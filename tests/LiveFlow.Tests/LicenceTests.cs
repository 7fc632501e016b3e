using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LiveFlow.Models;
using LiveFlow.Services;
using Xunit;
using static LiveFlow.Tests.TestSetup;

namespace LiveFlow.Tests;

/// <summary>The licence rules against the stand-in licence server, which refuses every key.</summary>
public class LicenceTests
{
    private static readonly string LicenceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiveFlow", "license.json");

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts the stand-in on a free loopback port and points the licence setting at it.</summary>
    public static async Task<Process> StartServer()
    {
        var port = FreePort();
        var server = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(RepoRoot, "stubs", "licence-server", "server.py"), port.ToString() },
            UseShellExecute = false,
        })!;
        await Until(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch { return false; } });
        PointLicenceAt($"http://127.0.0.1:{port}/");
        return server;
    }

    [Fact]
    public async Task Stand_in_refuses_keys_and_the_program_stays_free()
    {
        using var server = await StartServer();
        try
        {
            await LicenseService.CheckServerAsync();
            Assert.True(LicenseService.ServerOnline);

            Assert.Equal("This licence key is not valid.", await LicenseService.ActivateAsync("abcd-efgh-1234"));
            Assert.False(LicenseService.IsPro);
            Assert.False(File.Exists(LicenceFile) && File.ReadAllText(LicenceFile).Contains("\"Token\":\""));

            // Too short: refused before any post, so the closed port is never tried.
            PointLicenceAt($"http://127.0.0.1:{FreePort()}/");
            Assert.Equal("Enter your licence key.", await LicenseService.ActivateAsync(" ab1 "));
            Assert.True(LicenseService.ServerOnline);

            var message = await LicenseService.ActivateAsync("abcd-efgh-1234");
            Assert.False(LicenseService.ServerOnline);
            Assert.Contains("could not be reached", message);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void Free_limits_clamp_a_pro_config()
    {
        var pro = new LiveFlowConfig
        {
            Passes = 4, FlowMultiplier = 5, SuperResolution = true, FlowMfg = true, FlowPerformance = true, Vrr = true,
            FpsMode = true, FpsLite = true, MfgGpuReserve = 0.4, MfgGpuTargetUtil = 0.95, Sharpness = 0.7,
        };
        Assert.False(LicenseService.WithinFreeLimits(pro));
        var free = LicenseService.Effective(pro);
        Assert.True(LicenseService.WithinFreeLimits(free));
        Assert.Equal((1, 2, 0.25, 0.88, 0.7), (free.Passes, free.FlowMultiplier, free.MfgGpuReserve, free.MfgGpuTargetUtil, free.Sharpness));
        Assert.True(pro.FlowMfg);
    }

    [Fact]
    public void A_damaged_token_reads_as_free()
    {
        var saved = File.Exists(LicenceFile) ? File.ReadAllText(LicenceFile) : null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenceFile)!);
            File.WriteAllText(LicenceFile, "{\"Key\":\"ABCDEF\",\"Token\":\"not-a-token\",\"Seen\":0}");
            LicenseService.Load();
            Assert.False(LicenseService.IsPro);
            Assert.Equal("Licence file is damaged.", LicenseService.Message);
        }
        finally
        {
            // Load keeps the last read key when the file is gone, so an empty one is read first.
            File.WriteAllText(LicenceFile, saved ?? "{}");
            LicenseService.Load();
            if (saved is null) File.Delete(LicenceFile);
        }
    }
}
