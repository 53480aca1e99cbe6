/*
 * Detects another running copy through a named mutex in the Global namespace, which is visible
 * across sessions. IsOnlyInstance records whether this instance created the mutex, and Dispose
 * releases it only in that case.
 */
using System;
using System.Threading;

namespace IxraLix.Core.Common
{
    public sealed class SingleInstanceGuard : IDisposable
    {
        private const string MutexName = @"Global\IxraLix_SingleInstance_App_Mutex";
        private readonly Mutex _mutex;
        public bool IsOnlyInstance { get; }

        public SingleInstanceGuard()
        {
            _mutex = new Mutex(true, MutexName, out bool createdNew);
            IsOnlyInstance = createdNew;
        }

        public void Dispose()
        {
            if (IsOnlyInstance)
            {
                try
                {
                    // Releasing from a thread that doesn't own the mutex throws; that exception is
                    // ignored so Dispose still closes the handle.
                    _mutex.ReleaseMutex();
                }
                catch { }
            }
            _mutex.Dispose();
        }
    }
}
