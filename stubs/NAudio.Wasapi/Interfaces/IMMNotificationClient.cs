// Stand-in for NAudio.Wasapi's endpoint-notification interface (see Devices.cs).
namespace NAudio.CoreAudioApi.Interfaces;

public interface IMMNotificationClient
{
    void OnDeviceStateChanged(string deviceId, DeviceState newState);

    void OnDeviceAdded(string pwstrDeviceId);

    void OnDeviceRemoved(string deviceId);

    void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);

    void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
}
