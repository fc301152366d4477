using System;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

namespace MelvoTor
{
    /// Abrupt-close detection for the watch room's listener.
    ///
    /// A request that is still open sees no FIN, so a laptop clipping shut, a
    /// wi-fi hop or a power cut leaves it alive until TCP eventually gives up.
    /// HTTP.sys can say so itself: the application offers the connection's id
    /// to HttpWaitForDisconnectEx and is notified when that client's
    /// connection dies. It needs nothing from the browser.
    ///
    /// Everything is reflection plus one p/invoke, and every exit is quiet: a
    /// framework that moves a private field costs the room this signal and
    /// nothing else, so the watcher only works where it can and falls back
    /// where it cannot.
    sealed class Disconnects
    {
        const uint NoError = 0;
        const uint IoPending = 997;               // ERROR_IO_PENDING
        const uint ConnectionInvalid = 1229;      // ERROR_CONNECTION_INVALID
        const uint ConnectionAborted = 1236;      // ERROR_CONNECTION_ABORTED
        const uint NetnameDeleted = 64;           // ERROR_NETNAME_DELETED
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        static readonly FieldInfo QueueField = typeof(HttpListener).GetField(
            "m_RequestQueueHandle", Private);
        static readonly FieldInfo BoundField = typeof(HttpListener).GetField(
            "m_RequestHandleBound", Private);
        static readonly FieldInfo ConnectionField = typeof(HttpListenerRequest)
            .GetField("m_ConnectionId", Private);
        static readonly bool SkipOnSuccess = ReadSkipOnSuccess();

        readonly CriticalHandle queue;
        readonly Action<ulong> gone;

        [DllImport("httpapi.dll", ExactSpelling = true)]
        static extern unsafe uint HttpWaitForDisconnectEx(
            CriticalHandle requestQueueHandle, ulong connectionId,
            uint reserved, NativeOverlapped* overlapped);

        static bool ReadSkipOnSuccess()
        {
            try { var f = typeof(HttpListener).GetField("SkipIOCPCallbackOnSuccess",
                    BindingFlags.NonPublic | BindingFlags.Static);
                // Missing or non-bool means completions are always queued, which keeps the
                // callback as the single reporter.
                return f != null && f.GetValue(null) is bool && (bool)f.GetValue(null); }
            catch (Exception) { return false; }
        }

        Disconnects(CriticalHandle queue, Action<ulong> gone)
        { this.queue = queue; this.gone = gone; }

        /// A watcher for the listener's request queue, or null when the queue
        /// is not reachable.
        public static Disconnects For(HttpListener listener, Action<ulong> gone)
        {
            try
            {
                if (QueueField == null || BoundField == null || ConnectionField == null)
                    return null;
                // The p/invoke takes a 64-bit id; any other field type would pass a wrong value.
                if (ConnectionField.FieldType != typeof(ulong))
                    return null;
                var q = QueueField.GetValue(listener) as CriticalHandle;
                if (q == null || q.IsInvalid || q.IsClosed)
                    return null;
                // An unbound queue has no completion port, so a pending wait would never call
                // back.
                if (!(BoundField.GetValue(listener) is bool) || !(bool)BoundField.GetValue(listener))
                    return null;
                return new Disconnects(q, gone);
            }
            catch (Exception) { return null; }
        }

        /// The connection id a request carries, for asking. False when the
        /// framework stops exposing it.
        public static bool ConnectionOf(HttpListenerRequest req, out ulong id)
        {
            id = 0;
            if (ConnectionField == null) return false;
            try
            {
                var v = ConnectionField.GetValue(req);
                if (!(v is ulong)) return false;
                // An id of zero is treated as not exposed, so callers never watch it.
                id = (ulong)v; return id != 0;
            }
            catch (Exception) { return false; }
        }

        /// Ask for one client's death. gone() is called once: right here if
        /// the connection is already down, else when it drops. False only
        /// when the wait could not be set up.
        public unsafe bool Watch(ulong id)
        {
            var report = gone;
            var over = new Overlapped();
            NativeOverlapped* nat = over.UnsafePack(
                (uint error, uint bytes, NativeOverlapped* done) =>
                {
                    // Freed before report runs, so a throwing callback cannot leak the native
                    // block; exceptions from gone() are swallowed because they would otherwise
                    // surface on an I/O thread.
                    Overlapped.Free(done);
                    try { report(id); } catch (Exception) { }
                }, null);
            uint r;
            // If the call throws, no completion was queued, so the overlapped is freed here.
            try { r = HttpWaitForDisconnectEx(queue, id, 0, nat); }
            catch (Exception) { Overlapped.Free(nat); return false; }

            // Pending means HTTP.sys owns the overlapped until the connection drops; the callback
            // frees it and reports.
            if (r == IoPending) return true;
            if (r == NoError)
            {
                if (SkipOnSuccess)
                {
                    // With skip-on-success set, a synchronous success posts no completion to the
                    // port, so the callback never runs; the packed overlapped would leak unless
                    // freed here.
                    Overlapped.Free(nat);
                    report(id);
                }
                // Without skip-on-success, the completion is still queued after a synchronous
                // success, so the callback frees the overlapped and calls gone(); reporting here
                // too would call it twice.
                return true;
            }
            // Every path below has a failure code, so no completion will arrive and the overlapped
            // must be freed now.
            Overlapped.Free(nat);
            if (r == ConnectionInvalid || r == ConnectionAborted || r == NetnameDeleted)
            { report(id); return true; }                  // already down
            return false;
        }
    }
}
