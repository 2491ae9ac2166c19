/*
 * Tests the image endpoints against one CT series ingested by a shared fixture. These cover
 * per-instance metadata, raw HU pixels, and 8-bit gray renders in the axial and coronal planes.
 * They also cover the downsampled volume as JSON metadata plus a little-endian int16 binary with
 * HTTP Range support, and the admin volume benchmark. The fixture starts the service with an admin
 * token sent on every request, writes four slices outside the watch folder, moves them in, and
 * waits until all four instances are listed. Every test in ImageVolumeTests reads that same study.
 * DicomPixelReaderTests calls the pixel reader directly, without the service.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using EZ_DicomWatch.Dicom;
using EZ_DicomWatch.Tests.Support;
using FellowOakDicom;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace EZ_DicomWatch.Tests;

/// <summary>One ingested 16x16x4 CT series: unsigned stored values, intercept -1024, a HU gradient and a 2000 HU cube
/// (x, y 8..15 of slices 2..3); InstanceNumber runs against z so slices must be sorted by position.</summary>
public sealed class ImageVolumeFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync. The tests only read it after xUnit has awaited the fixture's
    /// initialization.
    /// </summary>
    public ServiceProcess Service { get; private set; } = null!;
    public string StudyUid { get; } = TestDicom.NewUid();
    /// <summary>
    /// Sops[z] is the SOP UID of the slice at z, in position order rather than InstanceNumber
    /// order.
    /// </summary>
    public string[] Sops { get; } = Enumerable.Range(0, 4).Select(_ => TestDicom.NewUid()).ToArray();

    /// <summary>
    /// Gives the expected HU at a voxel, used both to build the pixels and to check the outputs.
    /// For example, Hu(3, 2, 1) = -1000 + 3 + 32 + 256 = -709, while Hu(9, 9, 2) lies in the cube
    /// and is 2000.
    /// </summary>
    public static short Hu(int x, int y, int z) => (short)(x >= 8 && y >= 8 && z >= 2 ? 2000 : -1000 + x + 16 * y + 256 * z);

    public async Task InitializeAsync()
    {
        // No home folder is passed, and the token argument enables the admin endpoints used by the
        // benchmark test.
        Service = await ServiceProcess.StartAsync(null, "--EZDicomWatch:AdminApiToken=bench");
        Service.Http.DefaultRequestHeaders.Add("X-Admin-Token", "bench");
        var series = TestDicom.NewUid();
        for (var z = 0; z < 4; z++)
        {
            // Stored values are Hu + 1024 as unsigned 16-bit, so with intercept -1024 the service
            // should recover exact HU (for example, -709 is stored as 315). Pixel i maps to x = i
            // % 16 and y = i / 16.
            var temp = TestDicom.Write(Path.Combine(Service.Home, $"s{z}.dcm"), new ImageSpec
            {
                StudyInstanceUid = StudyUid, SeriesInstanceUid = series, SopInstanceUid = Sops[z], InstanceNumber = 4 - z,
                ImagePositionPatient = [0, 0, 2.5 * z], PixelSpacing = [0.4, 0.3], SliceThickness = 2.5,
                Signed = false, RescaleIntercept = -1024,
                Pixels = Enumerable.Range(0, 256).Select(i => (short)(Hu(i % 16, i / 16, z) + 1024)).ToArray()
            });
            // Moving a finished file in keeps the watcher from seeing a partly written slice.
            File.Move(temp, Path.Combine(Service.WatchDirectory, $"s{z}.dcm"));
        }

        // Waits until the instance list has all four entries. Service.Output is the failure
        // message, so the service log shows if the wait times out.
        Assert.True(await ServiceProcess.EventuallyAsync(async () =>
        {
            using var response = await Service.Http.GetAsync($"/api/studies/{StudyUid}/instances");
            return response.IsSuccessStatusCode
                && JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetArrayLength() == 4;
        }, TimeSpan.FromSeconds(30)), Service.Output);
    }

    public async Task DisposeAsync() => await Service.DisposeAsync();
}

public sealed class ImageVolumeTests : IClassFixture<ImageVolumeFixture>
{
    private readonly ImageVolumeFixture _fixture;
    private readonly HttpClient _http;

    public ImageVolumeTests(ImageVolumeFixture fixture)
    {
        _fixture = fixture;
        // The fixture's client already carries the admin token header.
        _http = fixture.Service.Http;
    }

    [Fact]
    public async Task InstanceServesHeaderRawHuAndRenderedSlices()
    {
        // Sops[2] is the slice at z = 2, the first one that contains the cube.
        var sop = _fixture.Sops[2];
        Assert.Contains(sop, await _http.GetStringAsync($"/api/instances/{sop}/metadata"));

        var raw = await _http.GetByteArrayAsync($"/api/instances/{sop}/pixeldata");
        // Raw pixel data is 256 little-endian int16 values, 512 bytes, already rescaled to HU
        // rather than stored values.
        Assert.Equal(16 * 16 * 2, raw.Length);
        for (var i = 0; i < 256; i++)
        {
            Assert.Equal(ImageVolumeFixture.Hu(i % 16, i / 16, 2), BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(2 * i)));
        }

        // Window 500/2000 (the endpoint's default): the cube is white, the gradient (-1000..-100 HU) near black.
        using var axial = Image.Load<L8>(await _http.GetByteArrayAsync($"/api/instances/{sop}/render"));
        Assert.Equal((16, 16), (axial.Width, axial.Height));
        // The cube quadrant (x, y 8..15) must average bright and the top-left gradient quadrant
        // dark. These are loose thresholds on a 0..255 gray scale.
        Assert.True(Mean(axial, 8, 16, 8, 16) > 200 && Mean(axial, 0, 8, 0, 8) < 60);

        // Coronal row y=12: 16 wide, one row per slice; the cube fills the right half of slices 2..3.
        using var coronal = Image.Load<L8>(await _http.GetByteArrayAsync($"/api/instances/{sop}/render?plane=coronal&sliceIndex=12"));
        Assert.Equal((16, 4), (coronal.Width, coronal.Height));
        // Rows 2..3 of the right half are the cube. Rows 0..1 are slices 0 and 1, whose HU at y =
        // 12 is at most -1000 + 15 + 192 + 256 = -537, so they stay dark. Stacking by
        // InstanceNumber (4 - z) would move the cube to rows 0..1, so this also checks position
        // ordering.
        Assert.True(Mean(coronal, 8, 16, 2, 4) > 200 && Mean(coronal, 0, 16, 0, 2) < 60);

        // An unknown SOP UID gives 404 on all three instance endpoints.
        foreach (var path in new[] { "metadata", "pixeldata", "render" })
        {
            using var missing = await _http.GetAsync($"/api/instances/{TestDicom.NewUid()}/{path}");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        }
    }

    [Fact]
    public async Task VolumeIsDownsampledHuWithRangesAndMatchingJson()
    {
        var study = $"/api/studies/{_fixture.StudyUid}";
        using var json = JsonDocument.Parse(await _http.GetStringAsync($"{study}/volume.json?downsample=2"));
        var meta = json.RootElement;
        // downsample=2 halves each axis, so 16x16x4 becomes 8x8x2. That is 128 voxels at 2 bytes
        // each, or 256 bytes, matching binSizeBytes.
        Assert.Equal((8, 8, 2, 4, 256, 2), (meta.GetProperty("dimX").GetInt32(), meta.GetProperty("dimY").GetInt32(),
            meta.GetProperty("dimZ").GetInt32(), meta.GetProperty("sourceInstanceCount").GetInt32(),
            meta.GetProperty("binSizeBytes").GetInt32(), meta.GetProperty("downsampleFactor").GetInt32()));
        // Spacing grows with the factor. DICOM PixelSpacing lists row spacing then column spacing,
        // so the fixture's [0.4, 0.3] gives X = 0.3 * 2 = 0.6 and Y = 0.4 * 2 = 0.8, and 2.5 mm
        // slices become 5.0. Rounding absorbs floating-point error.
        Assert.Equal((0.6, 0.8, 5.0), (Math.Round(meta.GetProperty("pixelSpacingX").GetDouble(), 6),
            Math.Round(meta.GetProperty("pixelSpacingY").GetDouble(), 6), meta.GetProperty("sliceThickness").GetDouble()));

        var bin = await _http.GetByteArrayAsync($"{study}/volume.bin?downsample=2");
        Assert.Equal(256, bin.Length);
        // Each output voxel equals the source voxel at doubled coordinates: x = i % 8 * 2, y = i /
        // 8 % 8 * 2, z = i / 64 * 2. For example, i = 73 gives (2, 2, 2), which is -1000 + 2 + 32
        // + 512 = -454.
        for (var i = 0; i < 128; i++)
        {
            Assert.Equal(ImageVolumeFixture.Hu(i % 8 * 2, i / 8 % 8 * 2, i / 64 * 2), BinaryPrimitives.ReadInt16LittleEndian(bin.AsSpan(2 * i)));
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, $"{study}/volume?downsample=2");
        // The plain /volume route must serve the same bytes as volume.bin. The range 100-139 is
        // end-inclusive, so 40 bytes are compared with bin[100..140].
        request.Headers.Range = new RangeHeaderValue(100, 139);
        using var partial = await _http.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        Assert.Equal("bytes 100-139/256", partial.Content.Headers.ContentRange!.ToString());
        Assert.Equal(bin[100..140], await partial.Content.ReadAsByteArrayAsync());

        using var suffixRequest = new HttpRequestMessage(HttpMethod.Get, $"{study}/volume.bin?downsample=2");
        // A suffix range asks for the last 40 bytes: 256 - 40 = 216, so the response covers bytes
        // 216-255.
        suffixRequest.Headers.Range = new RangeHeaderValue(null, 40);
        using var suffix = await _http.SendAsync(suffixRequest);
        Assert.Equal("bytes 216-255/256", suffix.Content.Headers.ContentRange!.ToString());
        Assert.Equal(bin[216..], await suffix.Content.ReadAsByteArrayAsync());

        // 起点已到文件末尾（续传一个已下完的文件）：返回整个文件，而不是最后一个字节
        using var pastEndRequest = new HttpRequestMessage(HttpMethod.Get, $"{study}/volume.bin?downsample=2");
        // A start of 256 equals the length, one past the last index 255. The response is 200 with
        // the whole body, not 206.
        pastEndRequest.Headers.Range = new RangeHeaderValue(256, null);
        using var pastEnd = await _http.SendAsync(pastEndRequest);
        Assert.Equal(HttpStatusCode.OK, pastEnd.StatusCode);
        Assert.Equal(bin, await pastEnd.Content.ReadAsByteArrayAsync());

        // An unknown study UID gives 404 on both volume endpoints.
        foreach (var path in new[] { "volume.bin", "volume.json" })
        {
            using var missing = await _http.GetAsync($"/api/studies/{TestDicom.NewUid()}/{path}");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        }
    }

    [Fact]
    public async Task VolumeBenchmarkReportsMeasuredRunsForStudyAndDirectory()
    {
        // The benchmark runs once selected by study UID and once by the watch folder path. The
        // path is URL-escaped because it contains separators.
        foreach (var query in new[] { $"studyUid={_fixture.StudyUid}", $"directory={Uri.EscapeDataString(_fixture.Service.WatchDirectory)}" })
        {
            // downsample=1 keeps the full 16x16x4 size, and runs=2 must produce exactly two run
            // results.
            using var response = await _http.PostAsync($"/api/admin/volume-benchmark?{query}&downsample=1&runs=2", null);
            using var report = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = report.RootElement;
            Assert.Equal(4, root.GetProperty("sliceCount").GetInt32());
            var dims = root.GetProperty("outputDimensions");
            Assert.Equal((16, 16, 4), (dims.GetProperty("x").GetInt32(), dims.GetProperty("y").GetInt32(), dims.GetProperty("z").GetInt32()));
            var runs = root.GetProperty("runResults").EnumerateArray().Select(r => r.GetProperty("pipeline")).ToList();
            Assert.Equal(2, runs.Count);
            // Each run must report positive throughput, and its total time must be at least the
            // slice-building time.
            Assert.All(runs, p => Assert.True(p.GetProperty("throughputSlicesPerSec").GetDouble() > 0
                && p.GetProperty("totalMs").GetInt64() >= p.GetProperty("sliceBuildMs").GetInt64()));
        }

        // A study UID that matches nothing gives 404.
        using var missing = await _http.PostAsync($"/api/admin/volume-benchmark?studyUid={TestDicom.NewUid()}", null);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    /// <summary>
    /// Returns the average gray level over the half-open rectangle [x0, x1) by [y0, y1).
    /// PackedValue of an L8 pixel is its 0..255 luminance.
    /// </summary>
    private static double Mean(Image<L8> image, int x0, int x1, int y0, int y1)
    {
        double sum = 0;
        for (var y = y0; y < y1; y++)
        {
            for (var x = x0; x < x1; x++)
            {
                sum += image[x, y].PackedValue;
            }
        }

        return sum / ((x1 - x0) * (y1 - y0));
    }
}

public sealed class DicomPixelReaderTests
{
    /// <summary>
    /// Each row is worked through here. 8-bit unsigned: 200 * 2 - 100 = 300. 16-bit signed: -5 -
    /// 1024 = -1029. 16-bit unsigned: the short -1 is stored as 65535, which exceeds the int16
    /// range and is clamped to 32767.
    /// </summary>
    [Theory]
    [InlineData(8, false, 200, 2.0, -100.0, 300)]
    [InlineData(16, true, -5, 1.0, -1024.0, -1029)]
    [InlineData(16, false, -1, 1.0, 0.0, 32767)]
    public void StoredValuesBecomeHuBySizeSignSlopeAndClamp(int bits, bool signed, short stored, double slope, double intercept, short hu)
    {
        // A 2x2 image with four equal pixels, so all four HU outputs must match.
        var path = TestDicom.Write(Path.GetTempFileName(), new ImageSpec
        {
            Rows = 2, Columns = 2, BitsAllocated = bits, Signed = signed, RescaleSlope = slope, RescaleIntercept = intercept,
            Pixels = [stored, stored, stored, stored]
        });
        var values = DicomPixelReader.ReadHuValues(DicomFile.Open(path).Dataset);
        File.Delete(path);
        Assert.Equal([hu, hu, hu, hu], values);
    }
}
