// Stand-in for fo-dicom 5 (FellowOakDicom), which no package registry here serves.
// Decodes one frame of encapsulated pixel data to the native little-endian layout uncompressed data would hold:
// JPEG Baseline/Extended and JPEG Lossless through Sdcb.SimdCodecs.Jpeg, JPEG 2000 through Sdcb.SimdCodecs.Jpeg2000,
// RLE Lossless here from PS3.5 Annex G. Any other syntax (JPEG-LS among them) has no decoder.
using System.Buffers.Binary;
using Sdcb.SimdCodecs.Jpeg;
using Sdcb.SimdCodecs.Jpeg2000;

namespace FellowOakDicom.Imaging
{
    internal static class DicomFrameDecoder
    {
        private delegate ushort[] Decoder(byte[] data, int width, int height, int samples, int bitsAllocated);

        private static readonly Dictionary<string, Decoder> Decoders = new()
        {
            ["1.2.840.10008.1.2.4.50"] = DecodeJpeg,
            ["1.2.840.10008.1.2.4.51"] = DecodeJpeg,
            ["1.2.840.10008.1.2.4.57"] = DecodeJpegLossless,
            ["1.2.840.10008.1.2.4.70"] = DecodeJpegLossless,
            ["1.2.840.10008.1.2.4.90"] = DecodeJpeg2000,
            ["1.2.840.10008.1.2.4.91"] = DecodeJpeg2000,
            ["1.2.840.10008.1.2.5"] = DecodeRle
        };

        public static bool CanDecode(string transferSyntax) => Decoders.ContainsKey(transferSyntax);

        // BitsAllocated 8 or 16 per sample, samples of a pixel together (Planar Configuration 0).
        public static byte[] Decode(string transferSyntax, byte[] data, int width, int height, int samples, int bitsAllocated)
        {
            if (bitsAllocated is not (8 or 16) || width <= 0 || height <= 0 || samples <= 0)
            {
                throw new NotSupportedException(
                    $"压缩像素数据（传输语法 {transferSyntax}）: 不支持 {width}x{height}x{samples} @ {bitsAllocated} 位 / unsupported frame geometry.");
            }
            ushort[] values;
            try
            {
                values = Decoders[transferSyntax](data, width, height, samples, bitsAllocated);
            }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException or ArgumentException or IndexOutOfRangeException)
            {
                string message = $"压缩像素数据（传输语法 {transferSyntax}）解码失败 / cannot decode compressed pixel data (transfer syntax {transferSyntax}): {e.Message}";
                throw e is NotSupportedException ? new NotSupportedException(message, e) : new InvalidDataException(message, e);
            }
            var frame = new byte[values.Length * bitsAllocated / 8];
            for (int i = 0; i < values.Length; i++)
            {
                if (bitsAllocated == 8)
                {
                    frame[i] = (byte)values[i];
                }
                else
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2 * i), values[i]);
                }
            }
            return frame;
        }

        // Baseline and extended DCT, 8-bit samples: grey, or RGB after the colour transform the stream asks for.
        private static ushort[] DecodeJpeg(byte[] data, int width, int height, int samples, int bitsAllocated)
        {
            var info = JpegDecoder.ReadInfo(data);
            Expect(info.Width, info.Height, width, height, info.Components, samples);
            var pixels = new byte[width * height * samples];
            JpegDecoder.DecodeTo(data, pixels, width * samples, samples == 3 ? JpegPixelFormat.Rgb24 : JpegPixelFormat.Gray8, JpegScale.Full);
            return Array.ConvertAll(pixels, p => (ushort)p);
        }

        // SOF3: the samples come back as stored, in [0, 2^precision). The package takes the upper-left neighbour Rc
        // for the left one, so selection values 3..6 (the predictors that read Rc) would give wrong pixels: refused.
        private static ushort[] DecodeJpegLossless(byte[] data, int width, int height, int samples, int bitsAllocated)
        {
            var scan = JpegSegmentScanner.Scan(data).LastOrDefault(segment => segment.Marker == JpegSegmentScanner.Sos).Payload(data);
            int selection = scan.Length > 0 && scan.Length > 2 * scan[0] + 1 ? scan[2 * scan[0] + 1] : 0;
            if (selection is >= 3 and <= 6)
            {
                throw new NotSupportedException($"lossless JPEG predictor (selection value) {selection} is not decoded correctly by Sdcb.SimdCodecs.Jpeg 2.0.0; 1, 2 and 7 are.");
            }
            var image = LosslessJpeg.FromMemory(data);
            Expect(image.Width, image.Height, width, height, image.Components, samples);
            return image.Samples;
        }

        private static ushort[] DecodeJpeg2000(byte[] data, int width, int height, int samples, int bitsAllocated)
        {
            var image = Jpeg2000Decoder.Decode(data, CancellationToken.None);
            Expect(image.Width, image.Height, width, height, image.Components, samples);
            return image.Samples;
        }

        // PS3.5 G: a 64-byte header (segment count, 15 offsets), then one PackBits segment per byte of each sample,
        // most significant byte first.
        private static ushort[] DecodeRle(byte[] data, int width, int height, int samples, int bitsAllocated)
        {
            int bytes = bitsAllocated / 8, pixels = width * height;
            if (data.Length < 64 || BinaryPrimitives.ReadInt32LittleEndian(data) != samples * bytes)
            {
                throw new InvalidDataException($"RLE header: expected {samples * bytes} segments in a 64-byte header.");
            }
            var values = new ushort[pixels * samples];
            for (int segment = 0; segment < samples * bytes; segment++)
            {
                int start = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4 + 4 * segment));
                int end = segment + 1 < samples * bytes ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8 + 4 * segment)) : data.Length;
                int sample = segment / bytes, shift = 8 * (bytes - 1 - segment % bytes), pixel = 0;
                void Put(byte value) => values[pixel++ * samples + sample] |= (ushort)(value << shift);
                for (int i = start; i < end && pixel < pixels;)
                {
                    int n = (sbyte)data[i++];
                    if (n >= 0)
                    {
                        for (int k = 0; k <= n && pixel < pixels; k++)
                        {
                            Put(data[i++]); // n + 1 literal bytes
                        }
                    }
                    else if (n != -128)
                    {
                        byte value = data[i++];
                        for (int k = 0; k <= -n && pixel < pixels; k++)
                        {
                            Put(value); // one byte repeated 1 - n times
                        }
                    }
                }
                if (pixel < pixels)
                {
                    throw new InvalidDataException($"RLE segment {segment} holds {pixel} of {pixels} bytes.");
                }
            }
            return values;
        }

        private static void Expect(int width, int height, int expectedWidth, int expectedHeight, int components, int samples)
        {
            if (width != expectedWidth || height != expectedHeight || components != samples)
            {
                throw new InvalidDataException(
                    $"the stream holds {width}x{height}x{components}, the dataset says {expectedWidth}x{expectedHeight}x{samples}.");
            }
        }
    }
}
