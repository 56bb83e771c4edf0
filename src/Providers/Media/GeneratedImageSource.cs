/*
 * The default image source: draws a PNG of the requested size on this machine, with no network
 * and no imaging package. Each image picks two random colours and draws, by ImageProvider, a
 * diagonal gradient between them (Default and Gradient), the first colour alone (Solid), or 8 px
 * cells of random mixes of the two (Noise). The PNG is written by hand: signature, IHDR (8-bit
 * RGB), one IDAT of zlib-compressed unfiltered rows, IEND, each chunk with its CRC-32.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>Draws gradient, solid or noise PNGs locally.</summary>
public sealed class GeneratedImageSource : IImageSource, IDescribesProvider
{
    private const int NoiseCell = 8;

    private static readonly uint[] _crcTable = BuildCrcTable();

    public ProviderInfo Describe() => new("Generated images", "PNG gradients, solid colours and noise drawn locally");

    public Task<SourceImage?> GetImageAsync(ImageRequest request, CancellationToken ct = default)
    {
        var width = Math.Max(1, request.Width);
        var height = Math.Max(1, request.Height);
        var from = RandomColour();
        var to = RandomColour();
        var seed = Random.Shared.Next();

        // Each row is a filter-type byte (0: none) followed by RGB triples.
        var stride = 1 + (width * 3);
        var rows = new byte[stride * height];
        for (var y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                var t = request.Provider switch
                {
                    ImageProvider.Solid => 0f,
                    ImageProvider.Noise => (HashCode.Combine(seed, x / NoiseCell, y / NoiseCell) & 0xFF) / 255f,
                    _ => (float)(x + y) / Math.Max(1, width + height - 2),
                };
                var offset = (y * stride) + 1 + (x * 3);
                rows[offset] = Mix(from.R, to.R, t);
                rows[offset + 1] = Mix(from.G, to.G, t);
                rows[offset + 2] = Mix(from.B, to.B, t);
            }
        }

        return Task.FromResult<SourceImage?>(new SourceImage(EncodePng(width, height, rows), ".png"));
    }

    private static (byte R, byte G, byte B) RandomColour()
        => ((byte)Random.Shared.Next(256), (byte)Random.Shared.Next(256), (byte)Random.Shared.Next(256));

    private static byte Mix(byte a, byte b, float t) => (byte)(a + ((b - a) * t));

    private static byte[] EncodePng(int width, int height, byte[] rows)
    {
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        // Width, height, bit depth 8, colour type 2 (RGB), compression, filter and interlace 0.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 2;
        WriteChunk(png, "IHDR", header);

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest))
        {
            zlib.Write(rows);
        }

        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>Length, type, data, and the CRC-32 of type and data, all big-endian.</summary>
    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var typeBytes = Encoding.ASCII.GetBytes(type);
        Span<byte> number = stackalloc byte[4];

        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typeBytes);
        png.Write(data);

        BinaryPrimitives.WriteUInt32BigEndian(number, ~Crc(Crc(0xFFFFFFFFu, typeBytes), data));
        png.Write(number);
    }

    private static uint Crc(uint crc, byte[] bytes)
    {
        foreach (var b in bytes)
        {
            crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }
}
