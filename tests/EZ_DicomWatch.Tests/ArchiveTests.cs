/*
 * Starts the service as a separate process, puts DICOM series into its watch directory, and checks
 * the results through the HTTP API, the notifications WebSocket and the archive folder on disk.
 * Each test starts its own ServiceProcess with command-line settings and disposes it at the end.
 * ArchiveFilesAsync finds the archive folder through /api/directories/manifest and then lists the
 * real files. ReceiveUntilAsync keeps every message it reads, so a test can also check the
 * messages that arrived before the one it waited for.
 */
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using EZ_DicomWatch.Tests.Support;

namespace EZ_DicomWatch.Tests;

public sealed class ArchiveTests
{
    /// <summary>
    /// Limit for each archiving wait and for each ReceiveUntilAsync call.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// volume_binary archives one downsampled volume file per study, while lossless_copy archives
    /// one .dcm.gz per instance, so five instances give 1 and 5 files.
    /// </summary>
    [Theory]
    [InlineData("volume_binary", "volume_cache_ds2.bin", 1)]
    [InlineData("lossless_copy", ".dcm.gz", 5)]
    public async Task IngestedStudyIsArchivedAndAnnouncedOnceBetweenHeartbeats(string mode, string archivedSuffix, int archivedCount)
    {
        // The socket connects before the series is written, so it is already listening when
        // ingestion can announce the study.
        await using var service = await ServiceProcess.StartAsync(null, $"--EZDicomWatch:ArchiveMode={mode}", "--EZDicomWatch:ServiceName=诊所A");
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{service.HttpPort}/ws/notifications"), CancellationToken.None);
        var spec = new ImageSpec { PatientName = "WANG^WU", StudyDate = "20240315" };
        TestDicom.WriteSeries(Path.Combine(service.WatchDirectory, "ct"), spec, 5);

        var seen = new List<JsonElement>();
        // Reading on until the first heartbeat after the note puts every message up to that
        // heartbeat into seen. Assert.Single then fails if new_study arrived twice in that span;
        // messages after the heartbeat are not checked.
        var note = await ReceiveUntilAsync(socket, seen, "new_study");
        var heartbeat = await ReceiveUntilAsync(socket, seen, "heartbeat");
        Assert.Single(seen, m => m.GetProperty("eventType").GetString() == "new_study");

        var uid = spec.StudyInstanceUid;
        Assert.Equal(uid, note.GetProperty("studyInstanceUid").GetString());
        Assert.Equal("诊所A", note.GetProperty("serviceName").GetString());
        Assert.Equal("诊所A", heartbeat.GetProperty("serviceName").GetString());
        // The display fields are derived from the stored ones: the caret between name parts
        // becomes a space, and 20240315 becomes 2024-03-15.
        Assert.Equal("WANG WU", note.GetProperty("displayPatientName").GetString());
        Assert.Equal("2024-03-15", note.GetProperty("displayStudyDate").GetString());
        Assert.Equal(5, note.GetProperty("instanceCount").GetInt32());
        Assert.True(note.GetProperty("archiveReady").GetBoolean());
        Assert.Equal($"/api/studies/{uid}/file-manifest", note.GetProperty("fileManifestUrl").GetString());
        // GetProperty throws if the field is absent, so lossless_copy must send volumeBinUrl as an
        // empty string.
        Assert.Equal(
            mode == "volume_binary" ? $"/api/studies/{uid}/volume.bin?downsample=2" : string.Empty,
            note.GetProperty("volumeBinUrl").GetString());
        Assert.Equal(archivedCount, (await ArchiveFilesAsync(service)).Count(f => f.EndsWith(archivedSuffix, StringComparison.Ordinal)));
    }

    [Fact]
    public async Task LosslessManifestZipAndSingleDownloadsMatchTheFilesCopiedIn()
    {
        await using var service = await ServiceProcess.StartAsync(null, "--EZDicomWatch:ArchiveMode=lossless_copy");
        var spec = new ImageSpec();
        // The series is written outside the watch directory and then copied in, so the expected
        // hashes come from the same bytes the service reads.
        var source = Directory.CreateTempSubdirectory("ezdw-src-").FullName;
        var files = TestDicom.WriteSeries(source, spec, 4);
        CopyInto(service, files, "ct");

        // Both sides are sorted because the test relies on no order from the manifest or the zip.
        var expected = files.Select(f => Sha256(File.ReadAllBytes(f))).Order().ToList();
        Assert.True(await ServiceProcess.EventuallyAsync(
            async () => (await ArchiveFilesAsync(service)).Count(f => f.EndsWith(".dcm.gz", StringComparison.Ordinal)) == 4, Timeout));

        var uid = spec.StudyInstanceUid;
        using var manifest = JsonDocument.Parse(await service.Http.GetStringAsync($"/api/studies/{uid}/file-manifest"));
        var entries = manifest.RootElement.GetProperty("files").EnumerateArray().ToList();
        Assert.Equal(expected, entries.Select(e => e.GetProperty("sha256").GetString()!).Order());
        // Each single download must match its own manifest entry in both hash and length.
        foreach (var entry in entries)
        {
            var bytes = await service.Http.GetByteArrayAsync(entry.GetProperty("downloadUrl").GetString());
            Assert.Equal(entry.GetProperty("sha256").GetString(), Sha256(bytes));
            Assert.Equal(entry.GetProperty("sizeBytes").GetInt64(), bytes.Length);
        }

        // Both zip modes must return the original bytes, and each entry must be named .dcm even
        // though the archive stores .dcm.gz files.
        foreach (var compression in new[] { "store", "deflate" })
        {
            await using var zipStream = await service.Http.GetStreamAsync($"/api/studies/{uid}/dicom.zip?compression={compression}");
            using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read);
            var zipped = zip.Entries.Select(e =>
            {
                using var entryStream = e.Open();
                using var copy = new MemoryStream();
                entryStream.CopyTo(copy);
                Assert.EndsWith(".dcm", e.FullName);
                return Sha256(copy.ToArray());
            }).Order();
            Assert.Equal(expected, zipped);
        }

        // An unknown compression value returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.GetAsync($"/api/studies/{uid}/dicom.zip?compression=bogus")).StatusCode);

        // 未配置 AdminApiToken：清空接口对任何令牌都关闭
        Assert.Equal(HttpStatusCode.Unauthorized, (await ResetAsync(service, "any")).StatusCode);
        Assert.Equal(1, await StudyCountAsync(service));
        // A study UID the service never ingested returns 404 on both the zip route and the
        // manifest route.
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync("/api/studies/1.2.3.4/dicom.zip")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync("/api/studies/1.2.3.4/file-manifest")).StatusCode);
    }

    [Fact]
    public async Task ResetWithTheTokenEmptiesStudiesAndArchiveAndTheSeriesCopiedInAgainIsArchivedAgain()
    {
        // No ArchiveMode is given, and the test waits for the volume cache file, so the default
        // run writes one.
        await using var service = await ServiceProcess.StartAsync(null, "--EZDicomWatch:AdminApiToken=s3cret");
        var spec = new ImageSpec();
        var source = Directory.CreateTempSubdirectory("ezdw-src-").FullName;
        var files = TestDicom.WriteSeries(source, spec, 3);
        CopyInto(service, files, "first");
        Assert.True(await ServiceProcess.EventuallyAsync(async () => await VolumeCountAsync(service) == 1, Timeout));

        Assert.Equal(HttpStatusCode.Unauthorized, (await ResetAsync(service, "wrong")).StatusCode);
        Assert.Equal(1, await StudyCountAsync(service));

        using var reset = await ResetAsync(service, "s3cret");
        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
        using var result = JsonDocument.Parse(await reset.Content.ReadAsStringAsync());
        // The reset reports two removed archive files for this single study, and the listing below
        // confirms the folder is empty.
        Assert.Equal(2, result.RootElement.GetProperty("deletedArchiveFiles").GetInt32());
        Assert.Equal(0, await StudyCountAsync(service));
        Assert.Empty(await ArchiveFilesAsync(service));

        // 同一 Study 再次拷入：重新入库，归档体数据重新写出（之前的文件只做基线，不再入库）
        CopyInto(service, files, "again");
        Assert.True(await ServiceProcess.EventuallyAsync(async () => await VolumeCountAsync(service) == 1, Timeout));
        using var study = JsonDocument.Parse(await service.Http.GetStringAsync($"/api/studies/{spec.StudyInstanceUid}"));
        // The count is 3 even though six files now sit in the watch directory.
        Assert.Equal(3, study.RootElement.GetProperty("instanceCount").GetInt32());
    }

    /// <summary>
    /// File.Copy without overwrite throws when the target name already exists, so each call needs a
    /// new folder name.
    /// </summary>
    private static void CopyInto(ServiceProcess service, IEnumerable<string> files, string folder)
    {
        Directory.CreateDirectory(Path.Combine(service.WatchDirectory, folder));
        foreach (var file in files)
        {
            File.Copy(file, Path.Combine(service.WatchDirectory, folder, Path.GetFileName(file)));
        }
    }

    private static async Task<int> VolumeCountAsync(ServiceProcess service)
        => (await ArchiveFilesAsync(service)).Count(f => f.EndsWith("volume_cache_ds2.bin", StringComparison.Ordinal));

    /// <summary>
    /// One 60-second token covers every receive in a call, so it limits the total wait, not the
    /// wait for each message. The inner loop joins frames until EndOfMessage, so a message larger
    /// than the 64 KiB buffer still arrives whole.
    /// </summary>
    internal static async Task<JsonElement> ReceiveUntilAsync(ClientWebSocket socket, List<JsonElement> seen, string eventType)
    {
        using var cts = new CancellationTokenSource(Timeout);
        var buffer = new byte[1 << 16];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, cts.Token);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // Clone makes the element independent of the parsed document.
            var json = JsonDocument.Parse(message.ToArray()).RootElement.Clone();
            seen.Add(json);
            if (json.GetProperty("eventType").GetString() == eventType)
            {
                return json;
            }
        }
    }

    /// <summary>
    /// Single throws unless exactly one directory has the key archive. If the folder has not been
    /// created yet, the archive counts as empty.
    /// </summary>
    private static async Task<List<string>> ArchiveFilesAsync(ServiceProcess service)
    {
        using var manifest = JsonDocument.Parse(await service.Http.GetStringAsync("/api/directories/manifest"));
        var archive = manifest.RootElement.GetProperty("directories").EnumerateArray()
            .Single(d => d.GetProperty("key").GetString() == "archive").GetProperty("path").GetString()!;
        return Directory.Exists(archive) ? Directory.GetFiles(archive, "*", SearchOption.AllDirectories).ToList() : [];
    }

    private static async Task<int> StudyCountAsync(ServiceProcess service)
    {
        using var page = JsonDocument.Parse(await service.Http.GetStringAsync("/api/studies"));
        return page.RootElement.GetProperty("totalCount").GetInt32();
    }

    private static Task<HttpResponseMessage> ResetAsync(ServiceProcess service, string token)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/admin/reset");
        request.Headers.Add("X-Admin-Token", token);
        // The response is returned whatever its status, so callers can assert 401.
        return service.Http.SendAsync(request);
    }

    /// <summary>
    /// Lower-case hex, the form the manifest's sha256 values are compared in.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
