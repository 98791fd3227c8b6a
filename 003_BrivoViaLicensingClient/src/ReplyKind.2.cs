namespace BrivoVia.Licensing.Client;

/// <summary>Loại kết quả của một lời gọi server — phân biệt bị TỪ CHỐI với lỗi MẠNG.</summary>
public enum ReplyKind { Ok, Rejected, Unreachable }
