/*
 * Channel tag stored in byte 6 of every frame header.
 */
namespace IxraLix.Protocol;

public enum ProtocolChannel : byte
{
    Control = 0,
    Video = 1,
    Input = 2,
    Data = 3
}
