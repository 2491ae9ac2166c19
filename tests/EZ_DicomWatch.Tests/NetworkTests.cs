/*
 * Covers the service's network features: the UDP discovery reply and port conflicts, the HTTP
 * self-check, the timing of UDP announcements, and mDNS registration. Most tests start a service
 * process and talk to it over loopback, while the announce schedule is tested as a pure function.
 * The mDNS test runs both the service and a client inside a fresh Linux network namespace that has
 * only loopback. It enters the namespace through setns on a dedicated thread and is skipped by
 * NetnsFact where namespaces cannot be made.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Services;
using EZ_DicomWatch.Tests.Support;
using Makaretu.Dns;

namespace EZ_DicomWatch.Tests;

public sealed class NetworkTests
{
    [Fact]
    public async Task UdpProbeFromLoopbackGetsTheIdentityButAnnouncementsAreNotAnswered()
    {
        // The server number comes from configuration and must come back unchanged in the reply.
        await using var service = await ServiceProcess.StartAsync(null, "--EZDicomWatch:UdpDiscoveryServerNo=7");
        Assert.True(await service.WaitForLogAsync("UDP 发现已监听", TimeSpan.FromSeconds(10)), service.Output);
        // Port 0 lets the OS choose a free local port for the probe client.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new IPEndPoint(IPAddress.Loopback, service.UdpPort);

        // The announcement goes first and the probe second. Since only the probe is answered, the
        // first reply must be the identity response.
        await udp.SendAsync("""{"type":"announce","serverNo":"2"}"""u8.ToArray(), target);
        await udp.SendAsync("EZ_DICOM_DISCOVER"u8.ToArray(), target);

        var reply = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        using var identity = JsonDocument.Parse(reply.Buffer);
        var root = identity.RootElement;
        Assert.Equal("response", root.GetProperty("type").GetString());
        Assert.Equal("DALRALIA-DicomWatch", root.GetProperty("serviceName").GetString());
        Assert.Equal("7", root.GetProperty("serverNo").GetString());
        Assert.NotEmpty(root.GetProperty("serverId").GetString()!);
        Assert.Equal(service.HttpPort, root.GetProperty("httpPort").GetInt32());
        Assert.Equal([$"http://127.0.0.1:{service.HttpPort}"], root.GetProperty("baseUrls").EnumerateArray().Select(e => e.GetString()));
        // No second datagram may arrive within one second, showing that the announcement got no
        // answer.
        await Assert.ThrowsAsync<TimeoutException>(() => udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task TakenUdpPortIsReportedAsBindFailed()
    {
        // Keeping this socket bound holds the port, so the service's bind on it fails.
        using var taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)taken.Client.LocalEndPoint!).Port;
        await using var service = await ServiceProcess.StartAsync(null, $"--EZDicomWatch:UdpDiscoveryPort={port}");
        Assert.True(await service.WaitForLogAsync("绑定失败", TimeSpan.FromSeconds(10)), service.Output);

        using var status = JsonDocument.Parse(await service.Http.GetStringAsync("/api/network/status"));
        // The failure appears both as the mode bind_failed and as an issue text naming the port.
        Assert.Equal("bind_failed", status.RootElement.GetProperty("udpDiscoveryMode").GetString());
        Assert.Contains($"UDP 发现端口 {port} 绑定失败", status.RootElement.GetProperty("issues").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task CheckIs503WhenTheConfiguredHttpPortDoesNotAnswer()
    {
        // Kestrel 的端点配置盖过 HttpPort：服务在另一个端口应答，配置的端口无人监听
        using var free = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 and then stopping the listener yields a port that was free a moment
        // ago, which Kestrel then uses.
        free.Start();
        var actualPort = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        await using var service = await ServiceProcess.StartAsync(null,
            new Dictionary<string, string> { ["ASPNETCORE_Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{actualPort}" });
        // Requests go to the port Kestrel actually serves. service.HttpPort is the configured
        // port, which nobody listens on.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{actualPort}") };

        using var check = await http.GetAsync("/api/network/check");
        // The check answers 503, with httpListening false and an issue naming the configured port.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, check.StatusCode);
        using var report = JsonDocument.Parse(await check.Content.ReadAsStringAsync());
        Assert.False(report.RootElement.GetProperty("httpListening").GetBoolean());
        Assert.Contains($"HTTP 端口 {service.HttpPort} 未监听", report.RootElement.GetProperty("issues").EnumerateArray().Select(e => e.GetString()));
    }

    /// <summary>
    /// With default options the rows show three windows: under 300 s is high with a 5 s base, 300
    /// to 1799 s is mid with 30 s, and 1800 s onward is low with 120 s. A random value of 0.5 gives
    /// the base delay, 1.0 adds 20% (5 to 6), and 0.0 takes off 20% (30 to 24).
    /// </summary>
    [Theory]
    [InlineData(0, 0.5, "broadcast_high", 5)]
    [InlineData(299, 1.0, "broadcast_high", 6)]
    [InlineData(300, 0.5, "broadcast_mid", 30)]
    [InlineData(1799, 0.0, "broadcast_mid", 24)]
    [InlineData(1800, 0.5, "broadcast_low", 120)]
    public void AnnounceScheduleFollowsWindowsAndJitter(int elapsedSeconds, double random, string mode, double delaySeconds)
    {
        // The random value is passed in, so the jitter is deterministic here.
        var schedule = CbctUdpDiscoveryService.GetAnnounceSchedule(TimeSpan.FromSeconds(elapsedSeconds), new EzDicomWatchOptions(), random);

        Assert.Equal(mode, schedule.Mode);
        Assert.Equal(delaySeconds, schedule.Delay.TotalSeconds, 3);
    }

    [NetnsFact]
    public async Task MdnsQueryInLoopbackOnlyNamespaceIsAnswered()
    {
        // A random suffix keeps the name from colliding with other namespaces on the host.
        var ns = "ezdw-" + Guid.NewGuid().ToString("N")[..8];
        NetnsFactAttribute.Ip($"netns add {ns}");
        try
        {
            NetnsFactAttribute.Ip($"-n {ns} link set lo up");
            NetnsFactAttribute.Ip($"-n {ns} route add 224.0.0.0/4 dev lo src 127.0.0.1");
            // The service process is started from the namespaced thread, so it inherits that
            // namespace.
            await using var service = await InNetns(ns, () => ServiceProcess.StartAsync());
            Assert.True(await service.WaitForLogAsync("mDNS 已注册: ", TimeSpan.FromSeconds(10)), service.Output);

            // The mDNS client's sockets are opened inside the namespace and stay there after the
            // thread ends.
            using var mdns = InNetns(ns, () =>
            {
                var client = new MulticastService();
                client.Start();
                return client;
            });
            using var discovery = new ServiceDiscovery(mdns);
            var found = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            discovery.ServiceInstanceDiscovered += (_, e) => found.TrySetResult(e.ServiceInstanceName.ToString());
            // Queries the service type and waits up to 5 s for the first discovered instance name.
            discovery.QueryServiceInstances("_ez-dicom._tcp");
            Assert.Equal("DALRALIA-DicomWatch._ez-dicom._tcp.local", await found.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            // The namespace is deleted even when an assertion fails.
            NetnsFactAttribute.Ip($"netns del {ns}");
        }
    }

    /// <summary>Runs <paramref name="create"/> on a thread moved into the namespace: sockets and child processes it creates live there.</summary>
    private static T InNetns<T>(string ns, Func<T> create)
    {
        // The work runs on a new thread because setns changes only the calling thread's namespace.
        // That thread then ends, so no pool thread is left inside the namespace.
        T result = default!;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                using var handle = File.OpenHandle($"/var/run/netns/{ns}");
                // 0x40000000 is CLONE_NEWNET, so only the network namespace is switched, and setns
                // returns 0 on success.
                Assert.Equal(0, setns(handle.DangerousGetHandle().ToInt32(), 0x40000000));
                result = create();
            }
            catch (Exception ex)
            {
                // Exceptions are captured and rethrown on the caller after Join, since an
                // unhandled exception on this thread would end the test process.
                error = ex;
            }
        });
        thread.Start();
        thread.Join();
        return error is null ? result : throw error;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int setns(int fd, int nstype);
}

/// <summary>Skips where network namespaces cannot be made (not Linux, not root, no ip).</summary>
public sealed class NetnsFactAttribute : FactAttribute
{
    public NetnsFactAttribute()
    {
        // Probes by adding and deleting a throwaway namespace. Not being on Linux, or any failure
        // of the add, sets Skip.
        var probe = "ezdw-probe-" + Guid.NewGuid().ToString("N")[..8];
        if (!OperatingSystem.IsLinux() || Ip($"netns add {probe}", throwOnError: false) != 0)
        {
            Skip = "ip netns 不可用";
            return;
        }

        Ip($"netns del {probe}");
    }

    public static int Ip(string arguments, bool throwOnError = true)
    {
        try
        {
            using var ip = Process.Start(new ProcessStartInfo("ip", arguments) { RedirectStandardError = true })!;
            ip.WaitForExit();
            // A non-zero exit throws with the stderr text unless throwOnError is false, in which
            // case the exit code is returned.
            return ip.ExitCode == 0 || !throwOnError ? ip.ExitCode : throw new InvalidOperationException($"ip {arguments}: {ip.StandardError.ReadToEnd()}");
        }
        catch (System.ComponentModel.Win32Exception) when (!throwOnError)
        {
            // Returns -1 when the ip command cannot be started at all and the caller asked not to
            // throw.
            return -1;
        }
    }
}
