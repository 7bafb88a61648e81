/*
 * Round-trips the authoring PNG format through a temporary file and checks that Read and Write
 * refuse input that breaks its chunk rules. Every image comes from the Png helper, so each case
 * differs only in the bytes around the image.
 */
using System.Drawing;
using System.Drawing.Imaging;
using PrivoRa.AssetLibrary.Authoring;
using Xunit;

namespace PrivoRa.Tests.AssetLibrary;

public sealed class AuthoringPngFileTests
{
    /// <summary>
    /// Encodes a blank bitmap of the given size as PNG bytes, which gives a well-formed main or
    /// shadow image.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    [Fact]
    public void Write_ThenRead_GivesBackTheImageAndItsMetadata()
    {
        var main = Png(4, 4);
        var shadow = Png(2, 2);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");

        try
        {
            AuthoringPngFile.Write(path, new AuthoringImage(main) { X = -5, Y = 12, ShadowType = 2, ShadowX = 1, ShadowY = -1, ShadowPng = shadow });
            var read = AuthoringPngFile.Read(path);

            Assert.Equal(main, read.MainPng);
            Assert.Equal((-5, 12, 2, 1, -1), (read.X, read.Y, read.ShadowType, read.ShadowX, read.ShadowY));
            Assert.Equal(shadow, read.ShadowPng);
            Assert.Null(read.OverlayPng);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ReadAndWrite_RejectFilesThatBreakTheChunkRules()
    {
        var main = Png(4, 4);
        var written = AuthoringPngFile.Write(new AuthoringImage(main));

        // A plain PNG has no authoring metadata, so Read refuses it. Write refuses a main image
        // that is already authoring output, and Read refuses a file with a byte after its end.
        Assert.Throws<InvalidDataException>(() => AuthoringPngFile.Read(main));
        Assert.Throws<InvalidDataException>(() => AuthoringPngFile.Write(new AuthoringImage(written)));
        Assert.Throws<InvalidDataException>(() => AuthoringPngFile.Read(written.Concat(new byte[] { 0 }).ToArray()));

        var corrupt = (byte[])written.Clone();
        // The last 12 bytes are the PNG end chunk. This changes the byte just before the 4-byte
        // CRC of the chunk ahead of it, and that CRC covers the byte, so the check fails.
        corrupt[written.Length - 12 - 5]++;
        Assert.Throws<InvalidDataException>(() => AuthoringPngFile.Read(corrupt));

        var badSignature = (byte[])main.Clone();
        // Changes the second byte of the 8-byte PNG signature, so Write no longer takes the main
        // image as PNG.
        badSignature[1] = 0;
        Assert.Throws<InvalidDataException>(() => AuthoringPngFile.Write(new AuthoringImage(badSignature)));
    }
}
