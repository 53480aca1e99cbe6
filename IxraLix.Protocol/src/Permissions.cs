/*
 * Flag bits for what a session may do, sent as one byte in session decisions.
 */
using System;

namespace IxraLix.Protocol;

[Flags]
public enum Permissions : byte
{
    None = 0,
    ViewOnly = 1 << 0,
    Input = 1 << 1,
    Clipboard = 1 << 2,
    FileTransfer = 1 << 3,
    Audio = 1 << 4,
    All = ViewOnly | Input | Clipboard | FileTransfer | Audio
}
