/*
 * Four empty marker interfaces; DeviceDetector implements IDeviceDetector.
 */
namespace PelbeRix.Core.Abstractions;

public interface IServiceJobStore { }

public interface IServiceRecordStore { }

public interface IDeviceProfileRepository { }

public interface IDeviceDetector { }
