/*
 * Feeds four series with the same 16x16 HU pattern into one running service, then compares the RLE
 * and JPEG series with the uncompressed one through the pixeldata, render and volume routes.
 * Stored values are the HU minus each spec's intercept, so a series returns the reference HU only
 * if both decoding and rescaling are right.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using EZ_DicomWatch.Tests.Support;

namespace EZ_DicomWatch.Tests;

/// <summary>Compressed CT series through the started program: RLE Lossless (16-bit) and JPEG Baseline (8-bit) give the HU,
/// renders and volume of the same series uncompressed; JPEG-LS, which has no decoder, answers its error and the program
/// keeps serving.</summary>
public sealed class CompressedPixelTests
{
    // Constant 8x8 blocks, which quality-100 baseline JPEG gives back exactly; -1014..-834 HU.
    private static short Hu(int i, int z) => (short)(40 * (i % 16 / 8 + 2 * (i / 128)) + 20 * z - 1014);

    [Fact]
    public async Task RleAndJpegSeriesDecodeLikeUncompressedAndJpegLsIsRefused()
    {
        await using var service = await ServiceProcess.StartAsync();
        var http = service.Http;
        // Each slice is written under the service home and then moved into the watch folder, so it
        // only appears there once it is complete. Slices get new SOP UIDs and instance numbers
        // 1..n, which are returned in slice order.
        string[] Feed(string name, ImageSpec spec, int slices)
        {
            var sops = new string[slices];
            Directory.CreateDirectory(Path.Combine(service.WatchDirectory, name));
            for (var z = 0; z < slices; z++)
            {
                var slice = spec.Copy();
                slice.SopInstanceUid = sops[z] = TestDicom.NewUid();
                slice.InstanceNumber = z + 1;
                // An intercept of -2024 stores -1014..-834 HU as 1010..1190; the 8-bit JPEG spec's
                // -1024 stores it as 10..190, which fits an unsigned byte.
                slice.Pixels = Enumerable.Range(0, 256).Select(i => (short)(Hu(i, z) - spec.RescaleIntercept)).ToArray();
                File.Move(TestDicom.Write(Path.Combine(service.Home, $"{name}{z}.dcm"), slice), Path.Combine(service.WatchDirectory, name, $"{z}.dcm"));
            }
            return sops;
        }

        var plain = new ImageSpec { RescaleIntercept = -2024 };
        var rle = new ImageSpec { RescaleIntercept = -2024, EncapsulatedTransferSyntax = "1.2.840.10008.1.2.5" };
        var jpeg = new ImageSpec { BitsAllocated = 8, Signed = false, RescaleIntercept = -1024, EncapsulatedTransferSyntax = "1.2.840.10008.1.2.4.50" };
        var jpegLs = new ImageSpec { EncapsulatedTransferSyntax = "1.2.840.10008.1.2.4.80" };
        var sops = new Dictionary<ImageSpec, string[]>
        {
            [plain] = Feed("plain", plain, 4), [rle] = Feed("rle", rle, 4), [jpeg] = Feed("jpeg", jpeg, 4), [jpegLs] = Feed("jpegls", jpegLs, 1)
        };
        // A study counts as ready once it lists as many instances as were fed; a failed request,
        // such as one for a study not yet ingested, counts as not ready.
        Assert.True(await ServiceProcess.EventuallyAsync(async () =>
        {
            foreach (var (spec, sopUids) in sops)
            {
                using var response = await http.GetAsync($"/api/studies/{spec.StudyInstanceUid}/instances");
                if (!response.IsSuccessStatusCode || JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetArrayLength() != sopUids.Length)
                {
                    return false;
                }
            }
            return true;
        }, TimeSpan.FromSeconds(30)), service.Output);

        string Volume(ImageSpec spec, string file) => $"/api/studies/{spec.StudyInstanceUid}/{file}?downsample=1";
        var volume = await http.GetByteArrayAsync(Volume(plain, "volume.bin"));
        // Reference size at full resolution: 16x16 pixels, 4 slices and 2 bytes per voxel give
        // 2048 bytes.
        Assert.Equal(16 * 16 * 4 * 2, volume.Length);
        foreach (var spec in new[] { rle, jpeg })
        {
            for (var z = 0; z < 4; z++)
            {
                var raw = await http.GetByteArrayAsync($"/api/instances/{sops[spec][z]}/pixeldata");
                // The decoded and rescaled slice z must equal the HU pattern exactly.
                Assert.Equal(Enumerable.Range(0, 256).Select(i => Hu(i, z)), MemoryMarshal.Cast<byte, short>(raw).ToArray());
            }
            using var render = await http.GetAsync($"/api/instances/{sops[spec][2]}/render");
            Assert.Equal("image/jpeg", render.Content.Headers.ContentType?.MediaType);
            // A JPEG render starts with the SOI bytes FF D8.
            Assert.Equal([0xFF, 0xD8], (await render.Content.ReadAsByteArrayAsync())[..2]);
            Assert.Equal(volume, await http.GetByteArrayAsync(Volume(spec, "volume.bin")));
            Assert.Equal(await http.GetStringAsync(Volume(plain, "volume.json")), await http.GetStringAsync(Volume(spec, "volume.json")));
        }

        using var refused = await http.GetAsync($"/api/instances/{sops[jpegLs][0]}/pixeldata");
        // With no decoder, the request fails with 500 and the log names the syntax; a plain
        // instance is still served afterwards.
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.True(await service.WaitForLogAsync("no decoder for compressed pixel data (transfer syntax 1.2.840.10008.1.2.4.80)", TimeSpan.FromSeconds(10)), service.Output);
        using var after = await http.GetAsync($"/api/instances/{sops[plain][0]}/pixeldata");
        Assert.Equal(HttpStatusCode.OK, after.StatusCode);
    }
}
