/*
 * Builds firmware packages of each kind the analyzer accepts inside a per-test temporary
 * directory, runs FirmwareAnalyzer.Analyze on the path and checks the format, brand, chipset,
 * device details, entries and notes it reports. Make picks a fixture by kind name, writing files
 * through Write and payload bytes through Payload, and the shared BuildProp and Scatter texts feed
 * several kinds. Further cases corrupt a payload, point at a path that does not exist, append
 * oversized lengths after a valid manifest and feed a scatter file with 2000 partitions. Dispose
 * deletes the directory with everything under it after each test.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using PelbeRix.Infrastructure.Firmware;

namespace Security.Tests.Infrastructure;

public sealed class FirmwareAnalyzerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own fresh folder; the
    /// argument is only a prefix for the generated folder name.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelberix-fw").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// ro.board.platform is empty, and the cases that carry only this text as metadata (zip and
    /// build.prop) expect a null chipset.
    /// </summary>
    private const string BuildProp = "# build\nro.product.brand=Xiaomi\nro.product.model=Redmi 9\nro.product.device=lancelot\n" +
                                     "ro.build.version.release=11\nro.board.platform=\nro.product.locale=tr-TR\n";
    /// <summary>
    /// Two partitions, preloader then boot, in the order the scatter and directory cases expect
    /// them.
    /// </summary>
    private const string Scatter = "- partition_index: SYS0\n  partition_name: preloader\n- partition_index: SYS1\n  partition_name: boot\n";

    /// <summary>A payload.bin header (CrAU, version 2) with a manifest naming two partitions.</summary>
    private static byte[] Payload(params string[] partitions)
    {
        var manifest = new List<byte> { 0x08, 0x80, 0x20 };
        foreach (var name in partitions)
        {
            var bytes = Encoding.UTF8.GetBytes(name);
            // One record per partition: 0x6A, a length covering the rest of the record, 0x0A, the
            // name length, then the UTF-8 name. For "boot" that is 6A 06 0A 04 followed by the
            // four letters.
            manifest.AddRange([0x6A, (byte)(bytes.Length + 2), 0x0A, (byte)bytes.Length, .. bytes]);
        }
        // The head is 24 bytes, with the magic at 0, a version byte at 11 and a single
        // manifest-length byte at 19, so the manifest starts at offset 24. Payload("boot",
        // "system") gives 3 + 8 + 10 = 21 manifest bytes.
        var head = new byte[24];
        "CrAU"u8.CopyTo(head);
        head[11] = 2;
        head[19] = (byte)manifest.Count;
        return [.. head, .. manifest];
    }

    /// <summary>
    /// Creates any missing parent folders first, so nested names such as "fw/boot.img" work, and
    /// returns the full path that is handed to the analyzer.
    /// </summary>
    private string Write(string name, byte[] data)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    private string Make(string kind)
    {
        switch (kind)
        {
            case "zip":
                var zip = Path.Combine(_dir, "ota.zip");
                // The archive must be disposed before its path is returned, because ZipArchive
                // writes the central directory on dispose.
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    // "META-INF/" ends in a slash, which makes it a folder entry with no data; the
                    // expected zip entries have no line for it.
                    foreach (var (name, data) in new[] { ("payload.bin", Payload("boot", "system")),
                                 ("system/build.prop", Encoding.UTF8.GetBytes(BuildProp)), ("META-INF/", Array.Empty<byte>()) })
                        using (var stream = archive.CreateEntry(name).Open()) stream.Write(data);
                }
                return zip;
            case "tar":
                var tar = Path.Combine(_dir, "AP_A515F.tar.md5");
                // The writer is disposed before the file stream, which lets TarWriter finish the
                // archive before the file closes. The tar case then expects only boot.img as a
                // partition, even though readme.txt holds the same 700 zero bytes.
                using (var file = File.Create(tar))
                using (var writer = new TarWriter(file))
                    foreach (var name in new[] { "boot.img", "readme.txt" })
                        writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(new byte[700]) });
                return tar;
            case "directory":
                // The folder mixes a scatter file, a raw image, a CSC archive and a build.prop.
                // The expected entries give each one its role and also list the scatter's two
                // partitions.
                Write("fw/MT6765_Android_scatter.txt", Encoding.UTF8.GetBytes(Scatter));
                Write("fw/boot.img", new byte[10]);
                Write("fw/CSC_OXM.tar.md5", new byte[3]);
                Write("fw/build.prop", Encoding.UTF8.GetBytes(BuildProp));
                return Path.Combine(_dir, "fw");
            case "scatter": return Write("MT6765_Android_scatter.txt", Encoding.UTF8.GetBytes(Scatter));
            case "payload": return Write("payload.bin", Payload("vendor"));
            case "build.prop": return Write("build.prop", Encoding.UTF8.GetBytes(BuildProp));
            // Any other kind, "unknown" included, writes a plain text file that the test expects
            // to be reported as unknown, with a single note.
            default: return Write("notes.txt", "hello"u8.ToArray());
        }
    }

    [Theory]
    [InlineData("zip", "Xiaomi", null, "payload:payload.bin|metadata:system/build.prop|payload-partition:boot|payload-partition:system")]
    [InlineData("tar", "Samsung", null, "partition:boot.img")]
    [InlineData("directory", "Xiaomi", "MediaTek", "CSC:CSC_OXM.tar.md5|metadata:MT6765_Android_scatter.txt|metadata:build.prop|partition:boot.img|scatter:preloader|scatter:boot")]
    [InlineData("scatter", null, "MediaTek", "scatter:preloader|scatter:boot")]
    [InlineData("payload", null, null, "payload-partition:vendor")]
    [InlineData("build.prop", "Xiaomi", null, "")]
    [InlineData("unknown", null, null, "")]
    public void AnalyzesEachPackageKind(string kind, string? brand, string? chipset, string entries)
    {
        var report = new FirmwareAnalyzer().Analyze(Make(kind));

        Assert.Equal(kind, report.Format);
        Assert.Equal(brand, report.Brand);
        Assert.Equal(chipset, report.Chipset);
        // RemoveEmptyEntries turns "" into no expected entries. Both sides are sorted, so the
        // analyzer's order does not matter here, and backslashes become '/' so paths compare the
        // same on Windows.
        var expected = entries.Split('|', StringSplitOptions.RemoveEmptyEntries).Order();
        Assert.Equal(expected, report.Entries.Select(entry => $"{entry.Role}:{entry.Name.Replace('\\', '/')}").Order());
        // Only the cases that carry BuildProp expect this brand, so only they are checked for its
        // model, codename, release and locale.
        if (brand == "Xiaomi")
            Assert.Equal(("Redmi 9", "lancelot", "11", "tr-TR"), (report.Model, report.Codename, report.Android, report.Region));
        if (kind == "unknown") Assert.Single(report.Notes);
    }

    [Fact]
    public void BrokenPayloadAndMissingPathAreReported()
    {
        var bad = Make("payload");
        // Four bytes with a different last magic letter replace the valid payload, which also
        // leaves the file far short of the 24-byte head.
        File.WriteAllBytes(bad, "CrAX"u8.ToArray());

        Assert.Equal(["payload.bin header was not readable."], new FirmwareAnalyzer().Analyze(bad).Notes);
        // A path that does not exist throws rather than returning a report with a note.
        Assert.Throws<FileNotFoundException>(() => new FirmwareAnalyzer().Analyze(Path.Combine(_dir, "none.zip")));
    }

    [Theory]
    // A partition's name length past the int range: that partition is skipped.
    [InlineData(new byte[] { 0x6A, 0x06, 0x0A, 0xFF, 0xFF, 0xFF, 0xFF, 0x0F })]
    // A top-level length that overflows once added to the offset: the walk ends there.
    [InlineData(new byte[] { 0x6A, 0xFE, 0xFF, 0xFF, 0xFF, 0x07 })]
    public void OversizedPayloadLengthsKeepTheNamesAlreadyRead(byte[] broken)
    {
        // Starts from a valid one-partition manifest, so "boot" has been read before the walk
        // reaches the broken bytes.
        var data = new List<byte>(Payload("boot"));
        data.AddRange(broken);
        // Rewrites the manifest length so it covers the appended bytes: 11 + 8 = 19 for the first
        // case and 11 + 6 = 17 for the second.
        data[19] = (byte)(data.Count - 24);

        var report = new FirmwareAnalyzer().Analyze(Write("payload.bin", [.. data]));

        // Exactly "boot" must come out, with nothing taken from the broken tail.
        Assert.Equal(["boot"], report.Entries.Select(entry => entry.Name));
    }

    [Fact]
    public void ScatterFileIsReadPastTheSniffedHead()
    {
        var names = Enumerable.Range(0, 2000).Select(index => $"part{index}").ToList();
        // The text is 98,890 bytes long: 42 fixed characters per entry plus 14,890 characters of
        // names.
        var text = string.Concat(names.Select(name => $"- partition_index: SYS\n  partition_name: {name}\n"));

        var report = new FirmwareAnalyzer().Analyze(Write("MT6765_Android_scatter.txt", Encoding.UTF8.GetBytes(text)));

        // Unlike the theory above, order is checked here, so the entries must come out in file
        // order.
        Assert.Equal(names, report.Entries.Select(entry => entry.Name));
    }
}
