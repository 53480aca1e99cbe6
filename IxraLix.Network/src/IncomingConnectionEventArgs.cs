using System;
using IxraLix.Protocol;

namespace IxraLix.Network;

/// <summary>
/// A viewer asking for a session; handlers set Approved, GrantedPermissions or RejectReason.
/// </summary>
public class IncomingConnectionEventArgs : EventArgs
{
    public string RemoteEndPoint { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Pin { get; set; } = "";
    public bool Approved { get; set; }
    public string RejectReason { get; set; } = "";
    public Permissions GrantedPermissions { get; set; }
}
