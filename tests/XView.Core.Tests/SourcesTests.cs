using System.IO.Compression;
using System.Text;
using XView.Abstractions;
using XView.Core.Sources;

namespace XView.Core.Tests;

public sealed class SourcesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("xview-src-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>The four factories as the App wires them (AppServices).</summary>
    private static SourceRegistry Registry()
    {
        var sources = new SourceRegistry();
        sources.Register(new ZipPageSourceFactory(), priority: 100);
        sources.Register(new RarPageSourceFactory(), priority: 100);
        sources.Register(new SevenZipPageSourceFactory(), priority: 100);
        sources.Register(new FolderPageSourceFactory(), priority: 10);
        return sources;
    }

    private static readonly BookIdAllocator Books = new();

    private static async Task<OpenResult> Open(string path)
        => await Registry().OpenAsync(Books.Next(), path, default, CancellationToken.None);

    /// <summary>Opens, checks the page names, and reads every page back.</summary>
    private static async Task AssertBook(string path, params string[] pages)
    {
        OpenResult opened = await Open(path);
        Assert.True(opened.IsSuccess, $"{opened.Error}: {opened.Detail}");
        await using IPageSource source = opened.Source!;
        Assert.Equal(pages, source.Pages.Select(p => Path.GetFileName(p.Name)));
        PrepareResult prepared = await source.PrepareAsync(null!, CancellationToken.None);
        Assert.Equal(SourceError.None, prepared.Error);
        for (int i = 0; i < pages.Length; i++)
        {
            using PageBytes bytes = await source.ReadAsync(i, CancellationToken.None);
            Assert.Equal(SourceError.None, bytes.Error);
            Assert.Equal(Content(pages[i]), bytes.AsSpan().ToArray());
        }
    }

    /// <summary>Repeated so that Deflate really compresses; Data/book.cb7 holds the same bytes.</summary>
    private static byte[] Content(string name) => Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat($"page {name} ", 8)));

    [Fact]
    public async Task OpensFolderOfImagesInNaturalOrder()
    {
        foreach (string name in new[] { "p10.png", "p2.jpg", "notes.txt" })
        {
            File.WriteAllBytes(Path.Combine(_dir, name), Content(name));
        }

        await AssertBook(_dir, "p2.jpg", "p10.png");
    }

    [Fact]
    public async Task OpensZipWithStoredAndDeflatedEntries()
    {
        string path = Path.Combine(_dir, "book.cbz");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (name, level) in new[] { ("p10.png", CompressionLevel.NoCompression),
                         ("p2.webp", CompressionLevel.Optimal), ("ComicInfo.xml", CompressionLevel.Optimal) })
            {
                using Stream entry = zip.CreateEntry(name, level).Open();
                entry.Write(Content(name));
            }
        }

        await AssertBook(path, "p2.webp", "p10.png");
    }

    [Fact]
    public async Task OpensStoredRar()
    {
        string path = Rar("book.cbr", ("p10.png", false), ("p2.png", false), ("info.txt", false));
        await AssertBook(path, "p2.png", "p10.png");
    }

    [Fact]
    public async Task OpensSolid7z()
    {
        // Data/book.cb7 was made with 7-Zip (LZMA2, solid): p10.png, p2.png and info.txt.
        await AssertBook(Path.Combine(AppContext.BaseDirectory, "Data", "book.cb7"), "p2.png", "p10.png");
    }

    [Theory]
    [InlineData("fake.cbr", OpenError.UnsupportedFormat)] // the RAR factory claims it by name, fails, no other takes it
    [InlineData("scan.jpg", OpenError.None)]              // the RAR marker is not an archive: the folder factory opens it
    [InlineData("empty.cbr", OpenError.Empty)]
    [InlineData("locked.cbr", OpenError.PasswordRequired)]
    [InlineData("cut.cbr", OpenError.Corrupt)]
    [InlineData("cut.cbz", OpenError.Corrupt)]
    public async Task OpenFailsWithTheReasonTheJobsRestOn(string name, OpenError expected)
    {
        string path = Path.Combine(_dir, name);
        switch (name)
        {
            case "fake.cbr" or "scan.jpg":
                File.WriteAllBytes(path, [.. "Rar!\x1a\x07\x00"u8, .. Content(name)]);
                break;
            case "empty.cbr":
                Rar(name, ("ComicInfo.xml", false));
                break;
            case "locked.cbr":
                Rar(name, ("p1.png", true), ("p2.png", true));
                break;
            case "cut.cbr":
                // Cut inside the data of the last entry, past its header.
                byte[] rar = File.ReadAllBytes(Rar(name, ("p1.png", false), ("p2.png", false)));
                File.WriteAllBytes(path, rar[..^20]);
                break;
            case "cut.cbz":
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    using Stream entry = zip.CreateEntry("p1.png").Open();
                    entry.Write(Content("p1.png"));
                }

                // Without the end of the central directory nothing can be listed.
                byte[] whole = File.ReadAllBytes(path);
                File.WriteAllBytes(path, whole[..(whole.Length / 2)]);
                break;
        }

        OpenResult opened = await Open(path);
        Assert.Equal(expected, opened.Error);
        if (opened.Source is { } source)
        {
            await source.DisposeAsync();
        }
    }

    /// <summary>
    /// Writes a RAR 4 archive of stored entries byte by byte: marker, archive header, one file
    /// header per entry with the data behind it, end block. Header CRCs are the low 16 bits of
    /// CRC-32 over the header from its type byte on.
    /// </summary>
    private string Rar(string name, params (string Name, bool Encrypted)[] entries)
    {
        var rar = new MemoryStream();
        rar.Write("Rar!\x1a\x07\x00"u8);
        Block(rar, 0x73, 0, new byte[6]);
        foreach (var (entryName, encrypted) in entries)
        {
            byte[] data = Content(entryName);
            byte[] nameBytes = Encoding.ASCII.GetBytes(entryName);
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(data.Length);                 // packed size
            w.Write(data.Length);                 // unpacked size
            w.Write((byte)2);                     // host OS: Windows
            w.Write(Crc(data));
            w.Write(0x50210000);                  // DOS time: 2020-01-01
            w.Write((byte)20);                    // version needed: 2.0
            w.Write((byte)0x30);                  // method: store
            w.Write((ushort)nameBytes.Length);
            w.Write(0x20);                        // attributes: archive
            w.Write(nameBytes);
            // 0x8000: a data area follows the header; 0x0004: encrypted with a password.
            Block(rar, 0x74, (ushort)(0x8000 | (encrypted ? 0x0004 : 0)), body.ToArray());
            rar.Write(data);
        }

        Block(rar, 0x7B, 0x4000, []);
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, rar.ToArray());
        return path;
    }

    private static void Block(Stream rar, byte type, ushort flags, byte[] body)
    {
        var header = new byte[5 + body.Length];
        header[0] = type;
        BitConverter.TryWriteBytes(header.AsSpan(1), flags);
        BitConverter.TryWriteBytes(header.AsSpan(3), (ushort)(7 + body.Length));
        body.CopyTo(header, 5);
        rar.Write(BitConverter.GetBytes((ushort)Crc(header)));
        rar.Write(header);
    }

    private static uint Crc(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
            {
                crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
        }

        return ~crc;
    }
}
