/*
 * Every request runs on a pool thread through Serve and Handle, which check the Host and
 * fetch-metadata headers and then route it to one of four places: /api calls relayed as JSON or
 * text, /px media relayed byte for byte with HLS playlists rewritten so each entry comes back
 * through /px, /dl files decrypted as they are read, or static files from the app folder. Every
 * upstream fetch goes through OpenUpstream, which resolves the host, drops addresses below the
 * current class floor and follows redirects. A Link per relayed request lets a closed page, a
 * timer or Dispose cut the upstream side. Download state sits under dlGate; DlLoad must run before
 * dlItems is read, DlPump starts at most one worker at a time, and media streams opening and
 * closing hold that worker back or release it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace MelvoTor
{
    /// <summary>
    /// Local HTTP service for the player page. It relays provider API calls,
    /// text feeds, streams and playlists, serves the app's own files and keeps
    /// the encrypted downloads. Only ever listens on the loopback address.
    /// </summary>
    internal sealed class Relay : IDisposable
    {
        /// <summary>
        /// Used when neither the /px token nor a printable X-KTV-UA header supplies a user agent
        /// (see UserAgentOf).
        /// </summary>
        public const string DefaultUserAgent = "VLC/3.0.21 LibVLC/3.0.21";
        /// <summary>
        /// HostAllowed accepts this name with no port, while the numeric and localhost forms must
        /// carry the listening port.
        /// </summary>
        public const string PageHost = "melvotor.localhost";

        private const int MaxRedirects = 5;
        /// <summary>
        /// The start value becomes HttpWebRequest.Timeout (connect and first response) and the idle
        /// value becomes ReadWriteTimeout, the longest wait for any single read.
        /// </summary>
        private const int ApiStartMs = 45000, ApiIdleMs = 30000;
        /// <summary>
        /// TotalMs caps a whole /api relay through a timer that aborts its Link with ETIMEDOUT;
        /// ConnectMs is the start timeout for media and downloads; PlaylistMs caps reading one
        /// playlist body.
        /// </summary>
        private const int TextStartMs = 45000, TextIdleMs = 30000, TotalMs = 600000, ConnectMs = 15000, PlaylistMs = 25000;
        private const int MediaIdleMs = 20000;
        /// <summary>
        /// How long a rewritten playlist waits in the playlists table for the player to follow the
        /// redirect to it.
        /// </summary>
        private const int PlaylistKeepMs = 10000;
        /// <summary>
        /// MaxBody (1 MiB) limits JSON request bodies in ReadJson, which then returns null;
        /// MaxPlaylist (16 MiB) limits playlist bodies in CopyLimited, which throws ETOOBIG.
        /// </summary>
        private const int MaxBody = 1048576, MaxPlaylist = 16 * 1048576;
        /// <summary>
        /// The largest prefix buffered to classify an answer: JSON or not in RelayApi, playlist or
        /// media in ServeMedia.
        /// </summary>
        private const int SniffMax = 65536;

        // ------------------------------------------------------------------
        // Downloads. Each item is stored encrypted beside its JSON record; the
        // master key sits in key.bin, protected to the current user.
        private const string JsonType = "application/json; charset=utf-8";
        private const string TextType = "text/plain; charset=utf-8";
        private const string HlsType = "application/vnd.apple.mpegurl";
        /// <summary>
        /// Tokens longer than this are split into path segments so no single segment grows beyond
        /// it.
        /// </summary>
        private const int TokenPiece = 200;
        /// <summary>
        /// Binding flags for reading non-public instance fields of HttpWebResponse internals in
        /// ConnectedTo and FieldOf.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Group 1 must equal dlToken and group 2 is the 32-hex DlHash of an item id; the optional
        /// trailing name is not checked against the item and only gives the player a file
        /// extension.
        /// </summary>
        private static readonly Regex DlPath = new Regex(@"^/dl/([0-9a-f]+)/([0-9a-f]{32})(?:/[\w.-]*)?$");
        /// <summary>
        /// Only a single range is understood; either number may be empty. Anything else, including
        /// a list of ranges, does not match and the whole file is sent with 200.
        /// </summary>
        private static readonly Regex DlRange = new Regex(@"^bytes=(\d*)-(\d*)$");
        /// <summary>
        /// Captures the first byte and the total length (or "*") of a 206 answer; the end byte of
        /// the range is not captured.
        /// </summary>
        private static readonly Regex DlContentRange = new Regex(@"^bytes\s+(\d+)-\d*/(\d+|\*)", RegexOptions.IgnoreCase);
        /// <summary>
        /// A new download's extension must be one to eight lowercase letters or digits, since it
        /// becomes part of the served URL.
        /// </summary>
        private static readonly Regex DlExt = new Regex("^[a-z0-9]{1,8}$");
        /// <summary>
        /// Content types that mark an answer as a playlist, text, JSON or a document rather than a
        /// media file; a match fails the download with "notfile".
        /// </summary>
        private static readonly Regex DlNotAFile = new Regex(
            @"mpegurl|^\s*text/|^\s*application/json|^\s*application/xhtml|^\s*image/svg|^\s*application/xml",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// One download's state. Have is the count of bytes stored, Size the full length (0 while
        /// unknown), NextAt the earliest DlNow time DlPump may pick the item, Fails the count of
        /// runs in a row without progress, and CheckedEnd marks an item of unknown length whose end
        /// was reached once. Speed, Fails, NextAt and CheckedEnd are not saved by DlKeep, so they
        /// reset on restart.
        /// </summary>
        private sealed class DlItem
        {
            public string Id, Title, Sub, Kind, Ext, State, Ctype, Nonce, Why;
            public double Dur; public object Meta;
            public long At, Have, Size, Speed, NextAt;
            public bool Wanted; public int Status, Fails; public bool CheckedEnd;
        }
        /// <summary>
        /// One run of the worker thread. Stop is raised only through DlMark, Link lets
        /// DlStopCurrent and Dispose cut the upstream request, and Done is set at the very end of
        /// the worker's finally block.
        /// </summary>
        private sealed class DlJob
        {
            public DlItem It;
            public volatile string Stop; // null, "yield", "pause", "delete" or "close"
            public Link Link;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
        }
        /// <summary>AES-256-CTR. The counter block is the item's random nonce, so
        /// any byte offset has its own deterministic keystream; block i is
        /// nonce + i (big-endian, 128-bit).</summary>
        private sealed class DlCtr : IDisposable
        {
            /// <summary>
            /// The keystream is made 64 KiB (4096 blocks) at a time with a single ECB call instead
            /// of one call per block.
            /// </summary>
            private const int Run = 64 * 1024;
            private readonly AesCryptoServiceProvider aes;
            private readonly ICryptoTransform block;
            private readonly byte[] counter = new byte[16];
            private readonly byte[] counters = new byte[Run], stream = new byte[Run];
            /// <summary>
            /// Index of the next unused keystream byte in stream; Run means the buffer is spent and
            /// Apply must call Fill first.
            /// </summary>
            private int at = Run;
            public DlCtr(byte[] key, byte[] nonce, long offset)
            {
                // ECB with no padding encrypts each counter block on its own, which is exactly the
                // CTR keystream: keystream block i is AES(key, nonce + i).
                aes = new AesCryptoServiceProvider
                { Mode = CipherMode.ECB, Padding = PaddingMode.None, Key = key };
                block = aes.CreateEncryptor();
                Buffer.BlockCopy(nonce, 0, counter, 0, 16);
                // Adds the block index offset / 16 to the nonce as a 128-bit big-endian number.
                // Example: offset 40 gives block 2, so 2 is added to the last byte, and the
                // constructor then sets at to 8 to skip the first 8 bytes of that block.
                long ctr = offset / 16;
                for (int i = 15; i >= 0 && ctr != 0; i--)
                {
                    // v holds the byte plus the low 8 bits of what remains to add; its carry (v >>
                    // 8) joins the higher bits for the next byte up. Example: counter[15] = 0xFF
                    // and ctr = 1 gives v = 0x100, so counter[15] becomes 0 and 1 is carried into
                    // counter[14]. A carry out of byte 0 is dropped.
                    long v = counter[i] + (ctr & 0xff);
                    counter[i] = (byte)v;
                    ctr = (ctr >> 8) + (v >> 8);
                }
                Fill();
                // Must come after Fill, which resets at to 0.
                at = (int)(offset % 16); // the first blocks pass through unused
            }
            private void Fill()
            {
                // Copies 4096 consecutive counter values into counters, incrementing the 128-bit
                // counter with a byte-wise carry after each, then encrypts them all at once;
                // counter is left at the next unused block so the following Fill continues the
                // same sequence.
                for (int i = 0; i < Run; i += 16)
                {
                    Buffer.BlockCopy(counter, 0, counters, i, 16);
                    for (int b = 15; b >= 0; b--)
                        if (++counter[b] != 0) break;
                }
                block.TransformBlock(counters, 0, Run, stream, 0);
                at = 0;
            }
            /// <summary>
            /// XOR in place, so the same call encrypts on download and decrypts on serving. The
            /// state advances with each byte, so calls must follow the file's byte order from the
            /// offset given to the constructor.
            /// </summary>
            public void Apply(byte[] buf, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    if (at == Run) Fill();
                    buf[i] ^= stream[at++];
                }
            }
            public void Dispose() { block.Dispose(); aes.Dispose(); }
        }
        /// <summary>
        /// Guards dlItems, dlLinks, dlCurrent, dlStreams, the quiet and rest times, dlTimer,
        /// dlClosed, and every change to an item's state fields.
        /// </summary>
        private readonly object dlGate = new object();
        private readonly Dictionary<string, DlItem> dlItems = new Dictionary<string, DlItem>();
        /// <summary>
        /// For each item id, the upstream URL and user agent the page gave. Held only in memory, so
        /// after a restart an item stays waiting until the page supplies the link again, which
        /// DlList flags as needUrl.
        /// </summary>
        private readonly Dictionary<string, string[]> dlLinks = new Dictionary<string, string[]>();
        /// <summary>
        /// New random value for each Relay; it is part of every /dl URL, so a URL handed out by an
        /// earlier run answers 404.
        /// </summary>
        private readonly string dlToken = Guid.NewGuid().ToString("N");
        private byte[] dlMaster;
        /// <summary>
        /// The one running job, or null; DlPump starts nothing while it is set, so at most one
        /// download runs at a time.
        /// </summary>
        private DlJob dlCurrent;
        /// <summary>
        /// Count of open media relays that are not pictures; while above 0 no download starts.
        /// </summary>
        private int dlStreams;
        /// <summary>
        /// dlQuietUntil holds downloads back for dlQuiet ms after the last stream closes;
        /// dlRestUntil is set dlYield ms after each worker ends, and both DlPump and DlStreamOpened
        /// wait for it to pass.
        /// </summary>
        private long dlQuietUntil, dlRestUntil;
        private Timer dlTimer;
        private bool dlClosed, dlLoaded;
        /// <summary>
        /// Times in milliseconds; DlLoad replaces them from the MELVOTOR_DL_TIMES environment
        /// variable, given as comma-separated name=value pairs.
        /// </summary>
        private int dlYield = 1500, dlQuiet = 10000, dlRetry = 15000, dlBusy = 60000, dlIdle = 30000, dlKeepMs = 5000;
        /// <summary>
        /// Bytes of free disk space held in reserve; a download whose remaining size exceeds free
        /// space minus this fails with "space".
        /// </summary>
        private long dlMargin = 500000000;
        /// <summary>
        /// UTC milliseconds: DateTime ticks are 100 ns, so 10000 ticks make one millisecond.
        /// </summary>
        private static long DlNow() { return DateTime.UtcNow.Ticks / 10000; }
        private static string DlFolder { get { return Paths.Downloads; } }
        /// <summary>
        /// States DlPump may pick up; "running", "paused", "done" and "failed" are excluded.
        /// </summary>
        private static bool DlWaiting(string s) { return s == "queued" || s == "yield" || s == "busy" || s == "retry"; }
        /// <summary>
        /// Hex of the first 16 bytes of SHA-256 over the UTF-8 id, always 32 lowercase characters;
        /// it names the item's files and its /dl URL, so the id itself never appears in a path.
        /// </summary>
        private static string DlHash(string id)
        {
            using (SHA256 h = SHA256.Create())
            {
                byte[] d = h.ComputeHash(Encoding.UTF8.GetBytes(id));
                StringBuilder b = new StringBuilder();
                for (int i = 0; i < 16; i++) b.Append(d[i].ToString("x2", CultureInfo.InvariantCulture));
                return b.ToString();
            }
        }
        private static string DlFile(DlItem it, string ext)
        { return Path.Combine(DlFolder, DlHash(it.Id) + "." + ext); }
        /// <summary>
        /// Each item's 256-bit key is HMAC-SHA256 keyed with the master over the item's hash; no
        /// per-item key is stored, so every item depends on key.bin.
        /// </summary>
        private byte[] DlKeyOf(DlItem it)
        {
            using (HMACSHA256 h = new HMACSHA256(dlMaster))
                return h.ComputeHash(Encoding.UTF8.GetBytes(DlHash(it.Id)));
        }
        /// <summary>
        /// Reads two hex digits per byte; an odd trailing character is ignored and a non-hex pair
        /// throws FormatException. A 32-character nonce gives the 16 bytes DlCtr needs.
        /// </summary>
        private static byte[] DlHex(string hex)
        {
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return b;
        }
        /// <summary>
        /// Missing, null or unconvertible values give 0; numbers the serializer returns as int,
        /// long or decimal all convert, a fractional one being rounded.
        /// </summary>
        private static long DlLong(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return 0;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }
        /// <summary>
        /// Runs its body once, under dlGate; every entry point that reads dlItems calls it first.
        /// It applies timing overrides, loads or creates the master key, then rebuilds the items
        /// from their JSON records.
        /// </summary>
        private void DlLoad()
        {
            lock (dlGate)
            {
                if (dlLoaded) return;
                dlLoaded = true;
                string times = Environment.GetEnvironmentVariable("MELVOTOR_DL_TIMES");
                if (!string.IsNullOrEmpty(times))
                    foreach (string p in times.Split(','))
                    {
                        string[] kv = p.Split('=');
                        int n;
                        // A pair without exactly one "=" or with a non-integer value is skipped,
                        // and unknown names fall through the switch unused.
                        if (kv.Length != 2 || !int.TryParse(kv[1], out n)) continue;
                        switch (kv[0])
                        {
                            case "dlYield": dlYield = n; break;
                            case "dlQuiet": dlQuiet = n; break;
                            case "dlRetry": dlRetry = n; break;
                            case "dlBusy": dlBusy = n; break;
                            case "dlIdle": dlIdle = n; break;
                            case "dlKeep": dlKeepMs = n; break;
                        }
                    }
                Directory.CreateDirectory(DlFolder);
                string keyFile = Path.Combine(DlFolder, "key.bin");
                bool hadKey = File.Exists(keyFile);
                // Unprotect fails for a key file made under another Windows user or a damaged one;
                // that, or a key not 32 bytes long, leaves dlMaster null.
                if (hadKey)
                {
                    try { dlMaster = ProtectedData.Unprotect(File.ReadAllBytes(keyFile), null, DataProtectionScope.CurrentUser); }
                    catch { dlMaster = null; }
                    if (dlMaster != null && dlMaster.Length != 32) dlMaster = null;
                }
                // A new master key is made only when no .data file exists that the old key would be
                // needed to read. Otherwise dlMaster stays null.
                if (dlMaster == null && Directory.GetFiles(DlFolder, "*.data").Length == 0)
                {
                    // Good for a new system, and for existing systems with
                    // nothing downloaded to protect yet
                    dlMaster = new byte[32];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(dlMaster);
                    // If the protected key cannot be written, the fresh key is dropped, so nothing
                    // is encrypted under a key that would not survive a restart.
                    try { File.WriteAllBytes(keyFile, ProtectedData.Protect(dlMaster, null, DataProtectionScope.CurrentUser)); }
                    catch { dlMaster = null; }
                }
                // A missing or damaged key leaves the downloads on disk: dlMaster
                // stays null and every transfer is refused.
                JavaScriptSerializer json = new JavaScriptSerializer();
                // A record that does not parse, is not a JSON object or has no id is skipped and
                // left on disk.
                foreach (string jf in Directory.GetFiles(DlFolder, "*.json"))
                {
                    try
                    {
                        Dictionary<string, object> d = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(jf, Encoding.UTF8));
                        DlItem it = new DlItem();
                        it.Id = Str(d, "id"); if (string.IsNullOrEmpty(it.Id)) continue;
                        it.Title = Str(d, "title") ?? ""; it.Sub = Str(d, "sub") ?? "";
                        it.Kind = Str(d, "kind"); it.Ext = Str(d, "ext");
                        it.State = Str(d, "state");
                        it.Ctype = Str(d, "ctype"); it.Nonce = Str(d, "nonce"); it.Why = Str(d, "why");
                        it.Status = (int)DlLong(d, "status");
                        it.Dur = DlLong(d, "dur");
                        it.At = DlLong(d, "at");
                        it.Have = DlLong(d, "have"); it.Size = DlLong(d, "size");
                        object w; it.Wanted = d.TryGetValue("wanted", out w) && w is bool && (bool)w;
                        d.TryGetValue("meta", out it.Meta);
                        long size = 0;
                        // The data file's length bounds Have, because the record is saved only
                        // every dlKeepMs. Example: a record saying 10 MB beside an 8 MB data file
                        // loads with Have = 8 MB; a missing file gives 0.
                        try { size = new FileInfo(DlFile(it, "data")).Length; }
                        catch { }
                        it.Have = Math.Min(it.Have, size);
                        // A "done" item whose bytes fall short goes back to the queue as wanted,
                        // but it still waits for the page to resend its link.
                        if (it.State == "done" && it.Have != it.Size) { it.State = "queued"; it.Wanted = true; }
                        // States left by an interrupted run become "queued", with NextAt 0 so it
                        // may start at once.
                        if (it.State == "running" || DlWaiting(it.State)) it.State = "queued";
                        dlItems[it.Id] = it;
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Every caller holds dlGate. The record goes to a .tmp file first and only then takes the
        /// place of the .json, so a record on disk is never half-written.
        /// </summary>
        private void DlKeep(DlItem it)
        { // rename into place; the worker keeps its own stream open throughout
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["id"] = it.Id; d["title"] = it.Title; d["sub"] = it.Sub;
            d["kind"] = it.Kind; d["ext"] = it.Ext; d["dur"] = it.Dur; d["meta"] = it.Meta; d["at"] = it.At;
            d["state"] = it.State; d["wanted"] = it.Wanted;
            d["have"] = it.Have; d["size"] = it.Size; d["ctype"] = it.Ctype; d["nonce"] = it.Nonce;
            if (it.Why != null) d["why"] = it.Why;
            if (it.Status != 0) d["status"] = it.Status;
            string tmp = DlFile(it, "tmp"), final = DlFile(it, "json");
            try
            {
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
                if (File.Exists(final)) File.Replace(tmp, final, null); else File.Move(tmp, final);
            }
            catch { } // the next save replaces it
        }
        /// <summary>
        /// Any failure counts as no free space, so the space check in DlRun then fails a download
        /// of known size.
        /// </summary>
        private long DlFree()
        {
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(DlFolder))).AvailableFreeSpace; }
            catch { return 0; }
        }
        /// <summary>
        /// The scheduler, called after every state change. It drops any pending timer, then either
        /// starts the oldest wanted waiting item that has a link and whose NextAt has passed, or
        /// arms one timer for when something could next start.
        /// </summary>
        private void DlPump()
        {
            lock (dlGate)
            {
                if (dlTimer != null) { dlTimer.Dispose(); dlTimer = null; }
                if (dlClosed || dlCurrent != null) return;
                long now = DlNow();
                List<DlItem> waiting = new List<DlItem>();
                foreach (DlItem it in dlItems.Values)
                    if (it.Wanted && DlWaiting(it.State) && dlLinks.ContainsKey(it.Id)) waiting.Add(it);
                if (waiting.Count == 0) return;
                // Ordered by At, the time the item was first added, so downloads start oldest
                // first.
                waiting.Sort(delegate(DlItem a, DlItem b) { return a.At.CompareTo(b.At); });
                if (dlStreams > 0 || dlQuietUntil > now)
                { // downloads never compete with a picture or a stream; nothing changes on disk
                    // Only the first item shows "yield", so the page can tell which download is
                    // being held back.
                    if (waiting[0].State == "queued") waiting[0].State = "yield";
                    // While streams are open no timer is armed; DlStreamClosed pumps again when
                    // the last one closes.
                    if (dlStreams == 0) DlWake(dlQuietUntil - now);
                    return;
                }
                if (dlRestUntil > now) { DlWake(dlRestUntil - now); return; }
                DlItem pick = null; long soonest = long.MaxValue;
                foreach (DlItem it in waiting)
                {
                    // Takes the first item in order whose delay has passed; if none has, soonest
                    // holds the earliest NextAt for the wake-up timer.
                    if (it.NextAt <= now) { pick = it; break; }
                    soonest = Math.Min(soonest, it.NextAt);
                }
                if (pick == null) { DlWake(soonest - now); return; }
                DlJob job = new DlJob();
                job.It = pick;
                // NewLink registers the link, so Dispose can abort this download's upstream
                // request as well.
                job.Link = NewLink();
                dlCurrent = job;
                pick.State = "running"; pick.Speed = 0; pick.Why = null; pick.Status = 0;
                pick.NextAt = 0;
                // Saved as running before the thread starts; if the process ends mid-run, DlLoad
                // turns it back into queued.
                DlKeep(pick);
                new Thread(delegate() { DlRun(job); }) { IsBackground = true, Name = "MELVOTOR download" }.Start();
            }
        }
        /// <summary>
        /// Arms a one-shot timer; it is only called from DlPump under dlGate, after the previous
        /// timer was disposed. Math.Max keeps a zero or past delay at 1 ms so it still fires, and
        /// the callback takes dlGate itself through DlPump.
        /// </summary>
        private void DlWake(long ms)
        {
            dlTimer = new Timer(delegate(object state)
            {
                try { DlPump(); }
                catch { }
            }, null, Math.Max(1, ms), Timeout.Infinite);
        }
        /// <summary>
        /// Puts the item back into a waiting state with a delay before DlPump may pick it; it does
        /// not pump, since the worker's finally does that.
        /// </summary>
        private void DlLater(DlItem it, string state, long ms)
        {
            lock (dlGate)
            {
                it.State = state;
                it.NextAt = DlNow() + ms;
                it.Speed = 0;
                DlKeep(it);
            }
        }
        /// <summary>
        /// Clears wanted and drops the stored link, so only a new start or resume from the page can
        /// try again.
        /// </summary>
        private void DlFailed(DlItem it, string why, int status)
        {
            lock (dlGate)
            {
                it.State = "failed"; it.Wanted = false; it.Why = why; it.Status = status;
                it.Speed = 0;
                dlLinks.Remove(it.Id);
                DlKeep(it);
            }
        }
        /// <summary>
        /// Size becomes Have, which fixes the length of an item whose size was never announced.
        /// </summary>
        private void DlFinish(DlItem it)
        {
            lock (dlGate)
            {
                it.State = "done"; it.Wanted = false; it.Size = it.Have; it.Speed = 0; it.Fails = 0;
                dlLinks.Remove(it.Id);
                DlKeep(it);
            }
        }
        /// <summary>
        /// Body of the worker thread: it opens the data file, asks upstream for the bytes from Have
        /// on, judges the status, then encrypts and appends the body, and ends as done, retried
        /// later or failed. Every exit passes through finally, which applies any stop instruction,
        /// frees dlCurrent and pumps the queue again.
        /// </summary>
        private void DlRun(DlJob job)
        {
            DlItem it = job.It;
            FileStream f = null;
            HttpWebResponse res = null;
            long start = it.Have;
            try
            {
                // Without a master key nothing can be encrypted, so the item fails as "disk".
                if (dlMaster == null) { DlFailed(it, "disk", 0); return; }
                // FileShare.Read lets readers open the file while it is being written.
                f = new FileStream(DlFile(it, "data"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                it.Have = Math.Min(it.Have, f.Length);
                // Bytes past Have are cut off, because the keystream and the upstream range both
                // start at Have; stale tail bytes would otherwise sit under the wrong keystream.
                f.SetLength(it.Have);
                start = it.Have;
                string[] link;
                lock (dlGate)
                {
                    // The link was removed between DlPump and here by pause, delete or failure;
                    // the finally block records the new state.
                    if (!dlLinks.TryGetValue(it.Id, out link)) return;
                }
                Head head = new Head();
                // Identity encoding keeps the stored bytes equal to the entity bytes that the byte
                // ranges count.
                head.UserAgent = link[1]; head.AcceptEncoding = "identity";
                if (it.Have > 0) head.Range = "bytes=" + it.Have.ToString(CultureInfo.InvariantCulture) + "-";
                // Floor 1 lets a download reach any usable address class, loopback included;
                // dlIdle is the read timeout.
                Hop got = OpenUpstream(new Uri(link[0]), head, job.Link, ConnectMs, dlIdle, 1);
                res = got.Response;
                int code = (int)res.StatusCode;
                string ctype = res.Headers["Content-Type"] ?? "";
                // A 416 on a resume means nothing is left when Have already reached the known
                // Size, or, for an unknown size, when the end was confirmed once before.
                if (code == 416 && it.Have > 0 && (it.Size > 0 ? it.Have >= it.Size : it.CheckedEnd)) { DlFinish(it); return; }
                // These answers are taken as the server being busy; the item waits dlBusy ms and
                // its Fails count is untouched.
                if (code == 458 || code == 509) { DlLater(it, "busy", dlBusy); return; }
                if (code == 403)
                { // uncertain; the link may be expiring rather than the queue
                    // Fails counts across runs and resets on progress or on a new start or resume,
                    // so five 403 answers in a row fail the item.
                    it.Fails++;
                    if (it.Fails < 5) DlLater(it, "busy", dlBusy); else DlFailed(it, "status", 403);
                    return;
                }
                // Any other answer that is not 200 or 206, such as a redirect without a Location,
                // fails with its status code.
                if (code >= 400 || (code != 200 && code != 206)) { DlFailed(it, "status", code); return; }
                if (DlNotAFile.IsMatch(ctype)) { DlFailed(it, "notfile", 0); return; }
                // The end of an item of unknown length was already confirmed once;
                // a server that now ignores the range has nothing more to send.
                if (code == 200 && it.CheckedEnd && it.Have > 0 && it.Size == 0) { DlFinish(it); return; }
                long total = 0;
                if (code == 206)
                {
                    Match cr = DlContentRange.Match(res.Headers["Content-Range"] ?? "");
                    // The 206 must begin exactly at Have; otherwise all stored bytes are dropped
                    // and the item starts over from byte 0 at once.
                    if (!cr.Success || long.Parse(cr.Groups[1].Value, CultureInfo.InvariantCulture) != it.Have)
                    { // something else answered; never splice two entities together
                        it.Have = 0; f.SetLength(0); DlLater(it, "retry", 0); return;
                    }
                    // A total of "*" leaves total at 0 and the size unknown.
                    if (cr.Groups[2].Value != "*") total = long.Parse(cr.Groups[2].Value, CultureInfo.InvariantCulture);
                    if (total > 0 && it.Size > 0 && total != it.Size)
                    { // the length changed under us; start over
                        it.Have = 0; it.Size = 0; f.SetLength(0); DlLater(it, "retry", 0); return;
                    }
                }
                else
                {
                    // A 200 on a resume carries the whole entity from byte 0, so the stored bytes
                    // are dropped; start also goes to 0 so progress is measured from the new
                    // beginning.
                    if (it.Have > 0) { it.Have = 0; f.SetLength(0); start = 0; }
                    // ContentLength is -1 when not announced, which becomes 0, meaning unknown.
                    total = Math.Max(0, res.ContentLength);
                }
                if (total > 0) it.Size = total;
                if (ctype.Length > 0) it.Ctype = ctype;
                // Remaining bytes against free space minus the reserve. Example: Size 2 GB, Have
                // 0.5 GB, 1.8 GB free and a 0.5 GB reserve: 1.5 GB > 1.3 GB, so the item fails
                // with "space".
                if (it.Size > 0 && it.Size - it.Have > DlFree() - dlMargin) { DlFailed(it, "space", 0); return; }
                f.Position = it.Have;
                Stream body = BodyOf(res);
                byte[] buf = new byte[256 * 1024];
                // kept is the time of the last record save; at and last mark the start of the
                // current speed window.
                long kept = DlNow(), at = kept, last = it.Have;
                // The keystream starts at Have, so all resumed pieces together form one continuous
                // CTR stream over the whole file.
                using (DlCtr ctr = new DlCtr(DlKeyOf(it), DlHex(it.Nonce), it.Have))
                for (;;)
                {
                    int n = body.Read(buf, 0, buf.Length);
                    // Stop is checked between reads; a read blocked on the network ends through
                    // Link.Abort and arrives as an exception handled below.
                    if (n <= 0 || job.Stop != null) break;
                    ctr.Apply(buf, n);
                    f.Write(buf, 0, n);
                    it.Have += n;
                    long now = DlNow();
                    // Speed over windows of at least one second. Example: 3,000,000 bytes in 1500
                    // ms gives 3,000,000 × 1000 / 1500 = 2,000,000 bytes per second.
                    if (now - at >= 1000) { it.Speed = (it.Have - last) * 1000 / (now - at); last = it.Have; at = now; }
                    // Every dlKeepMs the file is flushed and the record saved, so a crash loses at
                    // most that much recorded progress, and DlLoad clamps Have to the file length
                    // anyway.
                    if (now - kept >= dlKeepMs)
                    {
                        kept = now;
                        f.Flush();
                        lock (dlGate) DlKeep(it);
                    }
                }
                if (job.Stop != null) return; // the worker's finally records why
                f.Flush();
                // With a known size the item is done once Have reaches it; a body that ended short
                // falls through to the retry count below.
                if (it.Size > 0)
                {
                    if (it.Have >= it.Size) { DlFinish(it); return; }
                }
                else if (it.Have > 0)
                {
                    // An unknown size counts as finished only after a second request brought
                    // nothing new; the first time the end is reached, CheckedEnd is set and the
                    // item is asked for again at once.
                    if (it.CheckedEnd && it.Have == start) { DlFinish(it); return; }
                    it.CheckedEnd = true; // confirm the end with one more request
                    DlLater(it, "retry", 0);
                    return;
                }
                // Progress resets Fails and retries at once; five runs in a row without progress
                // fail the item as "stopped", and each earlier run waits dlRetry ms.
                it.Fails = it.Have > start ? 0 : it.Fails + 1;
                if (it.Fails >= 5) { DlFailed(it, "stopped", 0); return; }
                DlLater(it, "retry", it.Have > start ? 0 : dlRetry);
            }
            catch (IOException e)
            {
                // An abort from a stop instruction shows up as an IO error; the finally block
                // records the instruction instead.
                if (job.Stop != null) return;
                // A full disk fails the item instead of retrying; FileNotFoundException is
                // excluded before the HRESULT test.
                if (f != null && !(e is FileNotFoundException) && IsDiskFull(e)) DlFailed(it, "space", 0);
                else DlLater(it, "retry", it.Have > start ? 0 : dlRetry);
            }
            catch (UnauthorizedAccessException)
            { // the folder cannot be written; do not loop on it
                if (job.Stop == null) DlFailed(it, "disk", 0);
            }
            catch
            {
                if (job.Stop == null) DlLater(it, "retry", it.Have > start ? 0 : dlRetry);
            }
            finally
            {
                // EDONE only takes effect if no reason was set before; the link is then removed
                // from the shutdown list after the response and file are closed.
                job.Link.Abort("EDONE");
                if (res != null) try { res.Close(); } catch { }
                if (f != null) try { f.Dispose(); } catch { }
                Forget(job.Link);
                lock (dlGate)
                {
                    it.Speed = 0;
                    string why = job.Stop;
                    // The files are deleted here because the worker held the data file open;
                    // ApiDownloads already removed the item from dlItems.
                    if (why == "delete") DlDeleteFiles(it);
                    else
                    {
                        // A pause becomes "paused" unless the run had already ended as done or
                        // failed.
                        if (why == "pause" && it.State != "done" && it.State != "failed") it.State = "paused";
                        else if (it.State == "running") it.State = why == "yield" ? "yield" : "queued";
                        DlKeep(it);
                    }
                    dlCurrent = null;
                    // Every run ends with a rest of dlYield ms, which DlPump and DlStreamOpened
                    // both wait out.
                    dlRestUntil = DlNow() + dlYield;
                }
                job.Done.Set();
                DlPump();
            }
        }
        /// <summary>
        /// Compares the exception's HRESULT; any other IO error leads to a retry instead.
        /// </summary>
        private static bool IsDiskFull(IOException e)
        {
            int hr = Marshal.GetHRForException(e);
            return hr == -2147024784 || hr == -2147024857; // ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL
        }
        /// <summary>
        /// Each file is deleted on its own and failures are ignored, so one locked file does not
        /// keep the others; key.bin is never touched.
        /// </summary>
        private static void DlDeleteFiles(DlItem it)
        {
            foreach (string x in new[] { "data", "json", "tmp" })
                try { File.Delete(DlFile(it, x)); }
                catch { }
        }
        /// <summary>
        /// Strength of each stop instruction; null or an unknown value ranks 0, below all of them.
        /// </summary>
        private static int DlRank(string why)
        {
            return why == "delete" ? 4 : why == "pause" ? 3 : why == "close" ? 2 : why == "yield" ? 1 : 0;
        }
        /// <summary>
        /// Callers hold dlGate, so comparing and writing Stop cannot interleave with another mark.
        /// </summary>
        private static void DlMark(DlJob job, string why)
        { // a stronger instruction always wins, whatever the cause of the drop
            if (DlRank(why) > DlRank(job.Stop)) job.Stop = why;
        }
        private DlJob DlStopCurrent(string why)
        { // close, never wait long on a peer that has stopped answering; the
            // worker records the instruction when it comes
            DlJob job;
            lock (dlGate)
            {
                // Marked under dlGate, so the worker's finally, which reads Stop under the same
                // lock, sees the final instruction.
                job = dlCurrent;
                if (job != null) DlMark(job, why);
            }
            if (job == null) return null;
            // Aborted outside the lock, since the worker's finally needs dlGate to finish.
            job.Link.Abort("ECLIENTGONE");
            // Waits at most 5 s; the job is returned even if the worker is still finishing.
            job.Done.WaitOne(5000);
            return job;
        }
        /// <summary>
        /// Counts a stream, stops any running download with "yield", then sleeps out the remaining
        /// rest time, so the download's connection is closed before the stream opens its own.
        /// Example: a worker that ended 500 ms ago with dlYield 1500 delays the stream by about
        /// 1000 ms.
        /// </summary>
        private void DlStreamOpened()
        {
            DlLoad();
            lock (dlGate) { dlStreams++; }
            DlStopCurrent("yield");
            long wait;
            // Read under dlGate because the worker's finally writes dlRestUntil.
            lock (dlGate) { wait = dlRestUntil - DlNow(); }
            if (wait > 0) Thread.Sleep((int)wait);
        }
        /// <summary>
        /// The last stream to close starts the quiet period; DlPump then finds dlQuietUntil in the
        /// future and arms a timer for its end.
        /// </summary>
        private void DlStreamClosed()
        {
            bool idle;
            lock (dlGate)
            {
                dlStreams--;
                idle = dlStreams == 0;
                // Only the transition to zero sets the quiet time; streams closing while others
                // stay open change nothing for downloads.
                if (idle) dlQuietUntil = DlNow() + dlQuiet;
            }
            if (idle) DlPump();
        }
        /// <summary>
        /// Builds the page's list. used adds up Have over all items; needUrl asks the page to send
        /// the link again, and only done items get a playable URL.
        /// </summary>
        private object DlList()
        {
            DlLoad();
            List<object> items = new List<object>();
            long used = 0;
            lock (dlGate)
            {
                foreach (DlItem it in dlItems.Values)
                {
                    used += it.Have;
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    d["id"] = it.Id; d["title"] = it.Title; d["sub"] = it.Sub;
                    d["kind"] = it.Kind; d["ext"] = it.Ext; d["dur"] = it.Dur; d["meta"] = it.Meta; d["at"] = it.At;
                    d["state"] = it.State; d["wanted"] = it.Wanted;
                    d["have"] = it.Have; d["size"] = it.Size; d["speed"] = it.Speed;
                    if (it.Why != null) d["why"] = it.Why;
                    if (it.Status != 0) d["status"] = it.Status;
                    d["needUrl"] = it.Wanted && it.State != "done" && !dlLinks.ContainsKey(it.Id);
                    // The URL carries this run's token and the item's hash, never its id; the file
                    // name only carries the extension for the player.
                    if (it.State == "done") d["url"] = "/dl/" + dlToken + "/" + DlHash(it.Id) + "/file." + it.Ext;
                    items.Add(d);
                }
            }
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["items"] = items; o["free"] = DlFree(); o["used"] = used;
            return o;
        }
        /// <summary>
        /// Handles "list", "start", "resume", "pause" and "delete"; any other op, or an id that is
        /// empty or longer than 200 characters, answers 400.
        /// </summary>
        private void ApiDownloads(Ctx c)
        {
            Dictionary<string, object> b = ReadJson(c.Request);
            if (b == null) { SendJson(c, 400, Error("Bad request")); return; }
            string op = Str(b, "do"), id = Str(b, "id");
            if (op == "list") { SendJson(c, 200, DlList()); return; }
            if (string.IsNullOrEmpty(id) || id.Length > 200) { SendJson(c, 400, Error("Bad request")); return; }
            DlLoad();
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;
            if (op == "start" || op == "resume")
            { // the link comes from the signed-in page
                // The download URL must be absolute http or https and must not point back at this
                // service.
                Uri u = ParseHttpUrl(Str(b, "url"));
                if (u == null || IsSelf(u)) { SendJson(c, 400, Error("Bad request")); return; }
                // The user agent comes from the page's X-KTV-UA header or the default, and is kept
                // with the URL for every later request of this item.
                string[] link = new[] { u.AbsoluteUri, UserAgentOf(c.Request, null) };
                DlItem it;
                lock (dlGate)
                {
                    dlItems.TryGetValue(id, out it);
                    if (op == "resume" && it == null) { SendJson(c, 404, Error("Not found")); return; }
                    if (op == "start" && it == null)
                    {
                        string kind = Str(b, "kind"), ext = Str(b, "ext");
                        object meta;
                        b.TryGetValue("meta", out meta);
                        // A new item needs kind "vod" or "ep", a valid extension, and meta no
                        // longer than 16 KB once serialized.
                        if ((kind != "vod" && kind != "ep") || ext == null || !DlExt.IsMatch(ext) ||
                            new JavaScriptSerializer().Serialize(meta).Length > 16 * 1024)
                        { SendJson(c, 400, Error("Bad request")); return; }
                        it = new DlItem();
                        it.Id = id; it.Title = Cut(Str(b, "title")); it.Sub = Cut(Str(b, "sub"));
                        it.Kind = kind; it.Ext = ext; it.Dur = DlLong(b, "dur"); it.Meta = meta; it.At = DlNow();
                        byte[] nonce = new byte[16];
                        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
                        // 16 random bytes stored as 32 lowercase hex characters; DlHex turns them
                        // back into the CTR nonce.
                        it.Nonce = BitConverter.ToString(nonce).Replace("-", "").ToLowerInvariant();
                        dlItems[id] = it;
                    }
                    // Starting or resuming a finished item changes nothing and answers ok.
                    if (it.State == "done") { SendJson(c, 200, r); return; }
                    dlLinks[id] = link;
                    // An item that is not the one running is reset to queued and may start at
                    // once; the running one keeps going, and its new link serves the next request.
                    if (dlCurrent == null || !ReferenceEquals(dlCurrent.It, it)) { it.State = "queued"; it.NextAt = 0; }
                    it.Wanted = true; it.Fails = 0; it.Why = null; it.Status = 0;
                    DlKeep(it);
                }
                DlPump();
                SendJson(c, 200, r);
                return;
            }
            if (op == "pause" || op == "delete")
            {
                DlItem it;
                bool running;
                lock (dlGate)
                {
                    if (!dlItems.TryGetValue(id, out it)) { SendJson(c, 404, Error("Not found")); return; }
                    // If the item is running, the stop goes to the live job and the worker does
                    // the rest in its finally block.
                    running = dlCurrent != null && ReferenceEquals(dlCurrent.It, it);
                    if (running) DlMark(dlCurrent, op);
                    // Delete takes the item out of dlItems at once, so lists no longer show it;
                    // its files go now if idle, or when the worker ends.
                    if (op == "delete") dlItems.Remove(id);
                    dlLinks.Remove(id);
                    if (op == "pause")
                    {
                        // Pausing a finished item is a no-op, though its stored link was already
                        // dropped above.
                        if (it.State == "done") { SendJson(c, 200, r); return; }
                        it.Wanted = false;
                        if (!running) { it.State = "paused"; it.Speed = 0; DlKeep(it); }
                    }
                    else if (!running) DlDeleteFiles(it);
                }
                if (running) DlStopCurrent(op); // may take a moment; the worker cleans up
                DlPump();
                SendJson(c, 200, r);
                return;
            }
            SendJson(c, 400, Error("Bad request"));
        }
        /// <summary>
        /// Null becomes empty and text longer than 400 characters is cut to 400; titles and
        /// subtitles pass through here.
        /// </summary>
        private static string Cut(string s)
        {
            s = s ?? "";
            return s.Length <= 400 ? s : s.Substring(0, 400);
        }
        /// <summary>
        /// Serves a finished download to the player: the token and hash pick the item, one byte
        /// range is honoured, and the bytes are decrypted on the way out from the range's first
        /// byte.
        /// </summary>
        private void DlServe(Ctx c, string rawPath)
        {
            DlLoad();
            Match m = DlPath.Match(rawPath);
            DlItem it = null;
            // Items are found by comparing each one's hash with the path, one item at a time.
            if (m.Success && m.Groups[1].Value == dlToken)
                lock (dlGate)
                    foreach (DlItem x in dlItems.Values)
                        if (DlHash(x.Id) == m.Groups[2].Value) { it = x; break; }
            if (it == null || it.State != "done") { SendText(c, 404, "Not found"); return; }
            if (dlMaster == null) { SendText(c, 500, "Something went wrong"); return; }
            // Without a range the whole file goes out with 200; for an empty file to is -1 and the
            // length sent is 0.
            long size = it.Size, from = 0, to = size - 1;
            int code = 200;
            Match range = DlRange.Match((c.Request.Headers["Range"] ?? "").Trim());
            if (range.Success && (range.Groups[1].Length > 0 || range.Groups[2].Length > 0))
            {
                // A suffix range asks for the last N bytes. Example: size 1000 and "bytes=-300"
                // give from 700 and to 999.
                if (range.Groups[1].Length == 0)
                    from = Math.Max(0, size - long.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture));
                else
                {
                    from = long.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture);
                    // The end is clamped to the last byte. Example: size 1000 and "bytes=100-5000"
                    // give a 206 with "bytes 100-999/1000".
                    if (range.Groups[2].Length > 0) to = Math.Min(to, long.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture));
                }
                // a range outside the file is answered with the length
                if (from >= size || from > to)
                {
                    c.Response.Headers["Content-Range"] = "bytes */" + size.ToString(CultureInfo.InvariantCulture);
                    Send(c, 416, TextType, new byte[0], null);
                    return;
                }
                code = 206;
            }
            // FileShare.Delete lets a delete request remove the file while it is being served.
            using (FileStream f = new FileStream(DlFile(it, "data"), FileMode.Open, FileAccess.Read,
                                                 FileShare.ReadWrite | FileShare.Delete))
            using (DlCtr ctr = new DlCtr(DlKeyOf(it), DlHex(it.Nonce), from))
            {
                f.Position = from;
                try
                {
                    // Any failure while starting the response means the page went away.
                    Begin(c, code, MediaType(it.Ctype), to - from + 1);
                    c.Response.Headers["Accept-Ranges"] = "bytes";
                    c.Response.Headers["Cache-Control"] = "no-store";
                    if (code == 206)
                        c.Response.Headers["Content-Range"] = "bytes " + from.ToString(CultureInfo.InvariantCulture) + "-" + to.ToString(CultureInfo.InvariantCulture) + "/" + size.ToString(CultureInfo.InvariantCulture);
                }
                catch (PageGone) { throw; }
                catch { throw new PageGone(); }
                byte[] buf = new byte[256 * 1024];
                long left = to - from + 1;
                while (left > 0)
                {
                    int n = f.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    // A data file shorter than its record drops the connection, so the player sees
                    // a broken transfer instead of a short complete one.
                    if (n <= 0) { Abort(c); return; }
                    ctr.Apply(buf, n);
                    Write(c, buf, n);
                    left -= n;
                }
                // Marked so Serve's error path aborts the connection instead of trying to send a
                // 500 after the body.
                c.HeadersSent = true;
            }
        }
        /// <summary>
        /// Stops new downloads from starting, then stops the running one with "close", which leaves
        /// it queued for the next run.
        /// </summary>
        private void DlClose()
        {
            lock (dlGate) { dlClosed = true; }
            DlStopCurrent("close");
        }

        // ------------------------------------------------------------------

        private static readonly Dictionary<string, string> StaticTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" }, { ".css", "text/css; charset=utf-8" },
            { ".js", "text/javascript; charset=utf-8" }, { ".mjs", "text/javascript; charset=utf-8" },
            { ".svg", "image/svg+xml" }, { ".png", "image/png" }, { ".ico", "image/x-icon" },
            { ".json", JsonType }, { ".map", JsonType }, { ".txt", TextType }
        };
        /// <summary>
        /// The only upstream headers copied onto relayed media responses besides the type, length
        /// and, for encoded bodies, Content-Encoding.
        /// </summary>
        private static readonly string[] PassHeaders = { "Content-Range", "Accept-Ranges", "Last-Modified", "ETag" };
        /// <summary>
        /// Statuses OpenUpstream follows, and only when a Location header is present.
        /// </summary>
        private static readonly HashSet<int> Redirects = new HashSet<int> { 301, 302, 303, 307, 308 };
        /// <summary>
        /// Reserved device names on Windows, with or without an extension; such static paths answer
        /// 404 without touching the file system.
        /// </summary>
        private static readonly Regex WindowsDevice = new Regex(@"^(con|prn|aux|nul|com\d|lpt\d)(\..*)?$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Zero-width and directional control characters, removed from pasted server addresses and
        /// links.
        /// </summary>
        private static readonly Regex Invisible = new Regex("[\u200B-\u200F\u202A-\u202E\u2060-\u2069\u061C\uFEFF]");
        /// <summary>
        /// Matches URI="…" and SERVER-URI="…" after a ':' or ',' inside #EXT tag lines; group 1
        /// keeps the separator and its spacing.
        /// </summary>
        private static readonly Regex UriAttribute = new Regex(@"([:,]\s*)(URI|SERVER-URI)=""([^""]*)""");
        /// <summary>
        /// Byte values a JSON text can begin with; an answer starting with anything else, such as
        /// '&lt;', is refused by RelayApi.
        /// </summary>
        private static readonly HashSet<int> JsonStart = new HashSet<int>
            { '{', '[', '"', '-', 't', 'f', 'n', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
        /// <summary>
        /// A non-public field of HttpWebResponse; null if the runtime has none, and ConnectedTo
        /// then returns null.
        /// </summary>
        private static readonly FieldInfo ConnectStreamField = typeof(HttpWebResponse).GetField("m_ConnectStream", Private);

        private readonly HttpListener listener;
        private readonly string appDir;
        private readonly Action<string> log;
        /// <summary>
        /// Increasing sequence for Entry.Seq, changed under gate.
        /// </summary>
        private long opened;
        /// <summary>
        /// Set once by AcceptLoop; while null, Watch does nothing and requests are cut only by
        /// their own timeouts.
        /// </summary>
        private volatile Disconnects disconnects;
        private bool triedDisconnects;
        /// <summary>
        /// Number of media relays in progress, changed with Interlocked and reported by /api/ping.
        /// </summary>
        private int streams;
        private volatile bool stopped;

        public int Port { get; private set; }

        public Updater Updates { get; set; }

        /// <summary>True once the buffer shows an MPEG-TS sync byte or enough
        /// text to tell whether it is a playlist.</summary>
        private static bool Sniffed(byte[] buf, int len)
        {
            // 0x47 as the first byte is taken as an MPEG-TS packet start.
            if (len > 0 && buf[0] == 0x47) return true;
            int p = SignificantAt(buf, len);
            // Enough bytes past the first non-whitespace one to compare against "#EXTM3U".
            return p >= 0 && len - p >= "#EXTM3U".Length;
        }

        private readonly object gate = new object();
        /// <summary>
        /// Media relays in progress; GiveWay looks here for older requests it may drop.
        /// </summary>
        private readonly List<Entry> open = new List<Entry>();
        /// <summary>
        /// Times of recent GiveWay uses, for its limit of four in ten seconds.
        /// </summary>
        private readonly List<DateTime> giveWays = new List<DateTime>();

        // A rewritten playlist, held briefly so that the address a redirect
        // sends the player on to can be answered with it.
        private sealed class Kept { public byte[] Body; public DateTime At; }
        /// <summary>
        /// Keyed by the /px path and query the redirect sends the player to, which TakePlaylist
        /// compares with the request's RawUrl.
        /// </summary>
        private readonly Dictionary<string, Kept> playlists = new Dictionary<string, Kept>(StringComparer.Ordinal);

        // One per request being relayed, so a page that goes away drops the
        // connection to the upstream server as well as its own.
        private readonly List<Link> links = new List<Link>();
        /// <summary>
        /// For each page connection id, the links of its requests in flight; PageLeft aborts them
        /// all when that connection closes.
        /// </summary>
        private readonly Dictionary<ulong, List<Link>> pages = new Dictionary<ulong, List<Link>>();

        // Loopback addresses that stand for a private or public server (see ClassAs).
        private readonly Dictionary<IPAddress, int> classAs = new Dictionary<IPAddress, int>();

        /// <summary>
        /// Process-wide settings that apply to every HttpWebRequest, not only to this relay's.
        /// </summary>
        static Relay()
        {
            // The default of two connections per server would serialise concurrent calls
            ServicePointManager.DefaultConnectionLimit = 64;
            // Expect: 100-continue and Nagle's algorithm add round trips and delays to small
            // requests; both are turned off, and no system proxy is used.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;
            WebRequest.DefaultWebProxy = null;
            int wt, wp; ThreadPool.GetMinThreads(out wt, out wp);
            // Each relayed request holds a pool thread for its whole life, so the minimum is
            // raised to 48 to start that many without waiting on the pool's gradual growth.
            ThreadPool.SetMinThreads(Math.Max(wt, 48), Math.Max(wp, 48));
        }

        private Relay(HttpListener listener, int port, string appDir, Action<string> log)
        {
            this.listener = listener;
            Port = port;
            // Full path with no trailing separator, so ServeStatic can test containment by prefix.
            this.appDir = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar);
            this.log = log;
        }

        /// <summary>
        /// Starts the server on the first of the ports that is free; a port
        /// already in use is skipped, and it throws if none is free.
        /// </summary>
        public static Relay Start(string appDir, int[] ports, Action<string> log)
        {
            Exception lastError = null;
            foreach (int port in ports)
            {
                HttpListener listener = new HttpListener();
                // Only the IPv4 loopback address is registered, so the service is never reachable
                // from another machine.
                listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
                // Writes to a page that went away throw, and the response helpers turn that into
                // PageGone.
                listener.IgnoreWriteExceptions = false;
                try { listener.Start(); }
                catch (HttpListenerException e)
                {
                    lastError = e;
                    listener.Close();
                    continue;
                }
                Relay r = new Relay(listener, port, appDir, log);
                new Thread(r.AcceptLoop) { IsBackground = true, Name = "MELVOTOR relay" }.Start();
                return r;
            }
            throw new IOException("No free port for MELVOTOR's player service" +
                (lastError != null ? " (" + lastError.Message + ")" : ""));
        }

        /// <summary>
        /// Accepts requests until Dispose and hands each to a pool thread. The disconnect watcher
        /// is set up once, after the first BeginGetContext has been issued.
        /// </summary>
        private void AcceptLoop()
        {
            while (!stopped)
            {
                IAsyncResult waiting;
                HttpListenerContext ctx;
                try
                {
                    waiting = listener.BeginGetContext(null, null);
                    if (!triedDisconnects)
                    {
                        triedDisconnects = true;
                        disconnects = Disconnects.For(listener, PageLeft);
                    }
                    ctx = listener.EndGetContext(waiting);
                }
                catch { if (stopped) break; continue; }
                // Serve handles its own errors; anything still escaping is swallowed so a pool
                // thread never dies from it.
                ThreadPool.QueueUserWorkItem(delegate(object _)
                {
                    try { Serve(ctx); }
                    catch { }
                });
            }
        }

        /// <summary>
        /// stopped is set first, so a link created during shutdown is aborted by NewLink itself;
        /// then all open links are cut, downloads closed and the listener stopped.
        /// </summary>
        public void Dispose()
        {
            stopped = true;
            Link[] all;
            // Copied under gate, because aborting runs callbacks outside the lock.
            lock (gate) { all = links.ToArray(); }
            foreach (Link l in all) l.Abort("ESHUTDOWN");
            DlClose();
            try { listener.Stop(); } catch { }
            try { listener.Close(); } catch { }
        }

        /// <summary>
        /// Wraps Handle: PageGone aborts the connection, other errors send a 500 if nothing was
        /// sent yet and abort otherwise, and finally closes the response unless it was aborted,
        /// then logs one line.
        /// </summary>
        private void Serve(HttpListenerContext hc)
        {
            Ctx c = new Ctx();
            c.Request = hc.Request;
            c.Response = hc.Response;
            DateTime start = DateTime.UtcNow;
            string method = hc.Request.HttpMethod;
            string rawPath = PathOf(hc.Request.RawUrl);
            ulong pageId;
            // pageId identifies the underlying page connection, used by Watch and PageLeft.
            c.HasConnection = Disconnects.ConnectionOf(hc.Request, out pageId);
            c.Connection = pageId;
            try
            {
                Handle(c, rawPath);
            }
            catch (PageGone)
            {
                Abort(c);
            }
            catch (Exception e)
            {
                // Logs only the error code or exception type, never a message that could hold a
                // URL or credentials.
                Log("error " + (e is UpError ? ((UpError)e).Code : e.GetType().Name));
                if (!c.HeadersSent) SendText(c, 500, "Something went wrong");
                else Abort(c);
            }
            finally
            {
                if (!c.Gone) try { c.Response.Close(); } catch { Abort(c); }
                // The path passes through LabelOf, so tokens and file names never reach the log.
                if (log != null)
                    Log(method + " " + LabelOf(rawPath) + " " + c.Status.ToString(CultureInfo.InvariantCulture) +
                        " " + ((int)(DateTime.UtcNow - start).TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + "ms" +
                        (c.Gone ? " (closed early)" : ""));
            }
        }

        /// <summary>
        /// Checks run in order: Host, path shape, OPTIONS, then routing. Px is set first so even a
        /// refusal on /px or /dl carries the sandbox headers.
        /// </summary>
        private void Handle(Ctx c, string rawPath)
        {
            c.Px = rawPath != null && (rawPath == "/px" ||
                rawPath.StartsWith("/px/", StringComparison.Ordinal) ||
                rawPath.StartsWith("/dl/", StringComparison.Ordinal));
            // Any other Host name is refused, even one that resolves to 127.0.0.1.
            if (!HostAllowed(c.Request.Headers["Host"])) { Deny(c); return; }
            if (rawPath == null) { SendText(c, 400, "Bad request"); return; }
            // OPTIONS is always refused, so no cross-origin preflight can succeed.
            if (c.Request.HttpMethod == "OPTIONS") { Deny(c); return; }

            if (rawPath.StartsWith("/api/", StringComparison.Ordinal))
            {
                // A page from this origin sends the header; any other page that
                // lands here cannot make it forward one of these.
                if (c.Request.Headers["X-KTV"] != "1" || CrossSite(c.Request)) { Deny(c); return; }
                RouteApi(c, rawPath);
                return;
            }

            if (c.Px)
            {
                // Streams are only handed to media requests from this origin,
                // never to a navigation or a picture.
                if (CrossSite(c.Request) || Navigation(c.Request) || Picture(c.Request)) { Deny(c); return; }
                if (c.Request.HttpMethod != "GET") { SendText(c, 405, "Method not allowed"); return; }
                if (rawPath.StartsWith("/dl/", StringComparison.Ordinal)) DlServe(c, rawPath);
                else ProxyMedia(c, rawPath);
                return;
            }

            ServeStatic(c, rawPath);
        }

        /// <summary>
        /// The part of the request target before any query or fragment.
        /// </summary>
        private static string PathOf(string url)
        {
            // An empty target or one not starting with '/', such as an absolute URL, gives null
            // and a 400.
            if (string.IsNullOrEmpty(url) || url[0] != '/') return null;
            int cut = url.IndexOfAny(new[] { '?', '#' });
            return cut < 0 ? url : url.Substring(0, cut);
        }

        private bool HostAllowed(string host)
        {
            string h = (host ?? "").ToLowerInvariant();
            string tail = ":" + Port.ToString(CultureInfo.InvariantCulture);
            return h == ("127.0.0.1" + tail) || h == ("localhost" + tail) || h == PageHost;
        }

        /// <summary>
        /// Sec-Fetch-Site other than same-origin or none marks a request that
        /// another site made.
        /// </summary>
        private static bool CrossSite(HttpListenerRequest req)
        {
            // A missing header, as sent by clients without fetch metadata, does not count as
            // cross-site.
            string site = (req.Headers["Sec-Fetch-Site"] ?? "").ToLowerInvariant();
            return site != "" && site != "same-origin" && site != "none";
        }

        private static bool Navigation(HttpListenerRequest req)
        {
            string mode = (req.Headers["Sec-Fetch-Mode"] ?? "").Trim().ToLowerInvariant();
            string dest = (req.Headers["Sec-Fetch-Dest"] ?? "").Trim().ToLowerInvariant();
            // Either the mode or the destination alone marks a navigation.
            return mode == "navigate" || mode == "nested-navigate" || NavigationDests.Contains(dest);
        }

        private static bool Picture(HttpListenerRequest req)
        {
            return (req.Headers["Sec-Fetch-Dest"] ?? "").Trim().ToLowerInvariant() == "image";
        }

        /// <summary>
        /// Sec-Fetch-Dest values of requests that would show the answer as a
        /// document or embedded frame.
        /// </summary>
        private static readonly HashSet<string> NavigationDests = new HashSet<string>(StringComparer.Ordinal)
            { "document", "iframe", "frame", "embed", "object", "fencedframe" };

        /// <summary>
        /// Types a browser could render as a document or run script from, including any "+xml"
        /// type; parameters after ';' are allowed.
        /// </summary>
        private static readonly Regex DocumentType =
            new Regex(@"^\s*(text/html|application/xhtml\+xml|image/svg\+xml|text/xml|application/xml|" +
                      @"text/xsl|multipart/x-mixed-replace|[\w.+-]+/[\w.-]+\+xml)\s*(;|$)", RegexOptions.IgnoreCase);

        /// <summary>
        /// A sandbox policy and nosniff on /px and /dl responses keep a relayed body opened
        /// directly in a tab from running script under this origin.
        /// </summary>
        private static void PxHeaders(Ctx c)
        {
            if (!c.Px) return;
            c.Response.Headers["Content-Security-Policy"] = "sandbox";
            c.Response.Headers["X-Content-Type-Options"] = "nosniff";
        }

        /// <summary>
        /// A body declared as HTML, XML, SVG or anything else that can run
        /// script is answered as opaque bytes, so it cannot run from this origin.
        /// </summary>
        private static string MediaType(string upstreamType)
        {
            // An empty type stays empty and the response then goes without a Content-Type.
            if (string.IsNullOrEmpty(upstreamType)) return upstreamType;
            return DocumentType.IsMatch(upstreamType) ? "application/octet-stream" : upstreamType;
        }

        /// <summary>
        /// Used to keep log labels short and to tell 405 from 404 for /api paths.
        /// </summary>
        private static readonly HashSet<string> ApiRoutes = new HashSet<string>
            { "/api/ping", "/api/xtream", "/api/fetch-text", "/api/vlc", "/api/update", "/api/downloads" };

        /// <summary>
        /// Reduces a path to a short label for the log. Example: "/px/…" gives "/px",
        /// "/css/app.css" gives "/css", an unknown /api path gives "/api/?", and "/" gives "/".
        /// </summary>
        private static string LabelOf(string rawPath)
        {
            if (rawPath == null) return "?";
            if (rawPath == "/px" || rawPath.StartsWith("/px/", StringComparison.Ordinal)) return "/px";
            if (rawPath.StartsWith("/dl/", StringComparison.Ordinal)) return "/dl";
            if (rawPath.StartsWith("/api/", StringComparison.Ordinal))
                return ApiRoutes.Contains(rawPath) ? rawPath : "/api/?";
            // Only the first segment is kept, cut to at most 40 safe characters, so file names
            // deeper down never show.
            string first = rawPath.Split('/')[1];
            return "/" + Regex.Match(first, "^[A-Za-z0-9_.-]{0,40}").Value;
        }

        private void Log(string line)
        {
            if (log == null) return;
            try { log(line); }
            catch { }
        }

        // ------------------------------------------------------------------
        // Response helpers
        // ------------------------------------------------------------------

        private void Send(Ctx c, int status, string type, byte[] body, string location)
        {
            // Once headers are out a new status cannot be sent, so the connection is dropped
            // instead.
            if (c.HeadersSent) { Abort(c); return; }
            c.Status = status;
            HttpListenerResponse r = c.Response;
            try
            {
                r.StatusCode = status;
                r.ContentType = type;
                r.Headers["Cache-Control"] = "no-cache";
                r.Headers["X-Content-Type-Options"] = "nosniff";
                PxHeaders(c);
                if (location != null) r.RedirectLocation = location;
                // The length is set before writing, so the page can tell a complete body from a
                // cut one.
                r.ContentLength64 = body.Length;
                c.HeadersSent = true;
                r.OutputStream.Write(body, 0, body.Length);
            }
            catch { throw new PageGone(); }
        }

        private void SendText(Ctx c, int status, string text)
        {
            Send(c, status, TextType, Encoding.UTF8.GetBytes(text), null);
        }

        private void SendJson(Ctx c, int status, object value)
        {
            Send(c, status, JsonType, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)), null);
        }

        private static Dictionary<string, object> Error(string message)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["error"] = message;
            return d;
        }

        private void Deny(Ctx c) { SendText(c, 403, "Forbidden"); }

        /// <summary>
        /// Gone tells Serve's finally not to close the response normally.
        /// </summary>
        private static void Abort(Ctx c)
        {
            c.Gone = true;
            try { c.Response.Abort(); } catch { }
        }

        /// <summary>A connection could not be closed cleanly; let it be read as a dropped one.</summary>
        private static void Cut(Ctx c)
        {
            Thread.Sleep(300);
            Abort(c);
        }

        /// <summary>Sends the start of a streamed response. length -1 means chunked.</summary>
        private void Begin(Ctx c, int status, string type, long length)
        {
            c.Status = status;
            HttpListenerResponse r = c.Response;
            r.StatusCode = status;
            if (type != null) r.ContentType = type;
            // Begin writes nothing; the headers leave with the first Write, which also sets
            // HeadersSent. A length of -1 means the size is unknown.
            if (length >= 0) r.ContentLength64 = length;
            else r.SendChunked = true;
            PxHeaders(c);
        }

        private void Write(Ctx c, byte[] buf, int count)
        {
            // An empty write is skipped, so an empty sniff buffer does not commit the headers.
            if (count <= 0) return;
            try
            {
                c.HeadersSent = true;
                c.Response.OutputStream.Write(buf, 0, count);
            }
            catch { throw new PageGone(); }
        }

        /// <summary>
        /// Registers a new link so Dispose can abort it.
        /// </summary>
        private Link NewLink()
        {
            Link link = new Link();
            lock (gate)
            {
                links.Add(link);
            }
            // A request that reaches here after Dispose must not be allowed to
            // open an upstream connection the shutdown loop will never see.
            if (stopped) link.Abort("ESHUTDOWN");
            return link;
        }

        private void Forget(Link l)
        {
            lock (gate) { links.Remove(l); }
        }

        private void Watch(Ctx c, Link link)
        {
            // Read once into a local because the field is volatile and set by another thread.
            Disconnects watcher = disconnects;
            if (watcher == null || !c.HasConnection) return;
            bool first;
            lock (gate)
            {
                List<Link> waiting;
                // Only the first link of a connection asks the watcher; later links join the list.
                // If the watcher declines, the entry is removed and the links rely on their own
                // timeouts.
                first = !pages.TryGetValue(c.Connection, out waiting);
                if (first)
                    pages[c.Connection] = waiting = new List<Link>();
                waiting.Add(link);
            }
            // Outside the lock: the watcher may call straight back into PageLeft.
            if (first && !watcher.Watch(c.Connection))
                lock (gate) { pages.Remove(c.Connection); }
        }

        /// <summary>
        /// Removes the link but leaves the possibly empty list, so the connection is not asked for
        /// again; PageLeft removes the entry.
        /// </summary>
        private void Unwatch(Ctx c, Link link)
        {
            if (!c.HasConnection) return;
            lock (gate)
            {
                List<Link> waiting;
                if (pages.TryGetValue(c.Connection, out waiting)) waiting.Remove(link);
            }
        }

        /// <summary>Cancels the requests of a page that closed its connection.</summary>
        private void PageLeft(ulong connection)
        {
            // Taken out under gate so a second notice finds nothing; the aborts run outside the
            // lock.
            List<Link> gone;
            lock (gate)
            {
                if (!pages.TryGetValue(connection, out gone)) return;
                pages.Remove(connection);
            }
            foreach (Link link in gone) link.Abort("ECLIENTGONE");
        }

        /// <param name="floor">
        /// Lowest address class a connection may reach (1 loopback, 2 private,
        /// 3 public). A redirect never lowers it below the class of the hop it
        /// came from.
        /// </param>
        private Hop OpenUpstream(Uri start, Head head, Link link, int timeoutMs, int readMs, int floor)
        {
            Uri target = start;
            int hops = 0;
            for (;;)
            {
                if (link.Reason != null) throw new UpError(link.Reason);
                if (IsSelf(target)) throw new UpError("ELOOP");
                Resolved addr = ResolveAllowed(target, floor, timeoutMs, link);
                int cls;
                HttpWebResponse res = RequestOnce(target, addr, head, link, timeoutMs, readMs, out cls);
                int status = (int)res.StatusCode;
                string location = res.Headers["Location"];
                if (!Redirects.Contains(status) || string.IsNullOrEmpty(location))
                    return new Hop { Response = res, FinalUrl = target, Class = cls, Hops = hops };

                try { res.Close(); } catch { }
                // hops counts redirects already followed, so five are followed and a sixth throws.
                if (hops >= MaxRedirects) throw new UpError("ETOOMANYREDIRECTS");
                Uri next;
                // A relative Location is resolved against the current address; the result must be
                // http or https.
                if (!Uri.TryCreate(target, location.Trim(), out next) || !IsHttp(next))
                    throw new UpError("EBADREDIRECT");
                // A redirect can raise the floor but never lower it.
                floor = Math.Max(floor, cls);
                target = next;
                hops++;
            }
        }

        private HttpWebResponse RequestOnce(Uri url, Resolved addr, Head head, Link link, int timeoutMs, int readMs, out int cls)
        {
            // Plain http is sent to each vetted address in turn, with the original host in the
            // Host header; https is sent by name so the certificate can match, and the address
            // actually reached is checked afterwards.
            bool tls = url.Scheme == Uri.UriSchemeHttps;
            int count = tls ? 1 : addr.List.Count;
            string failure = "ECONNREFUSED";
            for (int i = 0; i < count; i++)
            {
                Uri target = tls ? url : AtAddress(url, addr.List[i]);
                // Two attempts per address, the second only after a stale kept-alive connection
                // failed.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(target);
                    req.Method = "GET";
                    req.AllowAutoRedirect = false;
                    req.KeepAlive = true;
                    req.Proxy = null;
                    req.Timeout = timeoutMs;
                    req.ReadWriteTimeout = readMs;
                    req.AutomaticDecompression = DecompressionMethods.None;
                    req.UserAgent = head.UserAgent;
                    req.Accept = "*/*";
                    req.Headers["Accept-Encoding"] = head.AcceptEncoding;
                    // One connection group per floor, so a kept-alive connection
                    // opened under a lower floor is never reused under a higher one.
                    req.ConnectionGroupName = "f" + addr.Floor.ToString(CultureInfo.InvariantCulture);
                    if (!tls) req.Host = Authority(url); // TLS keeps the hostname so the certificate can match
                    string basic = BasicOf(url);
                    if (basic != null) req.Headers["Authorization"] = basic;
                    if (head.Referer != null) req.Referer = head.Referer;
                    AddRange(req, head.Range);
                    if (head.IfRange != null)
                        try { req.Headers["If-Range"] = head.IfRange; }
                        catch (ArgumentException) { }

                    link.Use(req);
                    HttpWebResponse res;
                    // An HTTP error status arrives as a WebException that carries a response; that
                    // response is used as a normal answer.
                    try { res = (HttpWebResponse)req.GetResponse(); }
                    catch (WebException e)
                    {
                        if (e.Response == null)
                        {
                            if (link.Reason != null) throw new UpError(link.Reason);
                            // A kept-alive connection the server had already closed is retried
                            // once on a fresh connection.
                            if (attempt == 0 && (e.Status == WebExceptionStatus.KeepAliveFailure
                                              || e.Status == WebExceptionStatus.ConnectionClosed)) continue;
                            failure = CodeOf(e);
                            break;
                        }
                        res = (HttpWebResponse)e.Response;
                    }
                    catch (Exception e)
                    {
                        if (link.Reason != null) throw new UpError(link.Reason);
                        // NotSupportedException comes from an address WebRequest cannot handle and
                        // is reported as a bad redirect.
                        failure = e is NotSupportedException ? "EBADREDIRECT" : "ERROR";
                        break;
                    }

                    link.Got(res);
                    // For https the connected address is read through reflection; if that gives
                    // null, the class is the highest among the vetted addresses, all of which
                    // already meet the floor.
                    IPAddress actual = tls ? ConnectedTo(res) : addr.List[i];
                    if (actual == null)
                    {
                        cls = 0;
                        foreach (IPAddress ip in addr.List) cls = Math.Max(cls, ClassOf(ip));
                    }
                    else
                    {
                        cls = ClassOf(actual);
                        // The address actually reached must itself be usable and at or above the
                        // floor, or the answer is thrown away with EBLOCKED.
                        if (cls == 0 || cls < addr.Floor)
                        {
                            try { res.Close(); } catch { }
                            throw new UpError("EBLOCKED");
                        }
                    }
                    return res;
                }
                // Only a refused connection or a timeout moves on to the next address; any other
                // failure ends the attempt.
                if (failure != "ECONNREFUSED" && failure != "ETIMEDOUT") break;
            }
            throw new UpError(failure);
        }

        /// <summary>
        /// user:password@host in the address is sent as a Basic Authorization header.
        /// </summary>
        private static string BasicOf(Uri url)
        {
            // Both parts are unescaped before encoding. Example: "user:p%40ss" sends Base64 of
            // "user:p@ss"; with no colon the password is empty.
            string info = url.UserInfo;
            if (string.IsNullOrEmpty(info)) return null;
            int colon = info.IndexOf(':');
            string user = Uri.UnescapeDataString(colon < 0 ? info : info.Substring(0, colon));
            string pass = colon < 0 ? "" : Uri.UnescapeDataString(info.Substring(colon + 1));
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
        }

        /// <summary>The URL with its host replaced by a vetted address. Used only for plain http.</summary>
        private static Uri AtAddress(Uri url, IPAddress ip)
        {
            // A scoped IPv6 address is written without its scope, since the literal goes into a
            // URL.
            IPAddress literal = ip;
            if (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.ScopeId != 0)
                literal = new IPAddress(ip.GetAddressBytes());
            string host = literal.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + literal + "]" : literal.ToString();
            return new Uri(url.Scheme + "://" + host + ":" + url.Port.ToString(CultureInfo.InvariantCulture) + url.PathAndQuery);
        }

        /// <summary>
        /// The Host header value: the port is added only when it is not the scheme's default.
        /// </summary>
        private static string Authority(Uri url)
        {
            return url.IsDefaultPort ? url.Host : url.Host + ":" + url.Port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Forwards one byte range from the player. Example: "bytes=100-" becomes AddRange(100),
        /// "bytes=-500" becomes AddRange(-500), and "bytes=-0" or a malformed value sends no Range
        /// at all.
        /// </summary>
        private static void AddRange(HttpWebRequest req, string range)
        {
            if (string.IsNullOrEmpty(range)) return;
            Match m = Regex.Match(range.Trim(), @"^bytes=(\d*)-(\d*)$");
            if (!m.Success) return;
            long from, to;
            bool hasFrom = long.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out from);
            bool hasTo = long.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out to);
            try
            {
                if (hasFrom && hasTo) req.AddRange(from, to);
                else if (hasFrom) req.AddRange(from);
                else if (hasTo && to > 0) req.AddRange(-to); // suffix range ("last N bytes")
            }
            catch (ArgumentException) { /* leave range out and let the server reject it */ }
        }

        /// <summary>
        /// Maps WebException status to the short codes ReachError turns into text.
        /// </summary>
        private static string CodeOf(WebException e)
        {
            switch (e.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return "ENOTFOUND";
                case WebExceptionStatus.ConnectFailure: return "ECONNREFUSED";
                case WebExceptionStatus.Timeout: return "ETIMEDOUT";
                case WebExceptionStatus.TrustFailure: return "CERT_UNTRUSTED";
                case WebExceptionStatus.SecureChannelFailure: return "ETLS";
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure: return "ECONNRESET";
                case WebExceptionStatus.ServerProtocolViolation: return "EPROTO";
                case WebExceptionStatus.RequestCanceled: return "ECANCELED";
                default: return "ERROR";
            }
        }

        // ------------------------------------------------------------------
        // Addresses
        // ------------------------------------------------------------------

        private Resolved ResolveAllowed(Uri url, int floor, int timeoutMs, Link link)
        {
            // DnsSafeHost drops the brackets of an IPv6 literal so TryParse can read it.
            string host = url.DnsSafeHost;
            IPAddress[] all;
            IPAddress literal;
            if (IPAddress.TryParse(host, out literal))
            {
                all = new[] { literal };
            }
            else
            {
                IAsyncResult r = Dns.BeginGetHostAddresses(host, null, null);
                // The lookup is waited on for at most timeoutMs; on a timeout it keeps running in
                // the background and its result is ignored.
                if (!r.AsyncWaitHandle.WaitOne(timeoutMs)) throw new UpError("ETIMEDOUT");
                try { all = Dns.EndGetHostAddresses(r); }
                catch (SocketException) { throw new UpError("ENOTFOUND"); }
                catch (ArgumentException) { throw new UpError("ENOTFOUND"); }
            }
            if (link.Reason != null) throw new UpError(link.Reason);

            Resolved ok = new Resolved();
            ok.List = new List<IPAddress>();
            ok.Floor = floor;
            bool filteredOut = false;
            foreach (IPAddress ip in all)
            {
                int cls = ClassOf(ip);
                // Any loopback address on this relay's own port ends the request with ELOOP, even
                // if other addresses are usable.
                if (cls == 1 && url.Port == Port) throw new UpError("ELOOP");
                // Class 0 addresses are never used, and addresses below the floor are dropped.
                if (cls == 0 || cls < floor) { filteredOut = true; continue; }
                ok.List.Add(ip);
            }
            // EBLOCKED when addresses existed but all were dropped, ENOTFOUND when the lookup gave
            // none.
            if (ok.List.Count == 0) throw new UpError(filteredOut ? "EBLOCKED" : "ENOTFOUND");
            return ok;
        }

        /// <summary>
        /// Follows non-public fields from the response to its connection to the server address; any
        /// failure along the way gives null.
        /// </summary>
        private static IPAddress ConnectedTo(HttpWebResponse r)
        {
            try
            {
                object stream = ConnectStreamField != null ? ConnectStreamField.GetValue(r) : null;
                object conn = stream != null ? FieldOf(stream, "m_Connection") : null;
                return conn != null ? FieldOf(conn, "m_ServerAddress") as IPAddress : null;
            }
            catch { return null; }
        }

        private static object FieldOf(object o, string name)
        {
            // Walks the base types, since DeclaredOnly finds a field only on the type that
            // declares it.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Private | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(o);
            }
            return null;
        }

        /// <summary>Lets a loopback address count as a private (2) or public (3) one.</summary>
        public void ClassAs(IPAddress ip, int cls)
        {
            // Only loopback addresses can be reclassified, and only as 2 or 3; a scoped IPv6
            // address is ignored.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.ScopeId != 0) return;
            if (AddressClass(ip) != 1 || cls < 2 || cls > 3) return;
            lock (classAs) classAs[ip] = cls;
        }

        private int ClassOf(IPAddress ip)
        {
            // Normalised the same way as ClassAs stores its keys, so a mapped or scoped form of an
            // address finds its entry.
            IPAddress key = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
            if (key.AddressFamily == AddressFamily.InterNetworkV6 && key.ScopeId != 0)
                key = new IPAddress(key.GetAddressBytes());
            lock (classAs)
            {
                int cls;
                if (classAs.Count > 0 && classAs.TryGetValue(key, out cls)) return cls;
            }
            return AddressClass(ip);
        }

        public static int AddressClass(IPAddress ip)
        {
            // 0 means never used, 1 loopback, 2 private or shared, 3 public; IPv4-mapped IPv6
            // addresses are judged as IPv4.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            byte[] b = ip.GetAddressBytes();
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (ip.Equals(IPAddress.IPv6Any)) return 0;
                if (ip.Equals(IPAddress.IPv6Loopback)) return 1;
                if (ip.IsIPv6LinkLocal || ip.IsIPv6Multicast) return 0;
                // (b[0] & 0xfe) == 0xfc covers fc00::/7, the unique local range.
                if ((b[0] & 0xfe) == 0xfc) return 2;
                return 3;
            }
            if (ip.AddressFamily != AddressFamily.InterNetwork) return 0;
            int b0 = b[0], b1 = b[1];
            if (b0 == 0 || b0 >= 224) return 0;
            if (b0 == 169 && b1 == 254) return 0;
            if (b0 == 127) return 1;
            if (b0 == 10 || (b0 == 172 && b1 >= 16 && b1 <= 31) ||
                (b0 == 192 && b1 == 168) || (b0 == 100 && b1 >= 64 && b1 <= 127)) return 2;
            return 3;
        }

        private bool IsSelf(Uri url)
        {
            // A name-level check made before any lookup; ResolveAllowed also catches names that
            // resolve to loopback on this port.
            string host = url.DnsSafeHost.ToLowerInvariant();
            bool loopback = host == "localhost" || host == "::1" || host == "0.0.0.0" || host.StartsWith("127.", StringComparison.Ordinal);
            return loopback && url.Port == Port;
        }

        private static bool IsHttp(Uri url)
        {
            // Absolute http or https with a non-empty host; other schemes and relative forms are
            // refused.
            return url.IsAbsoluteUri && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps) && url.Host.Length > 0;
        }

        private static Uri ParseHttpUrl(string value)
        {
            // Whitespace-only input counts as empty and gives null.
            if (string.IsNullOrEmpty(value) || value.Trim().Length == 0) return null;
            Uri u;
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out u) || !IsHttp(u)) return null;
            return u;
        }

        private static string UserAgentOf(HttpListenerRequest req, string fromLink)
        {
            // Order of precedence: the token's user agent, then the page's X-KTV-UA header if
            // printable, then the default.
            if (!string.IsNullOrEmpty(fromLink)) return fromLink;
            string custom = req.Headers["X-KTV-UA"];
            if (custom != null)
            {
                string trimmed = custom.Trim();
                if (trimmed.Length > 0 && Printable(trimmed)) return trimmed;
            }
            return DefaultUserAgent;
        }

        /// <summary>Printable ASCII only, so a value cannot smuggle another header line.</summary>
        private static bool Printable(string s)
        {
            // One to 512 characters, each between space and tilde.
            if (s.Length == 0 || s.Length > 512) return false;
            foreach (char ch in s) if (ch < 0x20 || ch > 0x7e) return false;
            return true;
        }

        // ------------------------------------------------------------------
        // Response bodies and encodings
        // ------------------------------------------------------------------

        /// <summary>
        /// Counts the body against the declared length, so a dropped connection
        /// cannot pass as a complete answer.
        /// </summary>
        private static Stream BodyOf(HttpWebResponse up)
        {
            // The body is wrapped in Counted to catch early ends.
            int status = (int)up.StatusCode;
            bool chunked = (up.Headers["Transfer-Encoding"] ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
            // No length check for chunked bodies, statuses without a body, or a ContentLength of
            // -1, since then expected is -1.
            long expected = status < 200 || status == 204 || status == 304 || chunked ? -1 : up.ContentLength;
            return new Counted(up.GetResponseStream(), expected);
        }

        private static Stream Decoded(HttpWebResponse up, Stream raw)
        {
            // Used for /api answers and encoded playlists; media bodies pass through still
            // encoded.
            string enc = (up.Headers["Content-Encoding"] ?? "").Trim().ToLowerInvariant();
            if (enc.Length == 0 || enc == "identity") return raw;
            if (enc == "gzip" || enc == "x-gzip") return new GZipStream(raw, CompressionMode.Decompress);
            if (enc == "deflate")
            {
                // "deflate" may arrive with or without the zlib header. Peek for
                // it and feed the rest as-is.
                byte[] p = new byte[2];
                int n = ReadAtLeast(raw, p, 2);
                // A zlib header has compression method 8 in the low nibble of its first byte, and
                // the two bytes as one big-endian number divide by 31. Example: 0x78 0x9C is 30876
                // = 31 × 996. The two header bytes are then already consumed; otherwise they are
                // data and are put back in front.
                bool zlib = n == 2 && (p[0] & 0x0f) == 8 && (((p[0] << 8) | p[1]) % 31) == 0;
                Stream joined = zlib ? raw : new Prefixed(p, n, raw);
                return new DeflateStream(joined, CompressionMode.Decompress);
            }
            throw new UpError("EENCODING");
        }

        private static int ReadAtLeast(Stream s, byte[] buf, int want)
        {
            // Returns fewer than want only when the stream ends first.
            int have = 0;
            while (have < want)
            {
                int n = s.Read(buf, have, want - have);
                if (n <= 0) break;
                have += n;
            }
            return have;
        }

        private static string ReadCode(Exception e)
        {
            // Maps a read failure to a code: an UpError keeps its own code, and a bare IOException
            // counts as a timeout.
            if (e is UpError) return ((UpError)e).Code;
            if (e.InnerException is UpError) return ((UpError)e.InnerException).Code;
            if (e is InvalidDataException) return "Z_DATA_ERROR";
            WebException we = e as WebException ?? e.InnerException as WebException;
            if (we != null) return CodeOf(we);
            if (e is IOException) return "ETIMEDOUT";
            return "ECONNRESET";
        }

        private void Pump(Ctx c, Stream from, Link link)
        {
            // Copies until the upstream ends; read errors become an UpError with the link's reason
            // first, and write errors surface as PageGone from Write.
            byte[] buf = new byte[65536];
            for (;;)
            {
                int n;
                try { n = from.Read(buf, 0, buf.Length); }
                catch (Exception e)
                {
                    // A stream that stops being readable drops the connection,
                    // so the player does not see a clean end.
                    if (e is PageGone) throw;
                    // A link reason such as ECLIENTGONE or EGAVEWAY outranks the error the aborted
                    // read produced.
                    throw new UpError(link.Reason != null ? link.Reason : ReadCode(e));
                }
                if (n <= 0) return;
                Write(c, buf, n);
            }
        }

        // ------------------------------------------------------------------
        // Error text shown in the player. A code outside the known forms
        // reads as a connection failure.
        // ------------------------------------------------------------------
        private static readonly Regex ErrorCode = new Regex("^[A-Z][A-Z0-9_]{1,40}$");
        private static readonly HashSet<string> CertCodes = new HashSet<string> { "CERT_UNTRUSTED" };

        private static string ReachError(string code)
        {
            // A null or badly formed code becomes ERROR, so arbitrary text never reaches the
            // message.
            if (code == null || !ErrorCode.IsMatch(code)) code = "ERROR";
            if (code == "ETOOMANYREDIRECTS") return "Too many redirects";
            if (code == "EBADREDIRECT") return "The server redirected to an address that cannot be used";
            if (code == "ELOOP") return "That address points back at MELVOTOR";
            if (code == "EBLOCKED") return "The server pointed to an address MELVOTOR won't open";
            if (CertCodes.Contains(code)) return "The server's security certificate isn't valid (" + code + ")";
            if (code == "EENCODING") return "The server answered in a format MELVOTOR does not know";
            if (code == "ETOOBIG") return "The server sent far more than expected";
            if (code.StartsWith("Z_", StringComparison.Ordinal))
                return "The server's answer arrived damaged (" + code + ")";
            return "Can't reach the server (" + code + ")";
        }

        private static int FirstSignificantByte(byte[] buf, int len)
        {
            // Returns the byte value, or -1 when the buffer is empty or holds only a BOM and
            // whitespace.
            int i = len >= 3 && buf[0] == 0xef && buf[1] == 0xbb && buf[2] == 0xbf ? 3 : 0;
            for (; i < len; i++)
            {
                byte b = buf[i];
                if (b != 0x20 && b != 0x09 && b != 0x0a && b != 0x0d) return b;
            }
            return -1;
        }

        /// <summary>Index of the first non-whitespace byte, after any UTF-8 BOM; -1 if none.</summary>
        private static int SignificantAt(byte[] buf, int len)
        {
            // Same scan as FirstSignificantByte but returns the position instead of the byte.
            int i = len >= 3 && buf[0] == 0xef && buf[1] == 0xbb && buf[2] == 0xbf ? 3 : 0;
            for (; i < len; i++)
            {
                byte b = buf[i];
                if (b != 0x20 && b != 0x09 && b != 0x0a && b != 0x0d) return i;
            }
            return -1;
        }

        private static bool StartsWithM3u(byte[] buf, int len)
        {
            int i = len >= 3 && buf[0] == 0xef && buf[1] == 0xbb && buf[2] == 0xbf ? 3 : 0;
            while (i < len && (buf[i] == 0x20 || buf[i] == 0x09 || buf[i] == 0x0a || buf[i] == 0x0d)) i++;
            // The tag is compared case-sensitively.
            return len - i >= "#EXTM3U".Length && Encoding.ASCII.GetString(buf, i, 7) == "#EXTM3U";
        }

        // ------------------------------------------------------------------
        // API - JSON, UTF-8, every response carrying Cache-Control: no-cache
        // ------------------------------------------------------------------

        private void RouteApi(Ctx c, string rawPath)
        {
            // Matched exactly on method and path; the query was already cut off by PathOf.
            string key = c.Request.HttpMethod + " " + rawPath;

            if (key == "GET /api/ping")
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["ok"] = true;
                o["version"] = BuildInfo.Version;
                // Read with a volatile read because media relays change the count from other
                // threads.
                o["streams"] = Thread.VolatileRead(ref streams);
                SendJson(c, 200, o);
                return;
            }

            if (key == "POST /api/xtream")
            {
                ApiXtream(c);
                return;
            }

            if (key == "POST /api/fetch-text")
            {
                ApiFetchText(c);
                return;
            }

            if (key == "GET /api/vlc")
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                o["installed"] = Vlc.Find() != null;
                SendJson(c, 200, o);
                return;
            }

            if (key == "POST /api/vlc")
            {
                ApiVlc(c);
                return;
            }

            if (key == "POST /api/update") { ApiUpdate(c); return; }

            if (key == "POST /api/downloads") { ApiDownloads(c); return; }

            // A known route reached with a verb it does not support
            if (ApiRoutes.Contains(rawPath)) { SendJson(c, 405, Error("Method not allowed")); return; }

            // Any other /api path answers 404 as JSON.
            SendJson(c, 404, Error("Not found"));
        }

        private static Dictionary<string, object> ReadJson(HttpListenerRequest req)
        {
            try
            {
                // The body is read whole, in memory, up to MaxBody.
                MemoryStream ms = new MemoryStream();
                byte[] buf = new byte[8192];
                int n;
                while ((n = req.InputStream.Read(buf, 0, buf.Length)) > 0)
                {
                    // A body over the limit gives null, the same as malformed JSON.
                    if (ms.Length + n > MaxBody) return null;
                    ms.Write(buf, 0, n);
                }
                object o = new JavaScriptSerializer().DeserializeObject(
                    Encoding.UTF8.GetString(ms.ToArray()));
                // Valid JSON that is not an object, such as an array, also gives null.
                return o as Dictionary<string, object>;
            }
            catch { return null; }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // A present value that is not a string gives null too.
            if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
            return v as string;
        }

        private static string Enc(object value)
        {
            // %XX escapes, space -> %20, unreserved characters left alone
            string s = value == null ? "" :
                value is string ? (string)value :
                value is bool ? ((bool)value ? "true" : "false") :
                Convert.ToString(value, CultureInfo.InvariantCulture);
            return Uri.EscapeDataString(s);
        }

        public static string NormaliseServer(string input)
        {
            string v = Invisible.Replace(input ?? "", "").Trim();
            if (v.Length == 0) return "";
            v = Regex.Replace(v, "^(https?):/*", m => m.Groups[1].Value.ToLowerInvariant() + "://",
                              RegexOptions.IgnoreCase);
            if (!Regex.IsMatch(v, @"^[a-z][a-z0-9+.-]*://", RegexOptions.IgnoreCase)) v = "http://" + v;
            v = Regex.Replace(v, @"[?#].*$", "");
            v = v.TrimEnd('/');
            // A trailing player_api.php, get.php or /c is dropped so the base server address
            // remains.
            v = Regex.Replace(v, @"/(player_api\.php|get\.php|c)$", "", RegexOptions.IgnoreCase);
            return v.TrimEnd('/');
        }

        private void ApiXtream(Ctx c)
        {
            Dictionary<string, object> b = ReadJson(c.Request);
            if (b == null) { SendJson(c, 400, Error("Bad request")); return; }
            string server = NormaliseServer(Str(b, "server"));
            if (server.Length == 0) { SendJson(c, 400, Error("Server address is missing")); return; }
            Uri u = ParseHttpUrl(server);
            if (u == null) { SendJson(c, 400, Error("The server address must start with http:// or https://")); return; }
            if (IsSelf(u)) { SendJson(c, 400, Error(ReachError("ELOOP"))); return; }

            StringBuilder q = new StringBuilder();
            // username and password always come first; params with those names are skipped so they
            // can neither override nor repeat them.
            q.Append("username=").Append(Enc(Str(b, "username"))).Append("&password=").Append(Enc(Str(b, "password")));
            Dictionary<string, object> extra;
            object o;
            extra = b.TryGetValue("params", out o) ? o as Dictionary<string, object> : null;
            // Null parameter values are left out; others are escaped with Enc.
            if (extra != null)
                foreach (KeyValuePair<string, object> kv in extra)
                    if (kv.Value != null && kv.Key != "username" && kv.Key != "password")
                        q.Append('&').Append(Enc(kv.Key)).Append('=').Append(Enc(kv.Value));

            Uri target;
            // The assembled address must still form an absolute URI.
            if (!Uri.TryCreate(server + "/player_api.php?" + q, UriKind.Absolute, out target))
            {
                SendJson(c, 400, Error("The server address is not valid"));
                return;
            }

            RelayApi(c, target, ApiStartMs, ApiIdleMs, true);
        }

        private void ApiFetchText(Ctx c)
        {
            Dictionary<string, object> b = ReadJson(c.Request);
            // Invisible formatting characters are dropped before parsing
            string link = Str(b, "url");
            // Invisible characters are removed before parsing; a missing body or url gives the
            // same 400.
            Uri u = ParseHttpUrl(link == null ? null : Invisible.Replace(link, ""));
            if (u == null) { SendJson(c, 400, Error("The link must start with http:// or https://")); return; }
            if (IsSelf(u)) { SendJson(c, 400, Error(ReachError("ELOOP"))); return; }
            RelayApi(c, u, TextStartMs, TextIdleMs, false);
        }

        private void RelayApi(Ctx c, Uri url, int startMs, int idleMs, bool expectJson)
        {
            // The link is watched so closing the page cuts the upstream, and the timer ends the
            // whole relay after TotalMs.
            Link link = NewLink();
            Watch(c, link);
            Timer total = new Timer(delegate(object state) { link.Abort("ETIMEDOUT"); }, null, TotalMs, Timeout.Infinite);

            Head head = new Head();
            head.UserAgent = UserAgentOf(c.Request, null);
            head.AcceptEncoding = "gzip, deflate";

            try
            {
                Hop got = OpenUpstream(url, head, link, startMs, idleMs, 1);
                int status = (int)got.Response.StatusCode;
                // Any non-2xx answer, including a redirect without a Location, is not relayed: 4xx
                // and 5xx pass their status on and the rest become 502.
                if (status < 200 || status >= 300)
                {
                    link.Abort("EDONE");
                    SendJson(c, status >= 400 ? status : 502, Error("Server said " + status.ToString(CultureInfo.InvariantCulture)));
                    return;
                }

                Stream body;
                byte[] peeked = new byte[SniffMax];
                int have = 0;
                bool ended = false;
                try
                {
                    body = Decoded(got.Response, BodyOf(got.Response));
                    if (expectJson)
                    {
                        // Reads until a non-whitespace byte appears, the buffer fills or the body
                        // ends. Example: "\r\n  {" is accepted on the '{'.
                        while (have < peeked.Length && FirstSignificantByte(peeked, have) == -1)
                        {
                            int n = body.Read(peeked, have, peeked.Length - have);
                            if (n <= 0) { ended = true; break; }
                            have += n;
                        }
                        int first = FirstSignificantByte(peeked, have);
                        // -1, from an empty or all-whitespace start, is never in the set, so it is
                        // refused too.
                        if (!JsonStart.Contains(first))
                        {
                            link.Abort("EDONE");
                            SendJson(c, 502, Error(first == -1 ? "The server sent an empty answer" : "The server did not answer with data (is the address right?)"));
                            return;
                        }
                    }
                }
                catch (Exception e) { throw new UpError(link.Reason != null ? link.Reason : ReadCode(e)); }

                // Sent chunked because a decoded body's length is unknown.
                Begin(c, 200, expectJson ? JsonType : TextType, -1);
                // Begin sets neither of these headers, unlike Send.
                c.Response.Headers["Cache-Control"] = "no-cache";
                c.Response.Headers["X-Content-Type-Options"] = "nosniff";
                // For text fetches the page learns the address class of the server finally
                // reached.
                if (!expectJson) c.Response.Headers["X-KTV-Class"] = got.Class.ToString(CultureInfo.InvariantCulture);
                Write(c, peeked, have);
                if (!ended) Pump(c, body, link);
                c.HeadersSent = true;
                link.Finish();
            }
            catch (UpError e)
            {
                // Abort keeps an earlier reason, so a page that left is answered by dropping the
                // connection and a timeout keeps its own code.
                link.Abort(e.Code);
                // After part of the body was sent, Cut drops the connection so the page cannot
                // take the text as complete.
                if (link.Reason == "ECLIENTGONE") Abort(c);
                else if (c.HeadersSent) Cut(c);
                else SendJson(c, 502, Error(ReachError(link.Reason != null ? link.Reason : e.Code)));
            }
            catch (PageGone)
            {
                link.Abort("ECLIENTGONE");
                throw;
            }
            finally
            {
                total.Dispose();
                Unwatch(c, link);
                Forget(link);
            }
        }

        private void ApiVlc(Ctx c)
        {
            Dictionary<string, object> b = ReadJson(c.Request);
            // Only plain http(s) links are handed to VLC.
            Uri u = ParseHttpUrl(Str(b, "url"));
            if (u == null) { SendJson(c, 400, Error("Only http and https links can be opened")); return; }
            // ua and referer must be printable with no quotes or backslashes, or they are dropped.
            string ua = VlcOption(Str(b, "ua"));
            string referer = VlcOption(Str(b, "referer"));
            // A referer that is not an http or https URL is dropped rather than refused.
            if (referer != null && ParseHttpUrl(referer) == null) referer = null;
            string exe = Vlc.Find();
            if (exe == null) { SendJson(c, 404, Error("VLC is not installed")); return; }
            if (!Vlc.Open(exe, u, ua, referer)) { SendJson(c, 500, Error("Couldn't start VLC")); return; }
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["ok"] = true;
            SendJson(c, 200, o);
        }

        private void ApiUpdate(Ctx c)
        {
            Dictionary<string, object> b = ReadJson(c.Request);
            string action = Str(b, "action");
            if (action != "check" && action != "install")
            { SendJson(c, 400, Error("Unknown action")); return; }
            // Without an Updater the answer is state "unsupported" for either action.
            Updater u = Updates;
            SendJson(c, 200, u == null ? new Dictionary<string, object> { { "state", "unsupported" } } : u.Answer(action));
        }

        private static string VlcOption(string value)
        {
            if (value == null) return null;
            string v = value.Trim();
            // Null for values that fail Printable or hold '"' or '\\'; the trimmed value
            // otherwise.
            if (!Printable(v) || v.IndexOf('"') >= 0 || v.IndexOf('\\') >= 0) return null;
            return v;
        }

        // ------------------------------------------------------------------
        // Media - byte for byte, with only Range forwarded upstream
        // ------------------------------------------------------------------

        private void ProxyMedia(Ctx c, string rawPath)
        {
            // A playlist kept for the address it redirected the player to
            byte[] again = TakePlaylist(c.Request.RawUrl);
            if (again != null) { Send(c, 200, HlsType, again, null); return; }
            // Everything after "/px/" is joined into one token; "/px" alone or a path that never
            // ends its token gives "Bad link".
            string token = rawPath.Length > 4 ? JoinToken(rawPath.Substring(4)) : "";
            Token opt = token == null ? null : ParseToken(token);
            Uri url = opt == null ? null : opt.Url;
            if (url == null) { SendText(c, 400, "Bad link"); return; }
            if (!IsHttp(url)) { SendText(c, 400, "Only http and https links can be played"); return; }

            string raw = c.Request.RawUrl;
            string extra = raw.Substring(rawPath.Length);
            int hash = extra.IndexOf('#');
            if (hash >= 0) extra = extra.Substring(0, hash);
            if (extra.StartsWith("?", StringComparison.Ordinal)) extra = extra.Substring(1);
            if (extra.Length > 0)
            {
                string joined = url.GetLeftPart(UriPartial.Path) +
                    (url.Query.Length > 1 ? url.Query + "&" : "?") + extra;
                if (!Uri.TryCreate(joined, UriKind.Absolute, out url))
                { SendText(c, 400, "Bad link"); return; }
            }

            if (IsSelf(url)) { SendText(c, 400, ReachError("ELOOP")); return; }

            // Pictures do not hold back downloads; every other stream does.
            bool background = c.Request.Headers["X-KTV-Pic"] != "1";
            // May block until a running download has stopped and its rest time has passed.
            if (background) DlStreamOpened();
            // Counted from here until the finally block, whatever the outcome.
            Interlocked.Increment(ref streams);

            Link link = NewLink();
            Watch(c, link);
            // Registered in open so a later refused request to the same address or server can drop
            // this one.
            Entry entry = new Entry();
            entry.Href = url.AbsoluteUri;
            entry.Authority = url.Scheme + "://" + url.Host.ToLowerInvariant() + ":" + url.Port.ToString(CultureInfo.InvariantCulture);
            entry.Ctx = c;
            entry.Link = link;
            lock (gate)
            {
                // Seq grows with each media request, so GiveWay only ever drops older ones.
                entry.Seq = ++opened;
                open.Add(entry);
            }

            Head head = new Head();
            // Only the user agent, referer and range headers are forwarded; cookies and other page
            // headers are not.
            head.UserAgent = UserAgentOf(c.Request, opt.UserAgent);
            head.AcceptEncoding = "identity";
            // The token stores an empty string for no referer, which is sent as none.
            head.Referer = opt.Referer.Length > 0 ? opt.Referer : null;
            head.Range = c.Request.Headers["Range"];
            head.IfRange = c.Request.Headers["If-Range"];

            try
            {
                // The floor comes from the token, so an entry of a rewritten playlist cannot reach
                // a lower address class than the server its playlist came from.
                Hop got = OpenUpstream(url, head, link, ConnectMs, MediaIdleMs, opt.Floor);
                // A refusal while older requests to the same server are still
                // open is retried once after those are dropped.
                if (Refused.Contains((int)got.Response.StatusCode) && GiveWay(entry))
                {
                    // The refused answer is closed before the same link is used once more.
                    try { got.Response.Close(); } catch { }
                    got = OpenUpstream(url, head, link, ConnectMs, MediaIdleMs, opt.Floor);
                }
                ServeMedia(c, got, link, opt);
            }
            catch (UpError e)
            {
                // Abort sets the reason only if none is set, so an earlier give-way or page-gone
                // reason is kept.
                link.Abort(e.Code);
                // The reason outranks the exception
                if (link.Reason == "ECLIENTGONE" || link.Reason == "EGAVEWAY") Abort(c);
                else if (c.HeadersSent) Cut(c);
                else SendText(c, 502, ReachError(link.Reason ?? e.Code));
            }
            catch (PageGone)
            {
                link.Abort("ECLIENTGONE");
                throw;
            }
            finally
            {
                // Runs even after a failure: the counter, the open list, the watch and the link
                // are released, then downloads may resume.
                Interlocked.Decrement(ref streams);
                lock (gate) { open.Remove(entry); }
                Unwatch(c, link);
                Forget(link);
                if (background) DlStreamClosed();
            }
        }

        private void ServeMedia(Ctx c, Hop got, Link link, Token opt)
        {
            HttpWebResponse up = got.Response;
            // 4xx and 5xx answers are passed on with their status and a short text, not the
            // upstream body.
            int status = (int)up.StatusCode;
            if (status >= 400)
            {
                link.Abort("EDONE");
                SendText(c, status, "Server said " + status.ToString(CultureInfo.InvariantCulture));
                return;
            }
            // Lower-cased for the substring checks below; the original header is what gets
            // forwarded.
            string type = (up.Headers["Content-Type"] ?? "").ToLowerInvariant();
            string enc = (up.Headers["Content-Encoding"] ?? "").Trim().ToLowerInvariant();
            bool encoded = enc.Length > 0 && enc != "identity";
            // A body counts as a possible playlist by its type or by a final path ending in .m3u8.
            bool playlist = type.Contains("mpegurl") || got.FinalUrl.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);
            Token keep = new Token();
            // Options carried into every rewritten entry: the floor becomes the class actually
            // reached, and the user agent and referer stay as given.
            keep.Floor = got.Class;
            keep.UserAgent = opt.UserAgent;
            keep.Referer = opt.Referer;
            // An encoded playlist must be decoded before it can be rewritten; SendPlaylist then
            // insists on #EXTM3U.
            if (status == 200 && encoded && playlist)
            {
                Stream decoded;
                try { decoded = Decoded(up, BodyOf(up)); }
                catch (Exception e) { throw new UpError(link.Reason ?? ReadCode(e)); }
                SendPlaylist(c, decoded, link, null, 0, false, got, keep);
                return;
            }
            Stream body;
            try { body = BodyOf(up); }
            catch (Exception e) { throw new UpError(link.Reason ?? ReadCode(e)); }
            byte[] head = new byte[0];
            int have = 0;
            bool ended = false;
            // Only a full unencoded 200 answer is sniffed; a 206 or an encoded body goes straight
            // through.
            if (status == 200 && !encoded)
            {
                head = new byte[SniffMax];
                try
                {
                    // Reads until Sniffed can decide, the buffer fills or the body ends.
                    while (have < head.Length && !Sniffed(head, have))
                    {
                        int n = body.Read(head, have, head.Length - have);
                        if (n <= 0) { ended = true; break; }
                        have += n;
                    }
                }
                catch (Exception e) { throw new UpError(link.Reason ?? ReadCode(e)); }
                int first = FirstSignificantByte(head, have);
                // Treated as a playlist if it starts with #EXTM3U, or if it is declared mpegurl
                // and starts with something other than 'G' (0x47, a TS packet), '<' or nothing.
                if (StartsWithM3u(head, have) || (type.Contains("mpegurl") && first != 'G' && first != '<' && first != -1))
                {
                    SendPlaylist(c, body, link, head, have, ended, got, keep);
                    return;
                }
                // A page of HTML where a playlist was expected is refused with 502.
                if (playlist && first == '<')
                {
                    link.Abort("EDONE");
                    SendText(c, 502, "The server sent a web page instead of the stream");
                    return;
                }
            }
            // -1 when not announced, which Begin turns into a chunked response.
            long length = up.ContentLength;
            try
            {
                // Document types are sent as octet-stream so the body cannot be rendered as a
                // page.
                Begin(c, status, MediaType(up.Headers["Content-Type"]), length);
                c.Response.Headers["Cache-Control"] = "no-cache";
                foreach (string name in PassHeaders)
                {
                    string value = up.Headers[name];
                    if (value != null)
                        try { c.Response.Headers[name] = value; }
                        catch (ArgumentException) { }
                }
                // An encoded body is passed through as is, so the player decodes it.
                if (encoded) c.Response.Headers["Content-Encoding"] = up.Headers["Content-Encoding"];
            }
            catch (PageGone) { throw; }
            catch { throw new PageGone(); }
            Write(c, head, have);
            if (!ended) Pump(c, body, link);
            c.HeadersSent = true;
            link.Finish();
        }

        /// <summary>
        /// Statuses treated as a refusal that may come from too many open connections.
        /// </summary>
        private static readonly HashSet<int> Refused = new HashSet<int> { 403, 458, 509 };

        /// <summary>
        /// Drops older requests for the same address, or stalled ones to the
        /// same server, so a refused request can be tried again; at most four
        /// times in ten seconds.
        /// </summary>
        private bool GiveWay(Entry mine)
        {
            // Picks older entries for the same URL, or older ones to the same server that have
            // sent nothing yet or whose page already left.
            List<Entry> busy = new List<Entry>();
            lock (gate)
            {
                foreach (Entry e in open)
                    if (!ReferenceEquals(e, mine) && e.Seq < mine.Seq &&
                        (e.Href == mine.Href || (e.Authority == mine.Authority && (!e.Ctx.HeadersSent || e.Link.Reason == "ECLIENTGONE"))))
                        busy.Add(e);
                // With nothing to drop, the refusal is sent on to the player as it is.
                if (busy.Count == 0) return false;
                DateTime now = DateTime.UtcNow;
                // Uses older than 10 s are pruned first; if four remain, nothing is dropped.
                giveWays.RemoveAll(delegate(DateTime t) { return (now - t).TotalMilliseconds >= 10000; });
                if (giveWays.Count >= 4) return false;
                giveWays.Add(now);
            }
            foreach (Entry e in busy)
            {
                e.Link.Abort("EGAVEWAY");
                Abort(e.Ctx);
            }
            // Waits 300 ms before the caller retries; if this request was itself aborted
            // meanwhile, no retry happens.
            Thread.Sleep(300);
            return mine.Link.Reason == null;
        }

        /// <summary>Kept no longer than a redirect takes, so a random path cannot pile up here.</summary>
        private void KeepPlaylist(string key, byte[] body)
        {
            // Stale entries are pruned on every insert; a second playlist under the same key
            // replaces the first.
            lock (gate)
            {
                DateTime now = DateTime.UtcNow;
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, Kept> k in playlists)
                    if ((now - k.Value.At).TotalMilliseconds > PlaylistKeepMs) stale.Add(k.Key);
                foreach (string k in stale) playlists.Remove(k);
                Kept kept = new Kept();
                kept.Body = body;
                kept.At = now;
                playlists[key] = kept;
            }
        }

        private byte[] TakePlaylist(string key)
        {
            lock (gate)
            {
                // Each entry answers only once: it is removed when found, and if it has expired,
                // null is returned.
                if (key == null) return null;
                Kept kept;
                if (!playlists.TryGetValue(key, out kept)) return null;
                playlists.Remove(key);
                return (DateTime.UtcNow - kept.At).TotalMilliseconds <= PlaylistKeepMs ? kept.Body : null;
            }
        }

        private void SendPlaylist(Ctx c, Stream body, Link link, byte[] head, int have, bool ended, Hop got, Token keep)
        {
            // Reading the whole playlist is capped at PlaylistMs by aborting the link with
            // ETIMEDOUT.
            Timer total = new Timer(delegate(object state) { link.Abort("ETIMEDOUT"); }, null, PlaylistMs, Timeout.Infinite);
            byte[] data;
            try
            {
                MemoryStream ms = new MemoryStream();
                // With a sniffed head the body is already known to be a playlist; without one (a
                // decoded body) it must start with #EXTM3U.
                if (head != null)
                {
                    ms.Write(head, 0, have);
                    if (!ended) CopyLimited(body, ms);
                }
                else
                {
                    CopyLimited(body, ms);
                    // A body that does not start like a playlist is not passed on as one
                    byte[] first = ms.ToArray();
                    // ENOTPLAYLIST becomes a plain 502 below instead of a connection error.
                    if (!StartsWithM3u(first, first.Length)) throw new UpError("ENOTPLAYLIST");
                }
                data = ms.ToArray();
            }
            catch (UpError e)
            {
                if (e.Code != "ENOTPLAYLIST") throw new UpError(link.Reason != null ? link.Reason : e.Code);
                link.Abort("EDONE");
                SendText(c, 502, "The server did not send a playlist");
                return;
            }
            catch (Exception e) { throw new UpError(link.Reason != null ? link.Reason : ReadCode(e)); }
            finally { total.Dispose(); }
            // The upstream response is closed before rewriting, since the whole body is in memory.
            link.Finish();

            string text = Encoding.UTF8.GetString(data);
            // A BOM would otherwise sit in front of #EXTM3U in the rewritten text.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            byte[] inner = Encoding.UTF8.GetBytes(RewritePlaylist(text, got.FinalUrl, keep));

            if (got.Hops > 0)
            {
                // The player is sent on to the final address, where this
                // playlist waits for it, so its own notion of the playlist's
                // address matches the one the entries were resolved against.
                string live = PxPath(got.FinalUrl, TokenOptions(keep));
                KeepPlaylist(live, inner);
                // The Location is relative, so the player stays on this service.
                Send(c, 302, TextType, Encoding.UTF8.GetBytes("Moved"), live);
                return;
            }
            Send(c, 200, HlsType, inner, null);
        }

        private static void CopyLimited(Stream from, MemoryStream to)
        {
            byte[] buf = new byte[65536];
            int n;
            while ((n = from.Read(buf, 0, buf.Length)) > 0)
            {
                // The check comes before writing, so the buffer never grows past MaxPlaylist.
                if (to.Length + n > MaxPlaylist) throw new UpError("ETOOBIG");
                to.Write(buf, 0, n);
            }
        }

        /// <summary>
        /// Keeps every line of the playlist, changing only the addresses: entry
        /// lines and URI attributes of #EXT tags are sent through /px.
        /// </summary>
        private static string RewritePlaylist(string text, Uri finalUrl, Token opts)
        {
            string suffix = TokenOptions(opts);
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // A trailing CR is kept aside so CRLF playlists keep their line ends.
                string end = line.EndsWith("\r", StringComparison.Ordinal) ? "\r" : "";
                string body = end.Length > 0 ? line.Substring(0, line.Length - 1) : line;
                string next = body.Trim();
                // Blank lines stay as they are.
                if (next.Length == 0) continue;
                if (next[0] == '#')
                {
                    // Other comment lines are kept unchanged; only URI attributes inside #EXT tags
                    // are rewritten.
                    if (next.StartsWith("#EXT", StringComparison.Ordinal))
                    {
                        lines[i] = UriAttribute.Replace(body, delegate(Match m)
                        {
                            return m.Groups[1].Value + m.Groups[2].Value + "=\"" + ProxyUri(m.Groups[3].Value, finalUrl, suffix) + "\"";
                        }) + end;
                    }
                    continue;
                }
                // The trimmed entry replaces the line, so surrounding spaces on an entry line are
                // lost.
                lines[i] = ProxyUri(next, finalUrl, suffix) + end;
            }
            return string.Join("\n", lines);
        }

        private static string ProxyUri(string uri, Uri baseUrl, string suffix)
        {
            Uri u;
            // A reference that cannot be resolved against the playlist address is left as written.
            if (!Uri.TryCreate(baseUrl, uri, out u)) return uri;
            if (!IsHttp(u)) return uri; // data: and file: never reach the player
            return PxPath(u, suffix);
        }

        // ------------------------------------------------------------------
        // Tokens - base64url(target url) ["~f" floor] ["~u" user agent] ["~r" referer],
        //          split into pieces of 200 characters joined by "~/"
        // ------------------------------------------------------------------

        private static string PxPath(Uri url, string suffix)
        {
            // The token carries scheme, host and path; the query travels after the file name, so
            // ProxyMedia adds it back, with apostrophes escaped.
            string target = url.GetLeftPart(UriPartial.Path);
            return "/px/" + Pieces(B64Url(Encoding.UTF8.GetBytes(target)) + suffix) + FileSuffix(url) + url.Query.Replace("'", "%27");
        }

        private static string Pieces(string token)
        {
            // Example: a 450-character token becomes 200 + "~/" + 200 + "~/" + 50 characters.
            if (token.Length <= TokenPiece) return token;
            StringBuilder b = new StringBuilder(token.Length + token.Length / TokenPiece * 2);
            for (int i = 0; i < token.Length; i += TokenPiece)
            {
                if (i > 0) b.Append("~/");
                b.Append(token, i, Math.Min(TokenPiece, token.Length - i));
            }
            return b.ToString();
        }

        /// <summary>Joins the pieces of a token; null if the path ends inside one.</summary>
        private static string JoinToken(string afterPx)
        {
            // Segments ending in "~" continue the token and the first segment that does not ends
            // it; anything after, such as the file name, is ignored. Example: "AAA~/BBB/file.ts"
            // gives "AAABBB".
            StringBuilder b = new StringBuilder();
            foreach (string piece in afterPx.Split('/'))
            {
                if (piece.EndsWith("~", StringComparison.Ordinal)) b.Append(piece, 0, piece.Length - 1);
                else
                {
                    b.Append(piece);
                    return b.ToString();
                }
            }
            // Null when every segment ended in "~", so the token never ended.
            return null;
        }

        private static string TokenOptions(Token t)
        {
            string s = "";
            // Floor 1 is the default and is left out.
            if (t.Floor > 1) s += "~f" + t.Floor.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(t.UserAgent))
                s += "~u" + B64Url(Encoding.UTF8.GetBytes(t.UserAgent));
            if (!string.IsNullOrEmpty(t.Referer))
                s += "~r" + B64Url(Encoding.UTF8.GetBytes(t.Referer));
            return s;
        }

        private static string FileSuffix(Uri url)
        {
            string path = url.AbsolutePath;
            // The part after the last '/' of the path.
            string name = path.Substring(path.LastIndexOf('/') + 1);
            // The suffix only gives the player a name to show
            string s;
            try { s = Uri.UnescapeDataString(name); }
            catch { s = name; }
            // Example: "My%20Show.mp4" becomes "My_Show.mp4".
            s = Regex.Replace(s, "[^A-Za-z0-9_.-]", "_");
            // The last 64 characters are kept so the extension survives.
            if (s.Length > 64) s = s.Substring(s.Length - 64);
            return s.Length > 0 && s != "." && s != ".." ? "/" + s : "";
        }

        private static string B64Url(byte[] bytes)
        {
            // Standard Base64 with '+' and '/' swapped for '-' and '_' and the padding dropped.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromB64Url(string s)
        {
            string v = s.TrimEnd('=').Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length; a remainder of 1 cannot come from Base64 and
            // throws.
            switch (v.Length % 4)
            {
                case 2: v += "=="; break;
                case 3: v += "="; break;
                case 1: throw new FormatException();
            }
            return Convert.FromBase64String(v);
        }

        private static Token ParseToken(string segment)
        {
            string[] fields = (segment ?? "").Split('~');
            // The first field must be plain base64url; otherwise the token is refused before
            // decoding.
            if (!Regex.IsMatch(fields[0], @"^[A-Za-z0-9_-]+={0,2}$")) return null;
            Token opt = new Token();
            try
            {
                // Any absolute URI is accepted here; ProxyMedia then requires http or https.
                string addr = Encoding.UTF8.GetString(FromB64Url(fields[0]));
                Uri u;
                if (!Uri.TryCreate(addr, UriKind.Absolute, out u)) return null;
                opt.Url = u;
                for (int i = 1; i < fields.Length; i++)
                {
                    string field = fields[i];
                    // Each option is a letter followed by at least one character; anything
                    // malformed or unknown refuses the whole token.
                    if (field.Length < 2) return null;
                    char kind = field[0];
                    string value = field.Substring(1);
                    // Only 1 to 3 are valid floors; any other value falls to the final else and
                    // refuses the token.
                    if (kind == 'f' && Regex.IsMatch(value, "^[1-3]$"))
                        opt.Floor = value[0] - '0';
                    else if (kind == 'u' || kind == 'r')
                    {
                        if (!Regex.IsMatch(value, @"^[A-Za-z0-9_-]+$")) return null;
                        string decoded = Encoding.UTF8.GetString(FromB64Url(value));
                        // The decoded value must be printable ASCII, since it is sent as a header.
                        if (!Printable(decoded)) return null;
                        if (kind == 'u') opt.UserAgent = decoded.Trim();
                        else
                        {
                            // A referer travels to the upstream server, so it
                            // gets the same scheme check as the address
                            Uri r = ParseHttpUrl(decoded);
                            if (r == null) return null;
                            opt.Referer = r.AbsoluteUri;
                        }
                    }
                    else return null;
                }
            }
            catch (FormatException) { return null; } // Convert.FromBase64String
            catch (ArgumentException) { return null; } // UTF8Encoding.GetString
            return opt;
        }

        // ------------------------------------------------------------------
        // The app's own files
        // ------------------------------------------------------------------

        private void ServeStatic(Ctx c, string rawPath)
        {
            // Serves GET and HEAD only; HEAD gets the same headers and length without the body.
            string method = c.Request.HttpMethod;
            if (method != "GET" && method != "HEAD") { SendText(c, 405, "Method not allowed"); return; }
            string path;
            // The path is unescaped once, so %2e%2e and %2f are caught by the checks that follow.
            try { path = Uri.UnescapeDataString(rawPath); }
            catch { SendText(c, 400, "Bad request"); return; }
            // The root maps to index.html.
            if (path == "/") path = "/index.html";
            // ':' is refused so no drive letter or alternate data stream can be named.
            if (path.IndexOf('\0') >= 0 || path.IndexOf(':') >= 0) { Deny(c); return; }
            string file;
            try
            {
                // Leading slashes and backslashes are removed so Path.Combine cannot treat the
                // path as rooted.
                file = Path.GetFullPath(Path.Combine(appDir, path.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar)));
            }
            catch { Deny(c); return; }
            // The separator in the prefix keeps a sibling folder out. Example: appDir C:\app and
            // "/../app2/x" give C:\app2\x, which is refused.
            if (!file.StartsWith(appDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { Deny(c); return; }
            // Device names are checked on the final file name, extension included.
            if (WindowsDevice.IsMatch(Path.GetFileName(file))) { SendText(c, 404, "Not found"); return; }
            if (!File.Exists(file)) { SendText(c, 404, "Not found"); return; }
            byte[] data;
            try { data = File.ReadAllBytes(file); }
            catch { SendText(c, 404, "Not found"); return; }
            string type;
            // Unknown extensions are sent as octet-stream.
            if (!StaticTypes.TryGetValue(Path.GetExtension(file), out type)) type = "application/octet-stream";
            HttpListenerResponse r = c.Response;
            c.Status = 200;
            try
            {
                r.StatusCode = 200;
                r.ContentType = type;
                r.Headers["Cache-Control"] = "no-cache";
                r.Headers["X-Content-Type-Options"] = "nosniff";
                r.Headers["X-Frame-Options"] = "DENY";
                r.ContentLength64 = data.Length;
                c.HeadersSent = true;
                // For HEAD nothing is written, but the length header still states the file size.
                if (method == "GET") r.OutputStream.Write(data, 0, data.Length);
            }
            catch { throw new PageGone(); }
        }

        // ------------------------------------------------------------------
        // Types
        // ------------------------------------------------------------------

        private sealed class Ctx
        {
            public HttpListenerRequest Request;
            public HttpListenerResponse Response;
            /// <summary>
            /// True once any part of the response may have left; error paths then drop the
            /// connection instead of sending a new status.
            /// </summary>
            public bool HeadersSent;
            /// <summary>
            /// The response was aborted, so Serve's finally must not close it normally.
            /// </summary>
            public bool Gone;
            /// <summary>
            /// Set for /px and /dl paths; Send and Begin then add the sandbox headers.
            /// </summary>
            public bool Px;
            /// <summary>
            /// HasConnection says whether Connection holds a usable page connection id for Watch.
            /// </summary>
            public bool HasConnection;
            public ulong Connection;
            /// <summary>
            /// The status recorded for the log; 200 until a response sets it.
            /// </summary>
            public int Status = 200;
        }

        /// <summary>The page's side of the connection is gone.</summary>
        private sealed class PageGone : Exception
        {
        }

        private sealed class UpError : Exception
        {
            /// <summary>
            /// One of the short codes ReachError turns into a message.
            /// </summary>
            public readonly string Code;
            public UpError(string code) : base(code) { Code = code; }
        }

        /// <summary>The upstream request and response of one relayed request, so either can be cut.</summary>
        private sealed class Link
        {
            /// <summary>
            /// Guards req and res, which are set on the request thread and read by whoever aborts.
            /// </summary>
            private readonly object gate = new object();
            private HttpWebRequest req;
            private HttpWebResponse res;
            /// <summary>
            /// The first abort code wins; later ones leave it unchanged.
            /// </summary>
            public volatile string Reason;

            /// <summary>
            /// A request registered after an abort is killed at once, so its GetResponse fails
            /// instead of reaching the server.
            /// </summary>
            public void Use(HttpWebRequest r)
            {
                bool dead;
                lock (gate)
                {
                    req = r;
                    res = null;
                    dead = Reason != null;
                }
                if (dead) Kill();
            }

            public void Got(HttpWebResponse r)
            {
                lock (gate) { res = r; }
            }

            /// <summary>
            /// Records the reason, if it is the first, then aborts the request and closes the
            /// response.
            /// </summary>
            public void Abort(string code)
            {
                lock (gate)
                {
                    if (Reason == null) Reason = code;
                }
                Kill();
            }

            private void Kill()
            {
                // Copied under the lock and used outside it, so aborting never runs while holding
                // the gate.
                HttpWebRequest q;
                HttpWebResponse s;
                lock (gate) { q = req; s = res; }
                try { if (q != null) q.Abort(); } catch { }
                try { if (s != null) s.Close(); } catch { }
            }

            public void Finish()
            {
                // Closes the response without setting a reason, once the body has been relayed in
                // full.
                HttpWebResponse s;
                lock (gate) { s = res; }
                try { if (s != null) s.Close(); } catch { }
            }
        }

        private sealed class Head
        {
            /// <summary>
            /// Values for the upstream request; a null Referer, Range or IfRange is simply not
            /// sent.
            /// </summary>
            public string UserAgent;
            public string AcceptEncoding;
            public string Referer;
            public string Range;
            public string IfRange;
        }

        private sealed class Hop
        {
            /// <summary>
            /// The answer of the last hop, already checked against the floor.
            /// </summary>
            public HttpWebResponse Response;
            public Uri FinalUrl;
            /// <summary>
            /// Class of the address the last hop reached; Hops counts the redirects followed before
            /// it.
            /// </summary>
            public int Class;
            public int Hops;
        }

        private sealed class Resolved
        {
            /// <summary>
            /// Addresses of the host that passed the floor, in resolver order.
            /// </summary>
            public List<IPAddress> List;
            public int Floor;
        }

        private sealed class Entry
        {
            /// <summary>
            /// Href is the full target URL and Authority its scheme, lower-cased host and port, the
            /// two forms GiveWay compares.
            /// </summary>
            public string Href;
            public string Authority;
            /// <summary>
            /// Order in which media requests opened, from the opened counter.
            /// </summary>
            public long Seq;
            public Ctx Ctx;
            public Link Link;
        }

        private sealed class Token
        {
            /// <summary>
            /// Options decoded from a /px token; the defaults stand for a token with no options.
            /// </summary>
            public Uri Url;
            public int Floor = 1;
            public string UserAgent = "";
            public string Referer = "";
        }

        /// <summary>Fails a read that ends before the declared length.</summary>
        private sealed class Counted : Stream
        {
            private readonly Stream inner;
            private readonly long expected;
            /// <summary>
            /// Bytes read so far; compared with expected when the inner stream ends.
            /// </summary>
            private long got;

            public Counted(Stream inner, long expected)
            {
                this.inner = inner;
                this.expected = expected;
            }

            public override int Read(byte[] buffer, int offset, int n)
            {
                // A zero read before the announced length throws ECONNRESET; a request for zero
                // bytes never does.
                int read = inner.Read(buffer, offset, n);
                if (read > 0) got += read;
                else if (n > 0 && expected >= 0 && got < expected) throw new UpError("ECONNRESET");
                return read;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int n) { throw new NotSupportedException(); }

            /// <summary>
            /// Disposing the wrapper disposes the response stream it wraps.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing) inner.Dispose();
                base.Dispose(disposing);
            }
        }

        /// <summary>Bytes already read, followed by the rest of the stream.</summary>
        private sealed class Prefixed : Stream
        {
            private readonly byte[] head;
            private readonly int count;
            /// <summary>
            /// Position within head of the next byte to hand out.
            /// </summary>
            private int at;
            private readonly Stream rest;

            public Prefixed(byte[] head, int count, Stream rest)
            {
                this.head = head;
                this.count = count;
                this.rest = rest;
            }

            public override int Read(byte[] buffer, int offset, int n)
            {
                // The held bytes are returned first, possibly over several reads, and only then
                // does reading pass to the rest of the stream.
                if (at < count)
                {
                    int take = Math.Min(n, count - at);
                    Buffer.BlockCopy(head, at, buffer, offset, take);
                    at += take;
                    return take;
                }
                return rest.Read(buffer, offset, n);
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int n) { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                if (disposing) rest.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
