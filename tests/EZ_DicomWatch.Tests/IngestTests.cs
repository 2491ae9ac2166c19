/*
 * Drives the file watcher end to end through a service process. DICOM files copied or moved into
 * the watch folder after startup must become studies, series and instances readable over HTTP.
 * Files present before the baseline, non-DICOM files, repeated SOPs and half-written files must
 * not distort the counts. Waits poll with EventuallyAsync or watch for log lines, and pass
 * service.Output as the failure message. GetJsonAsync maps 404 to null, so a study that does not
 * exist yet is just a false poll.
 */
using System.Net;
using System.Text.Json;
using EZ_DicomWatch.Tests.Support;

namespace EZ_DicomWatch.Tests;

public sealed class IngestTests
{
    /// <summary>
    /// The shared upper bound for every wait in this class.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task CopiedSeriesAndSecondStudyBecomeStudiesButAnEarlierFileDoesNot()
    {
        var home = Directory.CreateTempSubdirectory("ezdw-").FullName;
        var earlier = new ImageSpec { PatientId = "OLD" };
        // This file exists before the service starts and must never show up as a study.
        TestDicom.Write(Path.Combine(home, "watch", "earlier.dcm"), earlier);
        await using var service = await ServiceProcess.StartAsync(home);
        // Waits for the baseline log line so that files created afterwards count as new.
        Assert.True(await service.WaitForLogAsync("基线完成", Timeout), service.Output);

        var ct = new ImageSpec { PatientId = "P1001", PatientName = "ZHANG^SAN", StudyDate = "20261205", Modality = "CT" };
        var staging = Path.Combine(home, "staging", "ct");
        // Twenty files are built in a staging folder, and moving the whole folder makes them
        // appear complete and at once.
        TestDicom.WriteSeries(staging, ct, 20);
        Directory.Move(staging, Path.Combine(service.WatchDirectory, "ct"));
        // An 8-bit unsigned DX image with a non-ASCII patient name checks a second modality, pixel
        // format and character set.
        var dx = new ImageSpec { PatientId = "P2002", PatientName = "李^四", Modality = "DX", BitsAllocated = 8, Signed = false };
        TestDicom.Write(Path.Combine(service.WatchDirectory, "dx.dcm"), dx);

        // Polls until the CT study reports all 20 instances and the DX study exists. Until then
        // the null from a 404 keeps the condition false.
        Assert.True(await ServiceProcess.EventuallyAsync(async () =>
            (await GetJsonAsync(service, $"/api/studies/{ct.StudyInstanceUid}"))?.GetProperty("instanceCount").GetInt32() == 20
            && await GetJsonAsync(service, $"/api/studies/{dx.StudyInstanceUid}") != null, Timeout), service.Output);

        var page = (await GetJsonAsync(service, "/api/studies"))!.Value;
        // Exactly two studies, CT and DX, so the earlier file was not counted.
        Assert.Equal(2, page.GetProperty("totalCount").GetInt32());
        var study = (await GetJsonAsync(service, $"/api/studies/{ct.StudyInstanceUid}"))!.Value;
        Assert.Equal("P1001", study.GetProperty("patientId").GetString());
        Assert.Equal("ZHANG^SAN", study.GetProperty("patientName").GetString());
        Assert.Equal("20261205", study.GetProperty("studyDate").GetString());
        Assert.Equal("CT", study.GetProperty("modality").GetString());

        var series = Assert.Single((await GetJsonAsync(service, $"/api/studies/{ct.StudyInstanceUid}/series"))!.Value.EnumerateArray());
        Assert.Equal(ct.SeriesInstanceUid, series.GetProperty("seriesInstanceUid").GetString());
        Assert.Equal(20, series.GetProperty("instanceCount").GetInt32());

        var instances = (await GetJsonAsync(service, $"/api/studies/{ct.StudyInstanceUid}/instances"))!.Value.EnumerateArray().ToList();
        // Instances come back sorted by InstanceNumber 1..20. Multi-valued fields keep DICOM's
        // backslash separators, and the last position is 0\0\9.5.
        Assert.Equal(Enumerable.Range(1, 20), instances.Select(i => i.GetProperty("instanceNumber").GetInt32()));
        Assert.Equal("0\\0\\9.5", instances[^1].GetProperty("imagePositionPatient").GetString());
        Assert.Equal("0.5\\0.5", instances[0].GetProperty("pixelSpacing").GetString());
        Assert.Equal(16, instances[0].GetProperty("rows").GetInt32());

        var second = (await GetJsonAsync(service, $"/api/studies/{dx.StudyInstanceUid}"))!.Value;
        Assert.Equal("李^四", second.GetProperty("patientName").GetString());
        Assert.Equal(1, second.GetProperty("instanceCount").GetInt32());
        // The earlier file's study returns 404.
        Assert.Null(await GetJsonAsync(service, $"/api/studies/{earlier.StudyInstanceUid}"));
    }

    [Fact]
    public async Task TextFileNamedDcmIsNotIngestedAndShowsAsInvalid()
    {
        await using var service = await ServiceProcess.StartAsync();
        // Text content under a .dcm name counts as DICOM-like but fails to parse.
        await File.WriteAllTextAsync(Path.Combine(service.WatchDirectory, "x.dcm"), "not a DICOM file");
        TestDicom.Write(Path.Combine(service.WatchDirectory, "ok.dcm"), new ImageSpec());

        Assert.True(await service.WaitForLogAsync("已标记跳过", Timeout), service.Output);
        Assert.True(await ServiceProcess.EventuallyAsync(async () =>
            (await GetJsonAsync(service, "/api/studies"))?.GetProperty("totalCount").GetInt32() == 1, Timeout), service.Output);

        // One directory is reported: two DICOM-like files, one ready and one invalid. Its single
        // issue sample starts with the file name and a colon.
        var entry = Assert.Single((await GetJsonAsync(service, "/api/watch/integrity"))!.Value.GetProperty("directories").EnumerateArray());
        Assert.Equal(2, entry.GetProperty("dicomLikeFiles").GetInt32());
        Assert.Equal(1, entry.GetProperty("readyFiles").GetInt32());
        Assert.Equal(1, entry.GetProperty("invalidFiles").GetInt32());
        Assert.StartsWith("x.dcm: ", Assert.Single(entry.GetProperty("sampleIssues").EnumerateArray()).GetString());

        // 超过一页（100 条）的 Study：唯一切片数按全部 Study 统计
        for (var i = 0; i < 100; i++)
        {
            // Each default ImageSpec yields a new study, bringing the total to 101, one more than
            // a page of 100.
            TestDicom.Write(Path.Combine(service.WatchDirectory, $"m{i}.dcm"), new ImageSpec());
        }

        Assert.True(await ServiceProcess.EventuallyAsync(async () =>
            (await GetJsonAsync(service, "/api/studies"))?.GetProperty("totalCount").GetInt32() == 101, Timeout), service.Output);
        var totals = (await GetJsonAsync(service, "/api/watch/integrity"))!.Value.GetProperty("totals");
        // Both the integrity totals and the CT media list must count all 101 studies, not just the
        // first page.
        Assert.Equal(101, totals.GetProperty("uniqueInstanceCount").GetInt32());
        Assert.Equal(101, (await GetJsonAsync(service, "/api/media/info-list?category=ct"))!.Value.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task SameSopUnderAnotherNameAndAHalfWrittenFileKeepTheCountsRight()
    {
        await using var service = await ServiceProcess.StartAsync();
        var spec = new ImageSpec();
        var first = TestDicom.Write(Path.Combine(service.WatchDirectory, "a.dcm"), spec);
        // Waits for a.dcm to be ingested first, so b.dcm is handled as a repeat of a known SOP.
        Assert.True(await ServiceProcess.EventuallyAsync(async () => await GetJsonAsync(service, $"/api/studies/{spec.StudyInstanceUid}") != null, Timeout), service.Output);

        // 同一 SOP 换名再拷入：更新路径，不增加实例
        File.Copy(first, Path.Combine(service.WatchDirectory, "b.dcm"));
        // Single requires that there is still one instance, and its file path must now end in
        // b.dcm.
        Assert.True(await ServiceProcess.EventuallyAsync(async () => (await InstancesAsync(service, spec.StudyInstanceUid))
            .Single().GetProperty("filePath").GetString()!.EndsWith("b.dcm"), Timeout), service.Output);

        // 写了一半停顿超过稳定时间的文件，写完后仍会入库
        var second = new ImageSpec { StudyInstanceUid = spec.StudyInstanceUid, SeriesInstanceUid = spec.SeriesInstanceUid, InstanceNumber = 2 };
        var bytes = TestDicom.Build(second);
        var partial = Path.Combine(service.WatchDirectory, "c.dcm");
        // Only the first 300 bytes are written. The log line naming c.dcm shows the watcher saw
        // the truncated file before the rest arrives.
        await File.WriteAllBytesAsync(partial, bytes[..300]);
        Assert.True(await service.WaitForLogAsync("c.dcm", Timeout), service.Output);
        // Append mode writes the remaining bytes from offset 300, completing the same file in
        // place.
        await using (var stream = new FileStream(partial, FileMode.Append))
        {
            await stream.WriteAsync(bytes.AsMemory(300));
        }

        // Two instances in total: a.dcm and b.dcm count once, and c.dcm counts once.
        Assert.True(await ServiceProcess.EventuallyAsync(async () => (await InstancesAsync(service, spec.StudyInstanceUid)).Count == 2, Timeout), service.Output);
        var study = (await GetJsonAsync(service, $"/api/studies/{spec.StudyInstanceUid}"))!.Value;
        Assert.Equal(2, study.GetProperty("instanceCount").GetInt32());
        var series = Assert.Single((await GetJsonAsync(service, $"/api/studies/{spec.StudyInstanceUid}/series"))!.Value.EnumerateArray());
        Assert.Equal(2, series.GetProperty("instanceCount").GetInt32());
    }

    private static async Task<List<JsonElement>> InstancesAsync(ServiceProcess service, string studyUid)
        => (await GetJsonAsync(service, $"/api/studies/{studyUid}/instances"))?.EnumerateArray().ToList() ?? new();

    private static async Task<JsonElement?> GetJsonAsync(ServiceProcess service, string path)
    {
        using var response = await service.Http.GetAsync(path);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Clone copies the root out of the document, which is disposed when the method returns.
        return doc.RootElement.Clone();
    }
}
