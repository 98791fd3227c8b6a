/*
 * Status and type enumerations for devices, payments and license emails; numbering starts at one,
 * so the default zero matches no named member.
 */
namespace BrivoVia.Licensing.Domain;

public enum DeviceStatus { Active = 1, Removed = 2 }

public enum PaymentStatus { Pending = 1, Approved = 2, Rejected = 3 }

public enum LicenseEmailType { Created = 1, Activated = 2, ThreeDayReminder = 3, OneDayReminder = 4, Expired = 5 }
public enum LicenseEmailStatus { Pending = 1, Sent = 2, Failed = 3 }
