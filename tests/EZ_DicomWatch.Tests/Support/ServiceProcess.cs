/*
 * Runs the built program as a child process for the duration of a test. StartAsync picks free
 * loopback ports, gives the child its own HOME with a watch folder, forces the data folder under
 * that HOME, and returns only once the ready log line appears. Standard output and error are
 * gathered line by line into one locked buffer that readiness checks and failure messages read.
 * Callers then talk to it through Http, poll with EventuallyAsync, and end it with DisposeAsync,
 * which sends SIGTERM and waits for the process to exit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace EZ_DicomWatch.Tests.Support;

/// <summary>Starts the built program as its user does (loopback only, own HOME, own ports) and stops it again.</summary>
public sealed class ServiceProcess : IAsyncDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Filled from the output and error event threads and read from test threads, so every access
    /// goes through a lock on this builder.
    /// </summary>
    private readonly StringBuilder _output = new();

    private ServiceProcess(string home, int httpPort, int udpPort, Process process)
    {
        Home = home;
        HttpPort = httpPort;
        UdpPort = udpPort;
        _process = process;
        // The base address targets the chosen loopback port, so tests can use relative URLs such
        // as /api/....
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{httpPort}"), Timeout = TimeSpan.FromSeconds(60) };
    }

    public string Home { get; }
    public int HttpPort { get; }
    public int UdpPort { get; }
    public HttpClient Http { get; }
    /// <summary>
    /// Must match the watch folder passed on the command line in StartAsync.
    /// </summary>
    public string WatchDirectory => Path.Combine(Home, "watch");
    /// <summary>
    /// Data lives under HOME/.local/share because StartAsync strips XDG_DATA_HOME from the child's
    /// environment.
    /// </summary>
    public string DataDirectory => Path.Combine(Home, ".local", "share", "DALRALIA-DicomWatch");
    public string ArchiveDirectory => Path.Combine(DataDirectory, "Archive");
    public string PhotoDirectory => Path.Combine(DataDirectory, "PhotoExport");

    public string Output
    {
        get
        {
            lock (_output)
            {
                return _output.ToString();
            }
        }
    }

    /// <summary>Starts the program with a watch folder HOME/watch; <paramref name="home"/> reuses an earlier HOME.</summary>
    public static Task<ServiceProcess> StartAsync(string? home = null, params string[] extraArgs)
        => StartAsync(home, null, extraArgs);

    public static async Task<ServiceProcess> StartAsync(
        string? home,
        IReadOnlyDictionary<string, string>? environment,
        params string[] extraArgs)
    {
        // Without a home, a fresh temporary folder is created, so each call gets an empty data
        // folder. Passing an earlier home reuses its settings and archive.
        home ??= Directory.CreateTempSubdirectory("ezdw-").FullName;
        Directory.CreateDirectory(Path.Combine(home, "watch"));
        // The HTTP and UDP ports are picked separately for TCP and UDP, each on loopback.
        var httpPort = FreePort(SocketType.Stream, ProtocolType.Tcp);
        var udpPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
        var settingsFile = Path.Combine(home, ".local", "share", "DALRALIA-DicomWatch", "user-settings.json");
        if (File.Exists(settingsFile))
        {
            // 重启：user-settings.json 里的端口优先于命令行，改成这次的空闲端口
            var settings = JsonNode.Parse(File.ReadAllText(settingsFile))!;
            settings["httpPort"] = httpPort;
            File.WriteAllText(settingsFile, settings.ToJsonString());
        }

        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = home
        };
        // The program is run through dotnet from the test output folder. Each argument is added
        // separately, so paths with spaces need no quoting.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EZ_DicomWatch.dll"));
        foreach (var arg in new[]
                 {
                     "--EZDicomWatch:BindAddress=127.0.0.1",
                     $"--EZDicomWatch:HttpPort={httpPort}",
                     $"--EZDicomWatch:UdpDiscoveryPort={udpPort}",
                     $"--EZDicomWatch:WatchDirectories:0={Path.Combine(home, "watch")}",
                     "--EZDicomWatch:ArchiveDebounceSeconds=1",
                     "--Logging:LogLevel:Microsoft=Warning"
                 }.Concat(extraArgs))
        {
            info.ArgumentList.Add(arg);
        }

        info.Environment["HOME"] = home;
        // The test process may have set these variables (SettingsTests sets XDG_DATA_HOME).
        // Removing them keeps the child's data under the given HOME.
        info.Environment.Remove("XDG_DATA_HOME");
        info.Environment.Remove("XDG_CONFIG_HOME");
        info.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
        // Caller-supplied variables are applied last, so they override HOME or anything set above.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            info.Environment[name] = value;
        }

        var process = new Process { StartInfo = info };
        var service = new ServiceProcess(home, httpPort, udpPort, process);
        // Both streams go into the same buffer in arrival order.
        process.OutputDataReceived += (_, e) => service.Append(e.Data);
        process.ErrorDataReceived += (_, e) => service.Append(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // If the ready text does not appear within 60 seconds, or the process exits first, the
        // service is stopped and the exception carries the full log.
        if (!await service.WaitForLogAsync("监控已就绪", TimeSpan.FromSeconds(60)))
        {
            await service.DisposeAsync();
            throw new InvalidOperationException("程序未就绪:\n" + service.Output);
        }

        return service;
    }

    /// <summary>
    /// Checks every 100 ms. It returns false as soon as the process has exited, without waiting out
    /// the timeout.
    /// </summary>
    public async Task<bool> WaitForLogAsync(string text, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (Output.Contains(text, StringComparison.Ordinal))
            {
                return true;
            }

            if (_process.HasExited)
            {
                return false;
            }

            await Task.Delay(100);
        }

        return false;
    }

    /// <summary>Polls <paramref name="condition"/> until it holds or the timeout passes.</summary>
    public static async Task<bool> EventuallyAsync(Func<Task<bool>> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (await condition())
            {
                return true;
            }

            await Task.Delay(200);
        }

        // One last check after the deadline, so a condition that comes true during the final delay
        // still counts.
        return await condition();
    }

    /// <summary>SIGTERM, as a service manager stops it; returns the exit code.</summary>
    public async Task<int> StopAsync()
    {
        if (!_process.HasExited)
        {
            // Sends SIGTERM through the kill command rather than Process.Kill, so the program gets
            // to run its normal shutdown.
            using (var kill = Process.Start("kill", ["-TERM", _process.Id.ToString()]))
            {
                await kill.WaitForExitAsync();
            }

            // If the process has not exited 20 seconds after SIGTERM, it is killed together with
            // any child processes.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try
            {
                await _process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                _process.Kill(entireProcessTree: true);
                await _process.WaitForExitAsync();
            }
        }

        // After a forced kill, the exit code reflects that kill rather than a normal shutdown.
        return _process.ExitCode;
    }

    /// <summary>
    /// Stops the process before disposing it, so the exit code and output are complete, then
    /// releases the HTTP client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _process.Dispose();
        Http.Dispose();
    }

    private void Append(string? line)
    {
        // A null line marks the end of a redirected stream and is not stored.
        if (line is null)
        {
            return;
        }

        lock (_output)
        {
            _output.AppendLine(line);
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port. The socket is closed when this returns, so
    /// the program can bind the same number.
    /// </summary>
    private static int FreePort(SocketType socketType, ProtocolType protocol)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, socketType, protocol);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }
}
