using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using BrivoVia.Licensing.Domain;

namespace BrivoVia.Licensing.Client;

/// <summary>
/// Persistor: file DPAPI (CurrentUser) + bản sao mark trong HKCU.
/// DPAPI KHÔNG chống đọc/sửa của chính user. Dữ liệu hỏng/giả mạo được báo qua <see cref="TamperDetected"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiLicenseStateStore : ILicenseStateStore
{
    public const string DefaultRegistryPath = @"Software\BrivoVia\License";
    private const string IdentityFile = "identity.bin";
    private const string CacheFile = "license.bin";
    private const string MarkValue = "mark";
    /// <summary>
    /// The entropy must match between Protect and Unprotect; changing it makes every existing file
    /// and registry value read as tampered.
    /// </summary>
    private static readonly byte[] Entropy = "brivovia-license-store-v1"u8.ToArray();
    private readonly string _directory, _registryPath;
    public bool TamperDetected { get; private set; }

    /// <param name="directory">Thư mục per-user; mặc định %LOCALAPPDATA%\BrivoVia\license.</param>
    public DpapiLicenseStateStore(string? directory = null, string registryPath = DefaultRegistryPath)
    {
        _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivoVia", "license");
        _registryPath = registryPath;
    }

    public DeviceIdentity? LoadIdentity()
    {
        // A missing file returns null without setting TamperDetected; only an unreadable or
        // altered file is flagged.
        var id = Read<DeviceIdentity>(File.Exists(PathOf(IdentityFile)) ? File.ReadAllBytes(PathOf(IdentityFile)) : null);
        // PrivateKey là Ed25519 seed = 32 byte — nếu không phải thì file bị giả mạo/hỏng: KHÔNG dùng.
        if (id is not null && id.PrivateKey?.Length != 32) { TamperDetected = true; return null; }
        return id;
    }
    public void SaveIdentity(DeviceIdentity identity) => WriteFile(IdentityFile, Protect(identity));

    /// <summary>Mark = max(file, HKCU). Tài liệu chỉ lưu trong file.</summary>
    public LicenseCache LoadCache()
    {
        var file = Read<LicenseCache>(File.Exists(PathOf(CacheFile)) ? File.ReadAllBytes(PathOf(CacheFile)) : null) ?? LicenseCache.Empty;
        // A missing key, a missing value or a value that is not binary gives null and counts as
        // empty; a value that fails to decrypt or parse also sets TamperDetected.
        var reg = Read<LicenseCache>(ReadRegistry()) ?? LicenseCache.Empty;   // HKCU chỉ giữ mark → lấy max với bản trong file
        // Each mark takes the later of file and registry, so an older file copy never lowers it;
        // the document and other fields come from the file alone.
        return file with { HighWaterMark = Max(file.HighWaterMark, reg.HighWaterMark), MinServerTime = Max(file.MinServerTime, reg.MinServerTime) };
    }
    public void SaveCache(LicenseCache cache)
    {
        WriteFile(CacheFile, Protect(cache));
        // HKCU giữ bản sao mark, không kèm tài liệu.
        using var rk = Registry.CurrentUser.CreateSubKey(_registryPath, writable: true)!;
        // Only the marks are copied here, with the document cleared, so that deleting or restoring
        // an older licence file cannot roll the marks back.
        rk.SetValue(MarkValue, Protect(cache with { Document = null }), RegistryValueKind.Binary);
    }

    private string PathOf(string name) => Path.Combine(_directory, name);
    private byte[]? ReadRegistry()
    {
        using var rk = Registry.CurrentUser.OpenSubKey(_registryPath, writable: false);
        return rk?.GetValue(MarkValue) as byte[];
    }

    private T? Read<T>(byte[]? blob) where T : class
    {
        if (blob is null) return null;
        // JSON "null" decrypts fine but deserialises to null, so it is treated like a parse
        // failure and flagged as tampering.
        try { return JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser)) ?? throw new JsonException(); }
        catch (Exception e) when (e is CryptographicException or JsonException) { TamperDetected = true; return null; }
    }
    private static byte[] Protect<T>(T value) => ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), Entropy, DataProtectionScope.CurrentUser);

    // Ghi qua file tạm + replace để crash giữa chừng không để lại file rỗng.
    private void WriteFile(string name, byte[] blob)
    {
        Directory.CreateDirectory(_directory);
        var path = PathOf(name);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, blob);
        // The move replaces the target in one step, so readers see either the old blob or the new
        // one, never a partial write.
        File.Move(tmp, path, overwrite: true);
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}
