/*
 * Carries a one-line text protocol over a named pipe between a server loop and short-lived
 * clients. The server creates a pipe instance, waits for one client, reads one command line,
 * writes one reply line, disposes the instance and starts over. Clients connect, send one command
 * and read one reply, getting null on any failure. PING, STATUS, RELOAD_SETTINGS and SHUTDOWN are
 * understood; any other text gets ERR:UNKNOWN.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.AccessControl;

namespace IxraLix.App
{
    public static class ServiceIpcBridge
    {
        /// <summary>
        /// Server and client must use the same name; every method here defaults to this one.
        /// </summary>
        public const string PipeName = "IxraLix_SessionHost_IPC_v1";

        /// <summary>
        /// Used by the server loop only on Windows, where NamedPipeServerStreamAcl applies these
        /// rules as the pipe is created.
        /// </summary>
        public static PipeSecurity CreateRestrictedPipeSecurity()
        {
            var ps = new PipeSecurity();
            // SYSTEM and Administrators get full control, Authenticated Users read/write; anonymous access is not granted.
            ps.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return ps;
        }
        
        /// <summary>
        /// The callbacks run on a thread-pool thread inside the loop, one client at a time.
        /// Example: a client sends " ping " and the trimmed, uppercased "PING" gets the reply
        /// "PONG".
        /// </summary>
        public static Task RunServerLoopAsync(Func<string> getStatusFunc, Action onReloadSettings, Action onShutdownRequested, CancellationToken ct, string pipeName = PipeName)
        {
            return Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    NamedPipeServerStream? server = null;
                    try
                    {
                        if (OperatingSystem.IsWindows())
                        {
                            // MaxAllowedServerInstances lets a new instance be created under the
                            // same name while an earlier one is still being disposed.
                            server = NamedPipeServerStreamAcl.Create(
                                pipeName,
                                PipeDirection.InOut,
                                NamedPipeServerStream.MaxAllowedServerInstances,
                                PipeTransmissionMode.Byte,
                                PipeOptions.Asynchronous,
                                1024, 1024,
                                CreateRestrictedPipeSecurity());
                        }
                        else
                        {
                            server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        }
                        // Cancelling the token here throws OperationCanceledException, which ends
                        // the loop.
                        await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                        using var reader = new StreamReader(server, Encoding.UTF8, leaveOpen: true);
                        using var writer = new StreamWriter(server, Encoding.UTF8, leaveOpen: true) { AutoFlush = true };

                        // Only the first line is read; if the client closes without sending, null
                        // becomes an empty command and falls to ERR:UNKNOWN.
                        string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                        var cmd = (line ?? "").Trim().ToUpperInvariant();

                        switch (cmd)
                        {
                            case "PING":
                                await writer.WriteLineAsync("PONG").ConfigureAwait(false);
                                break;
                            case "STATUS":
                                await writer.WriteLineAsync(getStatusFunc()).ConfigureAwait(false);
                                break;
                            case "RELOAD_SETTINGS":
                                onReloadSettings();
                                await writer.WriteLineAsync("OK:RELOADED").ConfigureAwait(false);
                                break;
                            case "SHUTDOWN":
                                // The reply goes out before the callback, so the client gets
                                // OK:STOPPING before the host starts shutting down.
                                await writer.WriteLineAsync("OK:STOPPING").ConfigureAwait(false);
                                onShutdownRequested();
                                // Returning ends the whole loop, so no later client can connect;
                                // the finally block still disposes this instance.
                                return;
                            default:
                                await writer.WriteLineAsync("ERR:UNKNOWN").ConfigureAwait(false);
                                break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch
                    {
                        // Retry after a short pause on transient errors
                        await Task.Delay(250, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Each pass disposes its instance, and the next pass creates a fresh one
                        // for the next client.
                        try { server?.Dispose(); } catch { }
                    }
                }
            }, ct);
        }

        /// <summary>
        /// Returns the server's first reply line, or null when the pipe is absent, the connect
        /// times out or any other error occurs; timeoutMs bounds only the connect.
        /// </summary>
        public static async Task<string?> SendCommandAsync(string command, int timeoutMs = 1200, string pipeName = PipeName)
        {
            try
            {
                // Avoid noisy "pipe not found" exceptions in logs. If the pipe instance
                // is missing, the host is likely not in session-host mode.
                if (OperatingSystem.IsWindows())
                {
                    try
                    {
                        // The pipe name is used as the search pattern in the pipe namespace; no
                        // match returns null without trying to connect.
                        if (System.IO.Directory.GetFiles(@"\\.\pipe\", pipeName).Length == 0)
                        {
                            return null;
                        }
                    }
                    catch
                    {
                        // If we cannot enumerate pipes, continue with connect attempt.
                    }
                }

                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await client.ConnectAsync(timeoutMs).ConfigureAwait(false);

                using var writer = new StreamWriter(client, Encoding.UTF8, leaveOpen: true) { AutoFlush = true };
                using var reader = new StreamReader(client, Encoding.UTF8, leaveOpen: true);

                await writer.WriteLineAsync(command).ConfigureAwait(false);
                // Null here means the server closed the pipe without writing a line.
                return await reader.ReadLineAsync().ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only for a reply of "PONG" in any case; a null reply gives false.
        /// </summary>
        public static async Task<bool> IsSessionHostActiveAsync(string pipeName = PipeName)
        {
            var resp = await SendCommandAsync("PING", 500, pipeName).ConfigureAwait(false);
            return string.Equals(resp, "PONG", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for replies such as "OK:RELOADED"; null or "ERR:UNKNOWN" gives false.
        /// </summary>
        public static async Task<bool> NotifyReloadSettingsAsync(string pipeName = PipeName)
        {
            var resp = await SendCommandAsync("RELOAD_SETTINGS", 800, pipeName).ConfigureAwait(false);
            return resp != null && resp.StartsWith("OK:", StringComparison.Ordinal);
        }
    }
}
