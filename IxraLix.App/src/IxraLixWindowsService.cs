/*
 * Runs as a Windows service that keeps one worker process running in the active interactive
 * session, started from the executable path AutoStartManager reports. OnStart launches a
 * supervisor loop that polls the active session every two seconds; when no worker is tracked, the
 * tracked one has exited or the session changed, it stops the old worker and launches a new one
 * there with --session-host arguments. Stopping asks the worker to quit over the named pipe,
 * waits, and then kills its process tree. The tracked process and its session id are shared
 * between the loop and the stop path under one lock.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using IxraLix.Core.Common;
using IxraLix.Native;

namespace IxraLix.App
{
    public class IxraLixWindowsService : ServiceBase
    {
        /// <summary>
        /// Created in OnStart; StopInternal cancels it, disposes it and sets it to null, so a
        /// second stop call does not cancel it again.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _supervisorTask;
        private Process? _workerProcess;
        /// <summary>
        /// uint.MaxValue means no worker is tracked; the loop never launches for that id, so a
        /// reset value cannot match a real session.
        /// </summary>
        private uint _activeWorkerSessionId = uint.MaxValue;
        /// <summary>
        /// Guards _workerProcess and _activeWorkerSessionId so they are always read and replaced as
        /// a pair.
        /// </summary>
        private readonly object _workerLock = new();

        public IxraLixWindowsService()
        {
            ServiceName = "IxraLix";
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
        }

        protected override void OnStart(string[] args)
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // Running the loop on the thread pool lets OnStart return to the service controller at
            // once.
            _supervisorTask = Task.Run(() => SuperviseActiveSessionLoopAsync(token), token);
        }

        private async Task SuperviseActiveSessionLoopAsync(CancellationToken token)
        {
            // Without a path the loop ends here, and no worker is launched for the rest of the
            // service's run.
            string? exePath = AutoStartManager.GetExecutablePath();
            if (string.IsNullOrEmpty(exePath))
            {
                LogService("Yürütülebilir uygulama yolu bulunamadı.");
                return;
            }

            while (!token.IsCancellationRequested)
            {
                try
                {
                    uint activeSessionId = SessionInterop.GetActiveInteractiveSessionId();
                    // Both 0 and uint.MaxValue are treated as having no user session, so nothing
                    // is launched and the loop just waits for the next poll.
                    if (activeSessionId == 0 || activeSessionId == uint.MaxValue)
                    {
                        // Aktif bir Windows oturumu yok (kimse giriş yapmamış veya ekran kilitli)
                    }
                    else
                    {
                        bool shouldStart = false;
                        lock (_workerLock)
                        {
                            // Example: a worker runs in session 1 and the user switches to session
                            // 2, so the ids differ and a new worker is launched with
                            // "--session-host --session=2".
                            if (_workerProcess == null || _workerProcess.HasExited || _activeWorkerSessionId != activeSessionId)
                            {
                                shouldStart = true;
                            }
                        }

                        if (shouldStart)
                        {
                            // The old worker is always stopped first, even when none is tracked,
                            // so a SHUTDOWN command is still sent over the pipe before each
                            // launch.
                            await StopWorkerAsync().ConfigureAwait(false);

                            string args = $"--session-host --session={activeSessionId}";
                            if (SessionInterop.TryLaunchInSession(activeSessionId, exePath, args, out var p, out string error))
                            {
                                lock (_workerLock)
                                {
                                    _workerProcess = p;
                                    _activeWorkerSessionId = activeSessionId;
                                }
                                LogService($"Oturum {activeSessionId} içinde '--session-host' başlatıldı (PID: {p?.Id}).");
                                // Servis bu başlatma sürerken durdurulduysa OnStop çalışanı görmemiş olabilir: burada durdurulur
                                if (token.IsCancellationRequested)
                                    await StopWorkerAsync().ConfigureAwait(false);
                            }
                            else
                            {
                                LogService($"Oturum {activeSessionId} çalışanı başlatılamadı: {error}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error is logged and the loop carries on to the next poll, so one failed
                    // launch does not end supervision.
                    LogService("Supervisor döngü hatası: " + ex.Message);
                }

                try
                {
                    // A cancel during this delay throws and ends the loop; a cancel at any other
                    // time is caught by the while condition.
                    await Task.Delay(2000, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The fields are taken and cleared under the lock first, so a concurrent caller gets null
        /// and the same process is never waited on or disposed twice.
        /// </summary>
        private async Task StopWorkerAsync()
        {
            Process? proc;
            lock (_workerLock)
            {
                proc = _workerProcess;
                _workerProcess = null;
                _activeWorkerSessionId = uint.MaxValue;
            }

            try
            {
                // The reply is ignored; the later wait and kill handle a worker that did not
                // answer.
                await ServiceIpcBridge.SendCommandAsync("SHUTDOWN", 1000).ConfigureAwait(false);
            }
            catch { }

            if (proc != null)
            {
                try
                {
                    if (!proc.HasExited)
                    {
                        // This blocks the calling thread for up to 1.5 seconds before the whole
                        // process tree is killed.
                        if (!proc.WaitForExit(1500))
                        {
                            proc.Kill(entireProcessTree: true);
                        }
                    }
                }
                catch { }
                finally
                {
                    try { proc.Dispose(); } catch { }
                }
            }
        }

        protected override void OnStop()
        {
            StopInternal();
        }

        protected override void OnShutdown()
        {
            StopInternal();
            base.OnShutdown();
        }

        /// <summary>
        /// Cancelling first keeps the loop from launching a new worker while the current one is
        /// being stopped.
        /// </summary>
        private void StopInternal()
        {
            try
            {
                _cts?.Cancel();
                // The timed waits return without throwing on timeout, so a slow worker or loop
                // only delays the stop by up to about four seconds in total.
                StopWorkerAsync().Wait(2500);
                _supervisorTask?.Wait(1500);
            }
            catch { }
            finally
            {
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Appends one line stamped with local time; any file error is swallowed so logging never
        /// throws into the loop or the stop path.
        /// </summary>
        private static void LogService(string message)
        {
            try
            {
                string path = Path.Combine(AppPaths.LogsDirectory, "service_supervisor.log");
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
            }
            catch { }
        }
    }
}
