/*
 * Runs the built program end to end and checks the photo and panoramic exports it produces. Each
 * test writes DICOM files into the watch folder, polls the HTTP API until the archive catches up,
 * and then checks what comes back: JSON manifests, JPEGs decoded with ImageSharp, and .npy bytes.
 * The synthetic CBCT volume is built from the same DistanceToArch centreline that later checks the
 * arch-guide points, so the expected pixel values and positions follow from the shapes the helpers
 * write. Every service is disposed at the end of its test, which stops the process.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using EZ_DicomWatch.Tests.Support;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace EZ_DicomWatch.Tests;

public sealed class PhotoPanoramicTests
{
    /// <summary>
    /// Extra command-line switch that turns on panoramic export. Tests that start the service
    /// without it get the default, in which panoramic export is off.
    /// </summary>
    private const string PanoramicOn = "--EZDicomWatch:EnablePanoramicExport=true";
    /// <summary>
    /// Geometry of the synthetic CBCT: 64x64 pixels per slice and 24 slices. Size also converts
    /// arch-guide image coordinates back into volume pixels.
    /// </summary>
    private const int Size = 64, Depth = 24;
    /// <summary>
    /// Upper bound for every GetJsonAsync poll, so slow archiving fails with the service log rather
    /// than hanging.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task CrStudyGetsJpegAndManifest_NamesLeavingItsFolderAre404_PanoramicIsOffByDefault()
    {
        // Started without PanoramicOn, so the export-panoramic call at the end is expected to be
        // refused.
        await using var service = await ServiceProcess.StartAsync();
        // The CR image is 40 columns by 30 rows, and its value grows by 100 per column from 0 to
        // 3900, giving a left-to-right ramp.
        var uid = WritePlanar(service);

        var manifest = await GetJsonAsync(service, $"/api/studies/{uid}/photo-manifest");
        Assert.Contains("planar", manifest.GetProperty("exportMode").GetString());
        Assert.Equal(1, manifest.GetProperty("photoCount").GetInt32());
        // The manifest is fetched by polling, so by this point the photo has been exported and its
        // download URL can be fetched once.
        using (var photo = Image.Load<L8>(await GetBytesAsync(service, manifest.GetProperty("photos")[0].GetProperty("downloadUrl").GetString()!)))
        {
            Assert.Equal((40, 30), (photo.Width, photo.Height));
            // On the ramp, column 2 starts at 200 and column 37 at 3700, so the exported greyscale
            // must be clearly brighter on the right in the same row.
            Assert.True(photo[2, 15].PackedValue + 100 < photo[37, 15].PackedValue);
        }

        // A repeat export without force must return the cached result with the same
        // generatedAtUtc. The forced export must regenerate and report a later time.
        using var same = await service.Http.PostAsync($"/api/studies/{uid}/export-photos", null);
        using var forced = await service.Http.PostAsync($"/api/studies/{uid}/export-photos?force=true", null);
        var generated = manifest.GetProperty("generatedAtUtc").GetDateTime();
        Assert.Equal(generated, (await same.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("generatedAtUtc").GetDateTime());
        Assert.True((await forced.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("generatedAtUtc").GetDateTime() > generated);

        // 绝对路径（photos//tmp/...）离开 Study 目录：即使文件存在也 404
        var secret = Path.Combine(service.PhotoDirectory, "secret.txt");
        File.WriteAllText(secret, "outside the study folder");
        // An absolute path that points to an existing file outside the study folder and a plain
        // missing name must both answer 404. This makes the existing file indistinguishable from a
        // missing one.
        foreach (var name in new[] { secret, "missing.jpg" })
        {
            using var response = await service.Http.GetAsync($"/api/studies/{uid}/photos/{name}");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        using var panoramic = await service.Http.PostAsync($"/api/studies/{uid}/export-panoramic", null);
        // Without the panoramic switch, the export-panoramic request is answered with 409
        // Conflict.
        Assert.Equal(HttpStatusCode.Conflict, panoramic.StatusCode);
    }

    [Fact]
    public async Task CbctPanoramicShowsArchAsBandAcrossWidth_ArchGuideCurveLiesOnArch_NotificationsCarryPanoramics()
    {
        await using var service = await ServiceProcess.StartAsync(null, PanoramicOn);
        using var socket = new ClientWebSocket();
        // The socket connects before any file is written, so neither new_study notification can
        // arrive before the test is listening.
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{service.HttpPort}/ws/notifications"), CancellationToken.None);
        // A planar image with modality PX stands for a device-native panoramic. The CBCT series is
        // the study that gets a derived one.
        var px = WritePlanar(service, "PX");
        var uid = await WriteCbctAsync(service);

        // 开启全景导出时归档即导出 CBCT 全景片：通知与文件清单给出同样可下载的地址；PX 为设备原生全景片
        var seen = new List<JsonElement>();
        // Called twice, one for each expected new_study event, because the PX and CT studies can
        // be announced in either order. The messages are then keyed by modality, and ToDictionary
        // throws if a modality repeats.
        await ArchiveTests.ReceiveUntilAsync(socket, seen, "new_study");
        await ArchiveTests.ReceiveUntilAsync(socket, seen, "new_study");
        var notes = seen.Where(m => m.GetProperty("eventType").GetString() == "new_study").ToDictionary(m => m.GetProperty("modality").GetString()!);
        var fileManifest = await GetJsonAsync(service, $"/api/studies/{uid}/file-manifest");
        Assert.Equal(("ct_derived", true), (notes["CT"].GetProperty("panoramicSource").GetString(), notes["CT"].GetProperty("panoramicReady").GetBoolean()));
        Assert.Equal(fileManifest.GetProperty("panoramicCprUrl").GetString(), notes["CT"].GetProperty("panoramicCprUrl").GetString());
        Assert.Equal(fileManifest.GetProperty("panoramicRawNpyUrl").GetString(), notes["CT"].GetProperty("panoramicRawNpyUrl").GetString());
        Assert.Equal("JPEG", Image.DetectFormat(await GetBytesAsync(service, notes["CT"].GetProperty("panoramicCprUrl").GetString()!)).Name);
        // The raw download must start with the six-byte NumPy magic, read as Latin-1 so that byte
        // 0x93 maps to a single char.
        Assert.Equal("\x93NUMPY", Encoding.Latin1.GetString(await GetBytesAsync(service, notes["CT"].GetProperty("panoramicRawNpyUrl").GetString()!), 0, 6));
        foreach (var json in new[] { notes["PX"], await GetJsonAsync(service, $"/api/studies/{px}/file-manifest") })
        {
            Assert.Equal(("native_dicom", true), (json.GetProperty("panoramicSource").GetString(), json.GetProperty("panoramicReady").GetBoolean()));
        }

        foreach (var projection in new[] { "opg", "mip", "mean", "softmip" })
        {
            using var pano = Image.Load<L8>(await GetBytesAsync(service, $"/api/studies/{uid}/panoramic?projection={projection}"));
            // 牙弓在第 4–11 层（共 24 层，z 升序朝头顶），顶行 = 最上层：2/3 高处一行全宽都亮，1/4 高处暗
            Assert.All(Row(pano, pano.Height * 2 / 3), v => Assert.True(v > 150, $"{projection}: {v}"));
            Assert.All(Row(pano, pano.Height / 4), v => Assert.True(v < 60, $"{projection}: {v}"));
            // Unrolling the arch (a half circle of radius 16 plus two straight runs) gives a curve
            // far longer than the 24-slice height, hence the wide image.
            Assert.True(pano.Width > pano.Height * 2);
        }

        var meta = await GetJsonAsync(service, $"/api/studies/{uid}/panoramic/arch-guide");
        // The guide image may be scaled relative to the 64-pixel volume. Multiplying its
        // coordinates by this ratio brings them back to volume pixels, where DistanceToArch
        // applies.
        double scale = (double)Size / meta.GetProperty("imageWidth").GetInt32();
        var points = meta.GetProperty("autoPoints").EnumerateArray()
            .Select(p => (X: p.GetProperty("x").GetDouble(), Y: p.GetProperty("y").GetDouble())).ToList();
        Assert.True(points.Count >= 3);
        Assert.All(points, p => Assert.True(DistanceToArch(p.X * scale, p.Y * scale) < 3, $"{p}"));
        // The points must reach past x=20 on one side and x=44 on the other, so the curve covers
        // both straight segments at x=16 and x=48 and not just the front.
        Assert.True(points.Min(p => p.X) * scale < 20 && points.Max(p => p.X) * scale > 44);

        using var guide = Image.Load<Rgb24>(await GetBytesAsync(service, $"/api/studies/{uid}/panoramic/arch-guide.jpg"));
        Assert.Equal(meta.GetProperty("imageHeight").GetInt32(), guide.Height);
        // Each auto point must be drawn in red, meaning red exceeds blue by more than 80, at its
        // own guide-image coordinate.
        Assert.All(points, p => Assert.True(Redness(guide[(int)Math.Round(p.X), (int)Math.Round(p.Y)]) > 80, $"{p}"));
        // Volume point (32,44) lies 16 pixels from both straight segments inside the arch, so no
        // curve is drawn there and red stays close to blue.
        Assert.True(Math.Abs(Redness(guide[(int)(32 / scale), (int)(44 / scale)])) < 30);
    }

    [Fact]
    public async Task ExportWithOwnArchPointsWritesCprMipAndNpyThatDownload_KeptPointsCanBeCleared()
    {
        await using var service = await ServiceProcess.StartAsync(null, PanoramicOn);
        var uid = await WriteCbctAsync(service);
        // Polling the photo manifest doubles as waiting for the automatic export on archive, so
        // the arch-guide call below sees finished output.
        await GetJsonAsync(service, $"/api/studies/{uid}/photo-manifest"); // 归档时的自动导出已完成
        var meta = await GetJsonAsync(service, $"/api/studies/{uid}/panoramic/arch-guide");
        double scale = (double)Size / meta.GetProperty("imageWidth").GetInt32();
        // Hand-picked points along the same arch in volume pixels: both straight ends at y=48, the
        // top of the half circle at (32,14), and two shoulders. Each is divided by scale so it is
        // sent in guide-image coordinates.
        var archPoints = new[] { (16, 48), (17, 24), (32, 14), (47, 24), (48, 48) }
            .Select(p => new { x = p.Item1 / scale, y = p.Item2 / scale }).ToArray();

        // 端点只读带 Content-Length 的 JSON 正文
        using var body = new StringContent(JsonSerializer.Serialize(new { archPoints }), Encoding.UTF8, "application/json");
        using var export = await service.Http.PostAsync($"/api/studies/{uid}/export-panoramic?projection=mip", body);
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        var result = await export.Content.ReadFromJsonAsync<JsonElement>();
        // One entry per written file: the curved image, the MIP and the .npy.
        Assert.Equal(3, result.GetProperty("entries").GetArrayLength());

        using var cpr = Image.Load<L8>(await GetBytesAsync(service, result.GetProperty("cprDownloadUrl").GetString()!));
        using var mip = Image.Load<L8>(await GetBytesAsync(service, result.GetProperty("mipDownloadUrl").GetString()!));
        var npy = await GetBytesAsync(service, result.GetProperty("rawNpyDownloadUrl").GetString()!);
        // Magic plus version bytes 1 and 0, which puts the little-endian uint16 header length at
        // offset 8 and the header text at offset 10.
        Assert.Equal("\x93NUMPY\x01\x00", Encoding.Latin1.GetString(npy, 0, 8));
        int headerLength = BitConverter.ToUInt16(npy, 8);
        var header = Encoding.ASCII.GetString(npy, 10, headerLength);
        Assert.Contains("'descr': '<i2'", header);
        Assert.Contains($"'shape': ({cpr.Height}, {cpr.Width})", header);
        // Magic, version, length and header together must fill a multiple of 16 bytes, so the
        // int16 data starts aligned.
        Assert.Equal(0, (10 + headerLength) % 16);
        // After the header comes exactly one little-endian int16 per pixel of the curved image,
        // rows first. Hu reads a pixel back from that layout.
        Assert.Equal(10 + headerLength + cpr.Width * cpr.Height * 2, npy.Length);
        short Hu(int row, int column) => BitConverter.ToInt16(npy, 10 + headerLength + (row * cpr.Width + column) * 2);
        // Along the whole width, the raw values at two thirds of the height must keep the arch's
        // 2000 (above 1500), and those at a quarter height must stay near 0.
        Assert.All(Enumerable.Range(0, cpr.Width), x => Assert.True(Hu(cpr.Height * 2 / 3, x) > 1500 && Hu(cpr.Height / 4, x) < 100));
        Assert.Equal((cpr.Width, cpr.Height), (mip.Width, mip.Height));

        meta = await GetJsonAsync(service, $"/api/studies/{uid}/panoramic/arch-guide");
        // The five posted points are kept with the study and now take the place of the automatic
        // ones.
        Assert.True(meta.GetProperty("usesUserPoints").GetBoolean());
        Assert.Equal(5, meta.GetProperty("userPoints").GetArrayLength());
        var manifest = await GetJsonAsync(service, $"/api/studies/{uid}/photo-manifest");
        Assert.True(manifest.GetProperty("panoramicReady").GetBoolean());
        Assert.Equal("ct_derived", manifest.GetProperty("panoramicSource").GetString());

        using var cleared = await service.Http.DeleteAsync($"/api/studies/{uid}/panoramic/arch-user");
        using var again = await service.Http.DeleteAsync($"/api/studies/{uid}/panoramic/arch-user");
        // The first DELETE removes the kept points. The second finds nothing left and answers 404.
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.NotFound), (cleared.StatusCode, again.StatusCode));
    }

    [Fact]
    public async Task MediaListShowsCrUnderPhotoAndCtUnderCtWithWorkingUrls()
    {
        await using var service = await ServiceProcess.StartAsync(null, PanoramicOn);
        var cr = WritePlanar(service);
        var ct = await WriteCbctAsync(service);
        await GetJsonAsync(service, $"/api/studies/{cr}/photo-manifest");
        // Exporting photos for the CT study is expected to produce a curved_mpr result rather than
        // a planar one.
        using var export = await service.Http.PostAsync($"/api/studies/{ct}/export-photos", null);
        Assert.Contains("curved_mpr", (await export.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("exportMode").GetString());

        var categories = await GetJsonAsync(service, "/api/media/categories");
        // The categories are compared in this exact order.
        Assert.Equal(new string?[] { "ct", "panoramic", "photo" }, categories.GetProperty("categories").EnumerateArray().Select(c => c.GetProperty("category").GetString()));

        var photo = Single(await GetJsonAsync(service, "/api/media/info-list?category=photo"), cr);
        Assert.True(photo.GetProperty("ready").GetBoolean());
        // GetBytesAsync asserts status 200, so fetching is enough to prove the listed URL works.
        await GetBytesAsync(service, photo.GetProperty("photoUrls")[0].GetString()!);

        var ctItem = Single(await GetJsonAsync(service, "/api/media/info-list?category=ct"), ct);
        Assert.True(ctItem.GetProperty("panoramicReady").GetBoolean());
        await GetBytesAsync(service, ctItem.GetProperty("panoramicCprUrl").GetString()!);
        await GetBytesAsync(service, ctItem.GetProperty("panoramicRawNpyUrl").GetString()!);
        // Polls until the CT item in the list reports ready, which can lag behind panoramicReady.
        await GetJsonAsync(service, "/api/media/info-list?category=ct", list => Single(list, ct).GetProperty("ready").GetBoolean());

        var all = await GetJsonAsync(service, "/api/media/info-list?category=all");
        // The all category must contain both studies. It is checked by counting which of the two
        // uids appear, since other items could be listed as well.
        Assert.Equal(2, new[] { cr, ct }.Count(uid => all.GetProperty("items").EnumerateArray().Any(i => i.GetProperty("studyInstanceUid").GetString() == uid)));
        using var bad = await service.Http.GetAsync("/api/media/info-list?category=xray");
        // An unknown category is rejected with 400 rather than returning an empty list.
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    // 牙弓中心线（64x64 像素）：前牙半圆（圆心 (32,30)，半径 16，前方在上）+ 两侧后牙直段 x=16/48，y 到 50
    private static double DistanceToArch(double x, double y) => y <= 30
        ? Math.Abs(Math.Sqrt((x - 32) * (x - 32) + (y - 30) * (y - 30)) - 16)
        : Math.Min(Math.Abs(x - 16), Math.Abs(x - 48)) + Math.Max(0, y - 50);

    /// <summary>
    /// Writes one planar image to the watch folder and returns its study uid. The file is named
    /// after the modality, so two calls with the same modality overwrite each other.
    /// </summary>
    private static string WritePlanar(ServiceProcess service, string modality = "CR")
    {
        var spec = new ImageSpec { Modality = modality, Rows = 30, Columns = 40 };
        // Index i covers the rows in order. i % 40 is the column, so every row repeats the same
        // ramp of 0, 100, …, 3900.
        spec.Pixels = Enumerable.Range(0, 30 * 40).Select(i => (short)(i % 40 * 100)).ToArray();
        TestDicom.Write(Path.Combine(service.WatchDirectory, $"{modality}.dcm"), spec);
        return spec.StudyInstanceUid;
    }

    private static async Task<string> WriteCbctAsync(ServiceProcess service)
    {
        var template = new ImageSpec { Modality = "CT", Rows = Size, Columns = Size };
        // Slice z holds 2000 wherever z is 4–11 and the pixel lies within 3 pixels of the arch
        // centreline (x = i % 64, y = i / 64). Every other voxel is 0.
        TestDicom.WriteSeries(Path.Combine(service.WatchDirectory, "cbct"), template, Depth, z =>
            Enumerable.Range(0, Size * Size)
                .Select(i => (short)(z is >= 4 and <= 11 && DistanceToArch(i % Size, i / Size) <= 3 ? 2000 : 0)).ToArray());
        // Waits until the service reports all 24 instances in the study. Before that, later calls
        // could see a partial volume.
        await GetJsonAsync(service, $"/api/studies/{template.StudyInstanceUid}", s => s.GetProperty("instanceCount").GetInt32() == Depth);
        return template.StudyInstanceUid;
    }

    /// <summary>
    /// Single throws if the uid is listed zero times or more than once, which also makes the test
    /// fail.
    /// </summary>
    private static JsonElement Single(JsonElement list, string uid)
        => list.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("studyInstanceUid").GetString() == uid);

    private static byte[] Row(Image<L8> image, int y) => Enumerable.Range(0, image.Width).Select(x => image[x, y].PackedValue).ToArray();

    private static int Redness(Rgb24 pixel) => pixel.R - pixel.B;

    /// <summary>
    /// Retries the GET until it returns a success status, its body parses as JSON, and the optional
    /// until predicate accepts it. Callers use it both to read and to wait. On timeout the
    /// assertion message carries the URL and the whole service log.
    /// </summary>
    private static async Task<JsonElement> GetJsonAsync(ServiceProcess service, string url, Func<JsonElement, bool>? until = null)
    {
        JsonElement? found = null;
        Assert.True(await ServiceProcess.EventuallyAsync(async () =>
        {
            using var response = await service.Http.GetAsync(url);
            found = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<JsonElement>() : null;
            return found is { } json && (until is null || until(json));
        }, Timeout), url + "\n" + service.Output);
        return found!.Value;
    }

    /// <summary>
    /// Makes one attempt without retry: the resource must already exist and answer 200.
    /// </summary>
    private static async Task<byte[]> GetBytesAsync(ServiceProcess service, string url)
    {
        using var response = await service.Http.GetAsync(url);
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{url}: {response.StatusCode}");
        return await response.Content.ReadAsByteArrayAsync();
    }
}
