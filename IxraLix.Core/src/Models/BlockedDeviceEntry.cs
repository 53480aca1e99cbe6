namespace IxraLix.Core.Models;

public class BlockedDeviceEntry
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string BlockedAt { get; set; } = "";
}
