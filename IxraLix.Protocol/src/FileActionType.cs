/*
 * Names the file operation sent as the first byte of a file action request.
 */
namespace IxraLix.Protocol;

public enum FileActionType : byte
{
    None = 0,
    CreateDirectory = 1,
    Delete = 2,
    Rename = 3
}
