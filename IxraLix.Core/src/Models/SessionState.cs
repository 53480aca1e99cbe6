/*
 * The states a session can be in, from Idle to Closed.
 */
namespace IxraLix.Core.Models;

public enum SessionState
{
    Idle, Connecting, Authenticating, WaitingApproval, Active, Reconnecting, Closed
}
