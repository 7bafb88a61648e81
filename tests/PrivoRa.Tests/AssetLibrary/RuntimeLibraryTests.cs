/*
 * Writes numbered and named image and audio libraries into a per-test temporary folder and opens
 * them with the runtime readers. It checks both the values read back and the refusals of malformed
 * input. Each image's main data and each sound's 16 PCM bytes repeat a single value, so one byte
 * read back shows which entry was found. The malformed-file test edits the bytes of one written
 * library at a time, aiming at a separate check in the reader.
 */
using System.Text;
using PrivoRa.AssetLibrary.Runtime;
using Xunit;

namespace PrivoRa.Tests.AssetLibrary;

public sealed class RuntimeLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes that folder with all its files.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "privora-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Fills the main data with one byte so that entries can be told apart. With layers it adds a
    /// 4x4 shadow of zeros and an overlay of nines the size of the main image.
    /// </summary>
    private static RuntimeImage Image(int width, int height, byte fill, bool layers = false) =>
        new(width, height, Enumerable.Repeat(fill, Bc1.GetDataLength(width, height)).ToArray())
        {
            X = -3,
            Y = 7,
            ShadowType = layers ? 1 : 0,
            ShadowWidth = layers ? 4 : 0,
            ShadowHeight = layers ? 4 : 0,
            ShadowData = layers ? new byte[Bc1.GetDataLength(4, 4)] : ReadOnlyMemory<byte>.Empty,
            OverlayData = layers ? Enumerable.Repeat((byte)9, Bc1.GetDataLength(width, height)).ToArray() : ReadOnlyMemory<byte>.Empty
        };

    private static RuntimeAudio Tone(byte fill) => new(2, 22050, Enumerable.Repeat(fill, 16).ToArray());

    [Fact]
    public void NumberedImageLibrary_RoundTripsImagesAndLeavesNullSlotsEmpty()
    {
        var path = Path.Combine(_folder, "Interface.maim");
        // The null entry leaves slot 1 empty but still counts toward Count.
        RuntimeImageLibraryWriter.Write(path, [Image(8, 4, 1, layers: true), null!, Image(4, 4, 2)]);

        using var library = RuntimeImageLibrary.Open(path);
        Assert.Equal(3, library.Count);
        Assert.False(library.IsNamed);
        Assert.True(library.TryRead(0, out var first));
        Assert.Equal((8, 4, -3, 7, 4), (first.Width, first.Height, first.X, first.Y, first.ShadowWidth));
        Assert.Equal(Bc1.GetDataLength(8, 4), first.OverlayData.Length);
        Assert.False(library.TryRead(1, out _));
        Assert.True(library.TryRead(2, out var third));
        Assert.Equal(2, third.MainData.Span[0]);
        Assert.True(third.OverlayData.IsEmpty);
        // Index 3 is past the end and gives false rather than throwing. A name lookup on a
        // numbered library throws instead.
        Assert.False(library.TryRead(3, out _));
        Assert.Throws<InvalidOperationException>(() => library.TryRead("Background", out _));
    }

    [Fact]
    public void NamedLibraries_ReadByNameIgnoringCase()
    {
        var images = Path.Combine(_folder, "Named.maim");
        RuntimeImageLibraryWriter.WriteNamed(images, [new("Background", Image(4, 4, 5)), new("Logo", Image(4, 8, 6))]);
        using (var library = RuntimeImageLibrary.Open(images))
        {
            // Names come back in the order written, and lookup ignores case, so "logo" finds
            // "Logo".
            Assert.Equal(["Background", "Logo"], library.Names);
            Assert.True(library.TryRead("logo", out var logo));
            Assert.Equal(8, logo.Height);
            Assert.False(library.TryRead("Missing", out _));
        }

        var sounds = Path.Combine(_folder, "Interface.maau");
        RuntimeAudioLibraryWriter.WriteNamed(sounds, [new("Click", Tone(1)), new("Music", Tone(2))]);
        using (var library = RuntimeAudioLibrary.Open(sounds))
        {
            var music = library.Read("MUSIC");
            Assert.Equal((2, 22050, 16, (byte)2), (music.Channels, music.SampleRate, music.PcmData.Length, music.PcmData.Span[0]));
            // A named audio library still answers by index, in written order.
            Assert.Equal(1, library.Read(0).PcmData.Span[0]);
        }
    }

    [Fact]
    public void NumberedAudioLibrary_RoundTripsAndRejectsBadPayloads()
    {
        var path = Path.Combine(_folder, "Sounds.maau");
        RuntimeAudioLibraryWriter.Write(path, [Tone(3), Tone(4)]);
        using (var library = RuntimeAudioLibrary.Open(path))
            Assert.Equal(4, library.Read(1).PcmData.Span[0]);

        // The writers check payloads themselves. Each call is refused: a two-channel sound of 6
        // bytes, a nine-channel sound, and a 4x4 image with 3 bytes where BC1 needs one 8-byte
        // block.
        Assert.Throws<InvalidDataException>(() => RuntimeAudioLibraryWriter.Write(path, [new RuntimeAudio(2, 22050, new byte[6])]));
        Assert.Throws<InvalidDataException>(() => RuntimeAudioLibraryWriter.Write(path, [new RuntimeAudio(9, 22050, new byte[18])]));
        Assert.Throws<InvalidDataException>(() => RuntimeImageLibraryWriter.Write(path, [new RuntimeImage(4, 4, new byte[3])]));
    }

    [Fact]
    public void Readers_RejectMalformedFiles()
    {
        var path = Path.Combine(_folder, "Library.maim");
        RuntimeImageLibraryWriter.Write(path, [Image(4, 4, 1), null!, Image(4, 4, 2)]);
        var valid = File.ReadAllBytes(path);

        // Only image libraries may hold empty (0, 0) slots: the same file read as audio is refused.
        Rewrite(valid, bytes => Encoding.ASCII.GetBytes("MAAU").CopyTo(bytes, 0));
        Assert.Throws<InvalidDataException>(() => RuntimeAudioLibrary.Open(path));

        // Breaks the first byte of the magic.
        Rewrite(valid, bytes => bytes[0] = (byte)'X');
        Assert.Throws<InvalidDataException>(() => RuntimeImageLibrary.Open(path));

        // The first index entry (after the 12-byte header) moved by one leaves a gap before its record.
        Rewrite(valid, bytes => bytes[12]++);
        Assert.Throws<InvalidDataException>(() => RuntimeImageLibrary.Open(path));

        // A single zero byte after the last record is refused.
        Rewrite(valid, bytes => { }, trailing: 1);
        Assert.Throws<InvalidDataException>(() => RuntimeImageLibrary.Open(path));

        Rewrite(valid, bytes => bytes[8] = 200);
        Assert.Throws<InvalidDataException>(() => RuntimeImageLibrary.Open(path));

        RuntimeAudioLibraryWriter.WriteNamed(path, [new("Ab", Tone(1)), new("Cd", Tone(2))]);
        var named = File.ReadAllBytes(path);
        // Array.IndexOf finds the first 'C' in the file, taken here as the start of the second
        // name. Writing "aB" there makes it equal to "Ab" when case is ignored, so the reader
        // refuses the duplicate.
        var second = Array.IndexOf(named, (byte)'C');
        Rewrite(named, bytes => { bytes[second] = (byte)'a'; bytes[second + 1] = (byte)'B'; });
        Assert.Throws<InvalidDataException>(() => RuntimeAudioLibrary.Open(path));

        // Each rewrite starts from an untouched copy of source, so edits never pile up. Trailing
        // zero bytes are appended before the file at path is overwritten.
        void Rewrite(byte[] source, Action<byte[]> change, int trailing = 0)
        {
            var bytes = new byte[source.Length + trailing];
            source.CopyTo(bytes, 0);
            change(bytes);
            File.WriteAllBytes(path, bytes);
        }
    }
}
