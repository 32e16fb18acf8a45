/*
 * Wraps a session-local named mutex so only one process at a time handles crash reports. Take
 * waits up to ms, and Owned tells whether the mutex was obtained.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace IxnoFen
{
    internal sealed class ReportLock : IDisposable
    {
        private Mutex m;
        private bool owned;

        public static ReportLock Take(int ms)
        {
            var l = new ReportLock();
            try { l.m = new Mutex(false, @"Local\IxnoFenCrashReports"); }
            catch { return l; }
            // If the mutex can't be created or waiting throws, Owned stays false. An abandoned
            // mutex still passes ownership to this thread, so it counts as owned.
            try { l.owned = l.m.WaitOne(ms); }
            catch (AbandonedMutexException) { l.owned = true; }
            catch { }
            return l;
        }

        public bool Owned { get { return owned; } }

        public void Dispose()
        {
            if (m == null) return;
            // Releases only when owned, and nulls m so a second Dispose does nothing.
            if (owned) { try { m.ReleaseMutex(); } catch { } }
            m.Dispose();
            m = null;
        }
    }
}
