/*
 * Exercises the CT-directory API of a service that runs as a separate process against a temporary
 * home folder. Three cases are covered: a rescan must find a folder of DICOM files while passing
 * over temp, hidden and the service's own data folders; a known program's config file must name
 * its image folder; and system or drive roots stored as monitored must come back disabled after a
 * restart. Each test builds its folder tree around the service start, then checks results through
 * the listing and the effective-directories list. The first test ties that effective list to
 * actual ingestion.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using EZ_DicomWatch.Tests.Support;
using Microsoft.Data.Sqlite;

namespace EZ_DicomWatch.Tests;

public sealed class CtDirectoryTests
{
    [Fact]
    public async Task DicomFolderFoundByRescanIsListedWatchedAndCanBeDisabled()
    {
        // Each test gets its own temp home, so the rescan results can be filtered by this unique
        // path prefix.
        var home = Directory.CreateTempSubdirectory("ezdw-").FullName;
        var ctFolder = Path.Combine(home, "CBCT");
        // Three files go in one nested series folder. Detection should report the top CBCT folder,
        // not P001/S1, with a count of 3.
        for (var i = 0; i < 3; i++)
        {
            TestDicom.Write(Path.Combine(ctFolder, "P001", "S1", $"{i}.dcm"), new ImageSpec { InstanceNumber = i + 1 });
        }

        // 临时目录、隐藏目录不作为监控来源
        TestDicom.Write(Path.Combine(home, "Temp", "P", "a.dcm"), new ImageSpec());
        TestDicom.Write(Path.Combine(home, ".cache", "P", "a.dcm"), new ImageSpec());
        // The service starts after the CT files exist but before the data-directory probe is
        // written, because the data directory only appears once the service has written its
        // settings file.
        await using var service = await ServiceProcess.StartAsync(home);
        // 本程序自己的数据目录也不作为监控来源
        var dataDirectory = Path.GetDirectoryName(Directory.GetFiles(home, "user-settings.json", SearchOption.AllDirectories).Single())!;
        TestDicom.Write(Path.Combine(dataDirectory, "probe", "a.dcm"), new ImageSpec());

        // The client awaits the rescan response, so the stopwatch times the whole scan against a
        // 30 second bound.
        var stopwatch = Stopwatch.StartNew();
        using var rescan = await service.Http.PostAsync("/api/ct-directories/rescan", null);
        stopwatch.Stop();
        Assert.Equal(HttpStatusCode.OK, rescan.StatusCode);
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), $"扫描耗时 {stopwatch.Elapsed}");

        // The listing may include folders found elsewhere on the machine, so only entries under
        // this test's home are kept. With Temp, .cache and the data probe excluded, exactly one
        // should remain.
        var found = (await GetJsonAsync(service, "/api/ct-directories")).GetProperty("directories").EnumerateArray()
            .Where(d => d.GetProperty("monitorPath").GetString()!.StartsWith(home, StringComparison.Ordinal))
            .ToList();
        var directory = Assert.Single(found);
        Assert.Equal(ctFolder, directory.GetProperty("monitorPath").GetString());
        Assert.Equal("dcm_scan", directory.GetProperty("detectMethod").GetString());
        Assert.Equal(3, directory.GetProperty("lastDcmCount").GetInt32());
        Assert.True(directory.GetProperty("enabled").GetBoolean());
        Assert.Contains(ctFolder, await EffectiveAsync(service));

        // 之后拷入监控目录的文件被入库
        var studyUid = TestDicom.NewUid();
        // The file is written outside the monitored folder and then moved in, so the watcher sees
        // a complete file appear.
        var incoming = TestDicom.Write(Path.Combine(home, "incoming.dcm"), new ImageSpec { StudyInstanceUid = studyUid });
        Directory.CreateDirectory(Path.Combine(ctFolder, "P002"));
        File.Move(incoming, Path.Combine(ctFolder, "P002", "1.dcm"));
        // EventuallyAsync polls until the study endpoint succeeds or 30 seconds pass.
        Assert.True(await ServiceProcess.EventuallyAsync(
            async () => (await service.Http.GetAsync($"/api/studies/{studyUid}")).IsSuccessStatusCode, TimeSpan.FromSeconds(30)));

        // The id comes from the earlier listing. The disable response carries the updated record
        // with enabled set to false.
        var id = directory.GetProperty("id").GetInt64();
        using (var disable = await service.Http.PostAsync($"/api/ct-directories/{id}/disable", null))
        {
            Assert.False(JsonDocument.Parse(await disable.Content.ReadAsStringAsync()).RootElement.GetProperty("enabled").GetBoolean());
        }

        Assert.DoesNotContain(ctFolder, await EffectiveAsync(service));
        (await service.Http.PostAsync("/api/ct-directories/rescan", null)).Dispose(); // 重新扫描保留停用选择
        Assert.DoesNotContain(ctFolder, await EffectiveAsync(service));
        using (var enable = await service.Http.PostAsync($"/api/ct-directories/{id}/enable", null))
        {
            Assert.Equal(HttpStatusCode.OK, enable.StatusCode);
        }

        Assert.Contains(ctFolder, await EffectiveAsync(service));
        // An id that matches no row gives 404 rather than a silent success.
        using var unknown = await service.Http.PostAsync("/api/ct-directories/987654/disable", null);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task ConfigFileOfCatalogedProgramNamesItsDicomFolder()
    {
        var home = Directory.CreateTempSubdirectory("ezdw-").FullName;
        var imageFolder = Path.Combine(home, "RomexisImages");
        TestDicom.Write(Path.Combine(imageFolder, "a.dcm"), new ImageSpec());
        // ProgramData is pointed at a folder inside home through the service's environment, so the
        // config search reads this tree.
        var programData = Path.Combine(home, "ProgramData");
        var configFile = Path.Combine(programData, "Planmeca", "Romexis", "romexis.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(configFile)!);
        // A minimal INI file with a Storage section whose ImagePath names the image folder,
        // written with CRLF line endings.
        File.WriteAllText(configFile, $"[Storage]\r\nImagePath={imageFolder}\r\n");

        await using var service = await ServiceProcess.StartAsync(home, new Dictionary<string, string> { ["ProgramData"] = programData });
        using var rescan = await service.Http.PostAsync("/api/ct-directories/rescan", null);
        // The rescan response itself carries the results, including configFound, so no second
        // listing call is needed.
        var result = JsonDocument.Parse(await rescan.Content.ReadAsStringAsync()).RootElement;

        Assert.Equal(1, result.GetProperty("configFound").GetInt32());
        // Single on the path match fails if the folder appears more than once in the result. It
        // must be reported with the config method, the program name and the ini path.
        var directory = result.GetProperty("directories").EnumerateArray()
            .Single(d => d.GetProperty("monitorPath").GetString() == imageFolder);
        Assert.Equal("config", directory.GetProperty("detectMethod").GetString());
        Assert.Equal("Planmeca Romexis", directory.GetProperty("softwareName").GetString());
        Assert.Equal(configFile, directory.GetProperty("sourceFile").GetString());
        Assert.Contains(imageFolder, await EffectiveAsync(service));
    }

    [Fact]
    public async Task StartDisablesMonitoredSystemAndDriveRoots()
    {
        var home = Directory.CreateTempSubdirectory("ezdw-").FullName;
        var safe = Path.Combine(home, "CBCT");
        // Starting and at once disposing the service only creates the database file, so rows can
        // be inserted while the service is stopped.
        await using (await ServiceProcess.StartAsync(home))
        {
        }

        var database = Directory.GetFiles(home, "ez_dicomwatch.db", SearchOption.AllDirectories).Single();
        // Pooling is off, so disposing the connection releases the database file before the
        // service opens it again.
        await using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            await connection.OpenAsync();
            // Two root-like paths and one ordinary folder are all inserted as enabled, and the
            // restart must disable only the first two. The CBCT path is never created on disk.
            foreach (var path in new[] { "/", "/Users", safe })
            {
                await using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO ct_monitor_dir (software_name, monitor_path, enable, create_time, last_check_time) VALUES ('x', $p, 1, '2026-01-01T00:00:00Z', '2026-01-01T00:00:00Z')";
                // The $p parameter keeps each path out of the SQL text.
                insert.Parameters.AddWithValue("$p", path);
                await insert.ExecuteNonQueryAsync();
            }
        }

        await using var service = await ServiceProcess.StartAsync(home);
        // ToDictionary throws on a duplicate monitorPath, so each path must appear once after
        // startup.
        var enabled = (await GetJsonAsync(service, "/api/ct-directories")).GetProperty("directories").EnumerateArray()
            .ToDictionary(d => d.GetProperty("monitorPath").GetString()!, d => d.GetProperty("enabled").GetBoolean());
        Assert.False(enabled["/"]);
        Assert.False(enabled["/Users"]);
        Assert.True(enabled[safe]);
    }

    private static async Task<JsonElement> GetJsonAsync(ServiceProcess service, string url)
    {
        // The JsonDocument is not disposed, so the returned RootElement stays readable by the
        // caller.
        return JsonDocument.Parse(await service.Http.GetStringAsync(url)).RootElement;
    }

    private static async Task<string[]> EffectiveAsync(ServiceProcess service)
    {
        // Returns the effectiveDirectories array as plain strings for the Contains checks.
        return (await GetJsonAsync(service, "/api/ct-directories/effective")).GetProperty("effectiveDirectories")
            .EnumerateArray().Select(d => d.GetString()!).ToArray();
    }
}
