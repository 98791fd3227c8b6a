using BrivoVia.Licensing.Domain;

namespace BrivoVia.Licensing.Client;

/// <summary>Persistor của client: identity (seed khoá + device_id) và cache tài liệu + mark.</summary>
public interface ILicenseStateStore
{
    /// <summary>
    /// Returns null both when nothing is stored and when the stored data is rejected; check
    /// TamperDetected to tell these apart.
    /// </summary>
    DeviceIdentity? LoadIdentity();
    void SaveIdentity(DeviceIdentity identity);
    LicenseCache LoadCache();
    void SaveCache(LicenseCache cache);

    /// <summary>True nếu vừa đọc thấy dữ liệu bị giả mạo (file DPAPI hỏng/sai khoá).</summary>
    bool TamperDetected { get; }
}
