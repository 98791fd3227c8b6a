/*
 * Inspects a firmware package on disk (a directory, zip, tar or tar.md5, a standalone payload.bin,
 * or a loose text file) and builds a FirmwareReport of its notable entries and device properties.
 * Analyze picks a reader by path kind and name. Each reader walks its container, tags files with a
 * role through ClassifyRole, and keeps the first build.prop and scatter text it can read. It also
 * pulls partition names out of payload.bin through PayloadManifestReader and out of scatter text
 * through ScatterParser. Most paths end in Compose, which maps build.prop keys onto report fields;
 * MaxTextBytes bounds each text read and MaxEntries bounds each walk.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using PelbeRix.Core.Abstractions;
using PelbeRix.Core.Models;
using PelbeRix.Core.Parsing;

namespace PelbeRix.Infrastructure.Firmware;

public sealed class FirmwareAnalyzer : IFirmwareAnalyzer
{
    /// <summary>
    /// Upper bound in bytes for any build.prop or scatter text read into memory; larger files are
    /// not read as text, and a sniffed scatter file is cut off at this size.
    /// </summary>
    private const long MaxTextBytes = 2_000_000;
    /// <summary>
    /// Container walks stop once the entries list reaches this count, but partition names appended
    /// within the last step or after the walk can take the final list past it.
    /// </summary>
    private const int MaxEntries = 4000;

    /// <summary>
    /// A missing path throws FileNotFoundException rather than returning an "unknown" report;
    /// directories are checked first, so a directory named like an archive is still walked as a
    /// directory.
    /// </summary>
    public FirmwareReport Analyze(string path)
    {
        if (Directory.Exists(path)) return AnalyzeDirectory(path);
        if (!File.Exists(path)) throw new FileNotFoundException("Firmware path was not found.", path);
        // The tar suffixes are tested before GetExtension because GetExtension of "x.tar.md5"
        // returns ".md5", which would otherwise miss the tar reader.
        if (path.EndsWith(".tar.md5", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
            return AnalyzeTar(path);

        var extension = Path.GetExtension(path);
        if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)) return AnalyzeZip(path);
        // A .bin counts as a payload only when the whole file name is payload.bin; any other .bin
        // falls through to content sniffing.
        if (extension.Equals(".bin", StringComparison.OrdinalIgnoreCase) &&
            Path.GetFileName(path).Equals("payload.bin", StringComparison.OrdinalIgnoreCase))
            return AnalyzePayloadFile(path);

        // Files with no known name are sniffed from their first 64 KiB: a scatter file mentions
        // partition_name, a build.prop has ro.product. keys. A scatter file is then read whole, up
        // to MaxTextBytes, so partitions past the sample are kept.
        var text = ReadTextHead(path);
        // Scatter is tested first, so a file whose head holds both markers is read as scatter.
        if (text.Contains("partition_name", StringComparison.OrdinalIgnoreCase)) return AnalyzeScatter(path, ReadTextHead(path, (int)MaxTextBytes));
        // The 64 KiB head is reused as the build.prop text, so keys past the sample are not
        // parsed, and the report carries no entries.
        if (text.Contains("ro.product.", StringComparison.Ordinal))
            return FromBuildProp(path, "build.prop", text, Array.Empty<FirmwareEntry>());
        return new FirmwareReport
        {
            Path = path,
            Format = "unknown",
            Notes = ["Unrecognized package. Expected zip, tar, tar.md5, scatter, or payload.bin."]
        };
    }

    /// <summary>
    /// A single pass collects role-tagged entries, the first readable build.prop and scatter text,
    /// and payload partition names; payload names are appended after the pass, then scatter names,
    /// so the report lists container files, then payload partitions, then scatter partitions.
    /// </summary>
    private static FirmwareReport AnalyzeZip(string path)
    {
        var entries = new List<FirmwareEntry>();
        string? buildProp = null;
        string? scatter = null;
        var payloadPartitions = new List<string>();

        using var archive = ZipFile.OpenRead(path);
        foreach (var entry in archive.Entries)
        {
            if (entries.Count >= MaxEntries) break;
            // Directory entries have an empty Name or a trailing slash and are dropped before
            // classification.
            if (string.IsNullOrEmpty(entry.Name) || entry.FullName.EndsWith('/')) continue;
            var role = ClassifyRole(entry.FullName);
            if (role != null)
                entries.Add(new FirmwareEntry { Name = entry.FullName, Role = role, Size = entry.Length });

            // Matching is on the bare file name at any depth; a zero-length or oversized
            // build.prop leaves the slot empty, so a later copy can still fill it.
            if (buildProp is null && entry.Name.Equals("build.prop", StringComparison.OrdinalIgnoreCase))
            {
                var size = entry.Length;
                if (size > 0 && size < MaxTextBytes)
                    buildProp = ReadZipText(entry);
            }

            // Any name containing "scatter" in any case qualifies, and the first one within the
            // size bound wins.
            if (scatter is null && entry.Name.Contains("scatter", StringComparison.OrdinalIgnoreCase))
            {
                var size = entry.Length;
                if (size > 0 && size < MaxTextBytes)
                    scatter = ReadZipText(entry);
            }

            // A payload.bin without the expected header adds no names rather than failing the zip.
            if (IsPayload(entry.Name))
            {
                using var stream = entry.Open();
                payloadPartitions.AddRange(PayloadManifestReader.ReadPartitionNames(stream));
            }
        }

        foreach (var name in payloadPartitions)
            entries.Add(new FirmwareEntry { Name = name, Role = "payload-partition" });

        if (!string.IsNullOrEmpty(scatter))
        {
            foreach (var name in ScatterParser.PartitionNames(scatter))
                entries.Add(new FirmwareEntry { Name = name, Role = "scatter" });
        }
        // The scatter flag reflects only whether scatter text was read, even if it yields no
        // partitions; the Samsung flag comes only from entry roles.
        return Compose(path, "zip", buildProp, entries, scatter is not null, entries.Any(static entry => entry.Role is "AP" or "BL" or "CP" or "CSC" or "HOME_CSC"));
    }

    /// <summary>
    /// Entries are read in order from one stream: the first build.prop body is read in full, and
    /// every other body is drained through Skip before the next header is requested.
    /// </summary>
    private static FirmwareReport AnalyzeTar(string path)
    {
        var entries = new List<FirmwareEntry>();
        string? buildProp = null;
        using (var stream = File.OpenRead(path))
        using (var tar = new TarReader(stream, leaveOpen: true))
        {
            while (entries.Count < MaxEntries)
            {
                TarEntry? item;
                // A malformed header or truncated archive ends the walk and keeps what was
                // gathered so far instead of failing the analysis.
                try { item = tar.GetNextEntry(); }
                catch (InvalidDataException) { break; }
                catch (EndOfStreamException) { break; }
                if (item is null) break;
                var role = ClassifyRole(item.Name);
                if (role != null)
                    entries.Add(new FirmwareEntry { Name = item.Name, Role = role, Size = item.Length });
                // The name is matched by suffix, so a nested "system/build.prop" qualifies; the
                // length bound also keeps the int cast in ReadExactText in range.
                if (item.DataStream is not null && item.Length > 0 && item.Length < MaxTextBytes &&
                    item.Name.EndsWith("build.prop", StringComparison.OrdinalIgnoreCase) && buildProp is null)
                {
                    buildProp = ReadExactText(item.DataStream, (int)item.Length);
                }
                else if (item.DataStream is not null && item.Length > 0)
                {
                    Skip(item.DataStream, item.Length);
                }
            }
        }
        // Unlike zip and directory, tar also marks a package as Samsung when "AP_" appears
        // anywhere in its path, even with no role match.
        var samsung = entries.Any(static entry => entry.Role is "AP" or "BL" or "CP" or "CSC" or "HOME_CSC") ||
                      path.Contains("AP_", StringComparison.OrdinalIgnoreCase);
        // Scatter text is never parsed from a tar, so scatter-named members appear only as
        // "metadata" entries.
        return Compose(path, "tar", buildProp, entries, false, samsung);
    }

    /// <summary>
    /// Names are made relative to the root so ClassifyRole sees the same layout as inside an
    /// archive; payload partitions are appended as each payload.bin is met, interleaved with file
    /// entries.
    /// </summary>
    private static FirmwareReport AnalyzeDirectory(string path)
    {
        var entries = new List<FirmwareEntry>();
        string? buildProp = null;
        string? scatter = null;
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            if (entries.Count >= MaxEntries) break;
            var info = new FileInfo(file);
            var relative = Path.GetRelativePath(path, file);
            var role = ClassifyRole(relative);
            if (role != null)
                entries.Add(new FirmwareEntry { Name = relative, Role = role, Size = info.Length });
            // Unlike zip, there is no positive-size check here, so an empty build.prop fills the
            // slot with empty text.
            if (buildProp is null && info.Name.Equals("build.prop", StringComparison.OrdinalIgnoreCase) && info.Length < MaxTextBytes)
                buildProp = File.ReadAllText(file);
            if (scatter is null && info.Name.Contains("scatter", StringComparison.OrdinalIgnoreCase) && info.Length < MaxTextBytes)
                scatter = File.ReadAllText(file);
            if (IsPayload(info.Name))
            {
                using var stream = File.OpenRead(file);
                foreach (var name in PayloadManifestReader.ReadPartitionNames(stream))
                    entries.Add(new FirmwareEntry { Name = name, Role = "payload-partition" });
            }
        }
        if (!string.IsNullOrEmpty(scatter))
        {
            foreach (var name in ScatterParser.PartitionNames(scatter))
                entries.Add(new FirmwareEntry { Name = name, Role = "scatter" });
        }
        return Compose(path, "directory", buildProp, entries, scatter is not null, entries.Any(static entry => entry.Role is "AP" or "BL" or "CP" or "CSC" or "HOME_CSC"));
    }

    /// <summary>
    /// With scatter set, Compose adds the MediaTek note and defaults Chipset to MediaTek; Brand and
    /// the other build.prop fields stay null.
    /// </summary>
    private static FirmwareReport AnalyzeScatter(string path, string text)
    {
        var entries = ScatterParser.PartitionNames(text)
            .Select(static name => new FirmwareEntry { Name = name, Role = "scatter" })
            .ToList();
        return Compose(path, "scatter", null, entries, true, false);
    }

    /// <summary>
    /// Compose is bypassed, so device fields stay null; the unreadable note appears whenever no
    /// name was found, including a readable header whose manifest lists no partitions.
    /// </summary>
    private static FirmwareReport AnalyzePayloadFile(string path)
    {
        using var stream = File.OpenRead(path);
        var names = PayloadManifestReader.ReadPartitionNames(stream);
        var entries = names.Select(static name => new FirmwareEntry { Name = name, Role = "payload-partition" }).ToList();
        return new FirmwareReport
        {
            Path = path,
            Format = "payload",
            Entries = entries,
            Notes = names.Count == 0 ? ["payload.bin header was not readable."] : Array.Empty<string>()
        };
    }

    private static FirmwareReport FromBuildProp(string path, string format, string text, IReadOnlyList<FirmwareEntry> entries)
        => Compose(path, format, text, entries, false, false);

    /// <summary>
    /// Value treats a missing key and an empty value alike, so "ro.product.brand=" falls back to
    /// ro.product.manufacturer. Brand becomes "Samsung" only when no key supplies one, and Chipset
    /// prefers ro.board.platform over the MediaTek default.
    /// </summary>
    private static FirmwareReport Compose(
        string path,
        string format,
        string? buildProp,
        IReadOnlyList<FirmwareEntry> entries,
        bool scatter,
        bool samsung)
    {
        var props = buildProp is null
            ? new Dictionary<string, string>()
            : BuildPropParser.Parse(buildProp);
        string? Value(string key) => props.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

        var brand = Value("ro.product.brand") ?? Value("ro.product.manufacturer");
        if (brand is null && samsung) brand = "Samsung";
        var notes = new List<string>();
        if (scatter) notes.Add("MediaTek scatter file detected.");
        if (samsung) notes.Add("Samsung package roles: AP, BL, CP, CSC, HOME_CSC when those names are present.");
        return new FirmwareReport
        {
            Path = path,
            Format = format,
            Brand = brand,
            Model = Value("ro.product.model"),
            Codename = Value("ro.product.device"),
            Android = Value("ro.build.version.release"),
            Build = Value("ro.build.display.id"),
            SecurityPatch = Value("ro.build.version.security_patch"),
            Chipset = Value("ro.board.platform") ?? (scatter ? "MediaTek" : null),
            Region = Value("ro.product.locale"),
            Entries = entries,
            Notes = notes
        };
    }

    /// <summary>
    /// Order decides the role: Samsung package names first, then payload.bin, then text metadata,
    /// then a partition-image extension. Because the payload test comes first, payload.bin gets
    /// "payload" rather than "partition". For example, "system.img" gives "partition", while
    /// "readme.txt" gives null and is left out of the entries.
    /// </summary>
    private static string? ClassifyRole(string path)
    {
        var samsung = SamsungPackageNames.Role(path);
        if (samsung != null) return samsung;
        var name = Path.GetFileName(path);
        if (IsPayload(name)) return "payload";
        if (IsTextPackage(name)) return "metadata";
        if (!IsPartitionFile(name)) return null;
        return "partition";
    }

    private static bool IsPartitionFile(string name) =>
        Path.GetExtension(name).Equals(".img", StringComparison.OrdinalIgnoreCase) ||
        Path.GetExtension(name).Equals(".bin", StringComparison.OrdinalIgnoreCase) ||
        Path.GetExtension(name).Equals(".pit", StringComparison.OrdinalIgnoreCase) ||
        Path.GetExtension(name).Equals(".mbn", StringComparison.OrdinalIgnoreCase);

    private static bool IsPayload(string name) =>
        name.Equals("payload.bin", StringComparison.OrdinalIgnoreCase);

    private static bool IsTextPackage(string name) =>
        name.Contains("scatter", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("build.prop", StringComparison.OrdinalIgnoreCase);

    private static string ReadZipText(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The buffer is sized to the smaller of the file length and maxBytes, so a 10 KiB file gives a
    /// 10 KiB buffer with no trailing zeros. The cast happens after Math.Min, so long lengths
    /// cannot overflow it.
    /// </summary>
    private static string ReadTextHead(string path, int maxBytes = 64 * 1024)
    {
        var buffer = new byte[(int)Math.Min(new FileInfo(path).Length, maxBytes)];
        using var stream = File.OpenRead(path);
        _ = stream.Read(buffer, 0, buffer.Length);
        return Encoding.UTF8.GetString(buffer);
    }

    /// <summary>
    /// Reads loop because Read may return fewer bytes than asked; if the stream ends early, only
    /// the bytes actually read are decoded.
    /// </summary>
    private static string ReadExactText(Stream stream, int length)
    {
        var buffer = new byte[length];
        var offset = 0;
        while (offset < length)
        {
            var read = stream.Read(buffer, offset, length - offset);
            if (read == 0) break;
            offset += read;
        }
        return Encoding.UTF8.GetString(buffer, 0, offset);
    }

    /// <summary>
    /// Drains in 81920-byte chunks and stops early at end of stream; for example, 200,000 bytes go
    /// as 81920, 81920 and 36160.
    /// </summary>
    private static void Skip(Stream stream, long length)
    {
        var remaining = length;
        var buffer = new byte[81920];
        while (remaining > 0)
        {
            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read == 0) break;
            remaining -= read;
        }
    }
}
