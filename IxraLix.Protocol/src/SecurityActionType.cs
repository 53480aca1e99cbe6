/*
 * Actions sent as a one-byte SecurityAction payload; an empty payload parses as None.
 */
namespace IxraLix.Protocol;

public enum SecurityActionType : byte
{
    None = 0,
    CtrlAltDel = 1,
    ReleaseAllKeys = 2,
    TaskManager = 3,
    LockWorkStation = 4,
    BlockRemoteInput = 5,
    UnblockRemoteInput = 6
}
