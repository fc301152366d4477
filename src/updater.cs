/*
 * Checks a signed release manifest and, on request, downloads, verifies and launches a newer
 * Windows build; it also finds and launches the VLC player. Requests come in through Answer, which
 * runs one job at a time. Check and Install both fetch the manifest with Open, which follows
 * redirects by hand, verify it in Read against the RSA key and compare dotted versions. Install
 * then streams the named file into a .part file, counting and hashing it, renames it, checks its
 * embedded file version and passes it to the start callback. A Deadline timer bounds every fetch
 * and aborts the watched request when the limit passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MelvoTor
{
    // Finds, downloads and starts a newer MELVOTOR.
    internal sealed class Updater
    {
        public const string App = "melvotor";
        public const string ReleaseUrl = "https://raw.githubusercontent.com/example-owner/QUAMEDOR-Apps/main/tv/latest.txt";
        public const string PublicPage = "https://github.com/example-owner/QUAMEDOR-Apps";
        /// <summary>
        /// Base64 big-endian modulus of the key that must sign the manifest; KeyFrom strips its
        /// leading zero bytes so the length check in Verifies matches real signatures.
        /// </summary>
        public const string ReleaseModulus = "tAymjmnD82lWzCoPcKJMYduUxTMTB0Nzfs4lv1FHtXjp+BJ+aMmRhh47cSvjsjnUhTJV6svFenn+C1LYDZtZ/X8GhvGxWmzEJUSnmDMaG1e5yQ5E1FJaxNqRaCqSlUB0S7RuvpUepyJ4BE52PjOjA4GVFD9gL+ZixEQBTievnUfHle+IZT4TwmYquYgA5Rqorie/Hm4oe52Iyx3PQ/QZ2ymEUJLcGSxgScJjfaLOiePnTqh3eApybqA4xkr7puEsqoaIva9YH+FX/wgnMVgGsNz8Z8/vY0y5RRudaYubCizYHXj4KjarK+YP9k0MS3pGQzr3zBXQbP5pv6MoBoOrXuQgFP3OAlhz3y8asUxKLTr43IoT6mzesftVF2ZjerY9Lu2jOxGS+UBgzu9MlgVgnUO5DDYRxPqv+CyQH+B4EZsCV9i0fKpnS2ywJDYVAdyoN32Xi02B4tjXudw+15aLB1JHGGY3jpogYPCGYMnYIFLJzlD5g4QvF7nJ7WlLfkcd";
        public const string ReleaseExponent = "AQAB";

        /// <summary>
        /// 16 KiB (16384 bytes); Fetch stops reading just past this, and Read refuses anything
        /// longer.
        /// </summary>
        public const int MaxManifest = 16 * 1024;
        /// <summary>
        /// 200 MiB (209,715,200 bytes), the largest size a file line may state.
        /// </summary>
        public const long MaxFile = 200L * 1024 * 1024;

        // The whole check has one deadline of its own; the download has a longer one.
        private const int CheckMs = 15000;
        /// <summary>
        /// Five minutes for the whole download, against fifteen seconds for a check.
        /// </summary>
        private const int DownloadMs = 300000;
        // Short enough that one stalled read on the download cannot outlast the deadline by much.
        private const int DownloadStepMs = 30000;
        /// <summary>
        /// Redirects followed before giving up; with 3, at most four requests are made per fetch.
        /// </summary>
        private const int MaxRedirects = 3;

        /// <summary>
        /// The only error text callers ever see, whether updating is off or anything inside failed.
        /// </summary>
        public const string CouldNot = "Could not check for updates. Check the internet and try again.";

        // Set to "1" to turn updating off.
        public const string OffSwitch = "MELVOTOR_UPDATE_OFF";

        /// <summary>
        /// Subfolder of the home folder where downloads are staged and later cleared.
        /// </summary>
        public const string Folder = "updates";

        /// <summary>
        /// Version of the running program, compared with the manifest and echoed in every answer.
        /// </summary>
        private readonly string version;
        private readonly Uri url;
        private readonly RSAParameters key;
        private readonly bool sandbox;
        private readonly string updatesDir;
        /// <summary>
        /// Callbacks supplied by the caller: whether this copy was installed (otherwise Install
        /// only points to the public page), and how to launch the new exe, which reports success.
        /// </summary>
        private readonly Func<bool> installed;
        private readonly Func<string, bool> start;
        /// <summary>
        /// Only ForThisApp sets this, from the off switch; once true, Answer refuses every request.
        /// </summary>
        private bool off;

        /// <summary>
        /// Guards running, the single job currently in progress.
        /// </summary>
        private readonly object gate = new object();
        private Job running;

        /// <summary>
        /// Win32 call; passing -1 (ASFW_ANY) lets any process bring its window to the front.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        private static extern bool AllowSetForegroundWindow(int processId);

        public Updater(string version, Uri url, RSAParameters key, bool sandbox, string updatesDir, Func<bool> installed, Func<string, bool> start)
        {
            this.version = version;
            this.url = url;
            this.key = key;
            this.sandbox = sandbox;
            this.updatesDir = updatesDir;
            this.installed = installed;
            this.start = start;
        }

        public Uri Address { get { return url; } }
        /// <summary>
        /// Base64 of the modulus as stored, that is without leading zeros, or an empty string when
        /// no modulus is set.
        /// </summary>
        public string KeyModulus { get { return key.Modulus != null ? Convert.ToBase64String(key.Modulus) : ""; } }
        public bool Sandbox { get { return sandbox; } }
        public bool Off { get { return off; } }

        public static Updater ForThisApp(string version, string home, Func<bool> installed)
        {
            // Any non-empty value of the test root variable turns on sandbox mode, which also lets
            // plain http through in Allowed.
            bool sandbox = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MELVOTOR_TEST_ROOT"));
            Uri url = new Uri(ReleaseUrl);
            RSAParameters key = KeyFrom(ReleaseModulus, ReleaseExponent);

            // Only inside the test root may the environment override the update address
            // and key; ordinary launches ignore these variables.
            if (sandbox)
            {
                // A URL override only counts when it parses as an absolute URI; otherwise the
                // release address stays.
                string envUrl = Environment.GetEnvironmentVariable("MELVOTOR_UPDATE_URL");
                Uri overrideUrl;
                if (!string.IsNullOrEmpty(envUrl) && Uri.TryCreate(envUrl, UriKind.Absolute, out overrideUrl))
                {
                    url = overrideUrl;
                }
                string envKey = Environment.GetEnvironmentVariable("MELVOTOR_UPDATE_KEY");
                // The override key is "modulus,exponent" in base64; comma > 0 needs a non-empty
                // modulus part, so ",AQAB" or a value with no comma is ignored.
                int comma = string.IsNullOrEmpty(envKey) ? -1 : envKey.IndexOf(',');
                if (comma > 0)
                {
                    try { key = KeyFrom(envKey.Substring(0, comma), envKey.Substring(comma + 1)); }
                    catch (FormatException) { /* malformed override key — keep the real key */ }
                }
            }
            // The object initializer sets off after the constructor has run, which is why off is
            // not readonly.
            return new Updater(version, url, key, sandbox, Path.Combine(home, Folder), installed, StartExe)
            {
                off = TurnedOff(Environment.GetEnvironmentVariable(OffSwitch))
            };
        }

        /// <summary>
        /// Only the exact text "1" counts; "true", " 1" or null leave updating on.
        /// </summary>
        public static bool TurnedOff(string value)
        {
            return value == "1";
        }

        /// <summary>
        /// Runs a "check" or "install" request and returns the answer as a dictionary holding a
        /// state, the version, the platform and, depending on the state, latest, note, page or
        /// error.
        /// </summary>
        public Dictionary<string, object> Answer(string action)
        {
            // Switched off, every action gets the same answer as a failed check, so the two cannot
            // be told apart.
            if (off)
            {
                Dictionary<string, object> a = Said("error");
                a["error"] = CouldNot;
                return a;
            }

            // A second click asking the same thing waits for the first and hears its answer.
            Job job;
            bool iAsked;
            // Loops until this caller either owns a new job or joins a job with the same action;
            // waiting on a different action and then retrying lets a later "install" run after a
            // "check" instead of getting the check's answer.
            while (true)
            {
                Job theirs;
                lock (gate)
                {
                    if (running == null)
                    {
                        running = new Job();
                        running.Action = action;
                        job = running;
                        iAsked = true;
                        break;
                    }
                    if (running.Action == action)
                    {
                        job = running;
                        iAsked = false;
                        break;
                    }
                    // A different ask waits its turn instead of borrowing another answer.
                    theirs = running;
                }
                // Waited on outside the lock so the running job can take the lock to clear itself.
                theirs.Done.WaitOne();
            }

            // A joiner does no work of its own: it blocks until the owner sets Done and returns
            // the same dictionary object.
            if (!iAsked)
            {
                job.Done.WaitOne();
                return job.Answer;
            }

            try
            {
                // Any action other than "install" is treated as a check.
                job.Answer = action == "install" ? Install() : Check();
            }
            catch (Exception) // never let the box see the internals
            {
                job.Answer = Said("error");
                job.Answer["error"] = CouldNot;
            }
            finally
            {
                // running is cleared before Done is set, so a woken waiter looping again finds the
                // slot free and can start its own job.
                lock (gate) { running = null; }
                job.Done.Set();
            }
            return job.Answer;
        }

        /// <summary>
        /// One request in flight; Answer is written once by the owner before Done is set, and only
        /// read afterwards.
        /// </summary>
        private sealed class Job
        {
            public string Action;
            public Dictionary<string, object> Answer;
            /// <summary>
            /// A manual-reset event stays signalled, so every joiner wakes, including ones that
            /// arrive after the job has finished.
            /// </summary>
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
        }

        /// <summary>
        /// Base of every answer; callers add keys to the returned new dictionary.
        /// </summary>
        private Dictionary<string, object> Said(string state)
        {
            Dictionary<string, object> a = new Dictionary<string, object>();
            a["state"] = state;
            a["version"] = version;
            a["platform"] = "windows";
            return a;
        }

        /// <summary>
        /// Fetches and verifies the manifest, then reports "available" with the new version and
        /// note, or "latest" when the manifest is not newer.
        /// </summary>
        private Dictionary<string, object> Check()
        {
            UpdateManifest manifest = Read(Fetch(url, sandbox), App, key);
            manifest.Source = url;
            // A manifest with only an Android line offers nothing to this build and counts as a
            // failure.
            if (manifest.Windows == null) throw new UpdateRefused("no windows line");
            // Example: manifest "2.4" against running "2.4.0" compares as 0, so the answer is
            // "latest".
            if (CompareVersions(manifest.Version, version) <= 0) return Said("latest");

            Dictionary<string, object> a = Said("available");
            a["latest"] = manifest.Version;
            a["note"] = manifest.Note;
            return a;
        }

        // Downloads the new engine, checks it and starts it.
        private Dictionary<string, object> Install()
        {
            // A copy that was not installed is not replaced; the caller gets the public page to
            // update by hand.
            if (!installed())
            {
                Dictionary<string, object> manual = Said("manual");
                manual["page"] = PublicPage;
                return manual;
            }

            // The manifest is fetched again rather than reused from an earlier check, so what gets
            // installed is whatever is signed right now.
            UpdateManifest manifest = Read(Fetch(url, sandbox), App, key);
            manifest.Source = url;
            if (manifest.Windows == null) throw new UpdateRefused("no windows line");
            if (CompareVersions(manifest.Version, version) <= 0) return Said("latest");

            // Download returns the final path only after size and SHA-256 match the signed line;
            // any mismatch throws.
            string exe = Download(manifest, manifest.Windows, updatesDir, sandbox);

            // The file must state the version the manifest promised, or it is deleted.
            if (!IsVersion(exe, manifest.Version))
            {
                try { File.Delete(exe); } catch (Exception) { }
                throw new UpdateRefused("the exe is not " + manifest.Version);
            }

            // A launcher returning false becomes the generic error in Answer.
            if (!start(exe)) throw new UpdateRefused("not started");

            Dictionary<string, object> a = Said("ready");
            a["latest"] = manifest.Version;
            return a;
        }

        // Clears updates\ in the background, leaving the file of the running process.
        public void CleanLater(string running)
        {
            // Cleans up leftovers from earlier updates; running is the path to keep, usually the
            // exe of the current process.
            string dir = updatesDir;
            new Thread(delegate()
            {
                // Up to 30 passes one second apart, since a just-exited process may still hold its
                // file for a short while.
                for (int i = 0; i < 30; i++)
                {
                    bool leftover = false;
                    try
                    {
                        if (!Directory.Exists(dir)) break;
                        foreach (string file in Directory.GetFiles(dir))
                        {
                            // The file in use is never deleted, so the folder cannot end empty
                            // while it is there.
                            if (SamePath(file, running)) continue;
                            try { File.Delete(file); }
                            catch (IOException) { leftover = true; }
                            catch (UnauthorizedAccessException) { leftover = true; }
                        }
                        // The folder is removed only when nothing else is in it, subfolders
                        // included; every pass ends the loop unless a delete failed.
                        if (!leftover)
                        {
                            if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                            break;
                        }
                    }
                    catch (Exception) { break; }
                    Thread.Sleep(1000);
                }
            }) { IsBackground = true }.Start();
        }

        // The file names its own version, and the file's own answer is compared.
        public static bool IsVersion(string exe, string version)
        {
            try
            {
                // Reads the FileVersion resource from the exe; a file without one gives null and
                // is refused.
                string file = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                // Both sides are checked first because CompareVersions parses parts with
                // long.Parse and would throw on other text.
                if (string.IsNullOrEmpty(file) || !FileVersionRule.IsMatch(file) || !VersionRule.IsMatch(version)) return false;
                return CompareVersions(file, version) == 0;
            }
            catch (Exception) { return false; }
        }

        // Full paths compared case-insensitively.
        internal static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Launches the exe from its own folder without waiting for it, and returns false on any
        /// failure to start.
        /// </summary>
        internal static bool StartExe(string exe)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(exe);
                info.UseShellExecute = false;
                info.WorkingDirectory = Path.GetDirectoryName(exe);
                // Called before starting, so the new process may take the foreground from this
                // one.
                AllowSetForegroundWindow(-1);
                // The Process handle is released at once; the started program keeps running.
                using (Process.Start(info)) { }
                return true;
            }
            catch (Exception) { return false; }
        }

        // ------------------------------------------------------------------
        // key
        // ------------------------------------------------------------------
        public static RSAParameters KeyFrom(string modulusB64, string exponentB64)
        {
            // Both parts are decoded from base64; bad base64 throws FormatException, which
            // ForThisApp catches for the override key.
            return new RSAParameters
            {
                Modulus = Unsigned(Convert.FromBase64String(modulusB64)),
                Exponent = Unsigned(Convert.FromBase64String(exponentB64)),
            };
        }

        /// <summary>
        /// Drops leading zero bytes but always keeps at least one byte: {0,0,5} becomes {5}, {0}
        /// stays {0}, and an array with no leading zero is returned as is.
        /// </summary>
        private static byte[] Unsigned(byte[] b)
        {
            int i = 0;
            while (i < b.Length - 1 && b[i] == 0) i++;
            if (i == 0) return b;
            byte[] r = new byte[b.Length - i];
            Array.Copy(b, i, r, 0, r.Length);
            return r;
        }

        // ------------------------------------------------------------------
        // manifest
        // ------------------------------------------------------------------
        private static readonly Regex VersionRule = new Regex(@"\A[0-9]{1,4}(\.[0-9]{1,4}){1,3}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// A file name starts with a letter or digit and holds at most 100 characters from letters,
        /// digits, dot, underscore and hyphen, so it can contain no slash.
        /// </summary>
        private static readonly Regex NameRule = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,99}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lowercase only, because Download compares the hash with Hex output, which is lowercase.
        /// </summary>
        private static readonly Regex Hex64Rule = new Regex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// At most ten digits, so long.Parse on a match cannot overflow.
        /// </summary>
        private static readonly Regex DigitsRule = new Regex(@"\A[0-9]{1,10}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Windows file versions: one to four parts of up to five digits each.
        /// </summary>
        private static readonly Regex FileVersionRule = new Regex(@"\A[0-9]{1,5}(\.[0-9]{1,5}){0,3}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Only a shape check; CanonicalBase64 also requires the text to round-trip.
        /// </summary>
        private static readonly Regex Base64Rule = new Regex(@"\A[A-Za-z0-9+/]+={0,2}\z", RegexOptions.CultureInvariant);

        // The body is verified against its signature first, and then every line is read;
        // a line without a name and a value, or a name given twice, refuses the whole file.
        public static UpdateManifest Read(byte[] bytes, string app, RSAParameters key)
        {
            // Also catches a Fetch that stopped one chunk past the limit.
            if (bytes == null || bytes.Length > MaxManifest) throw new UpdateRefused("too big");

            string text;
            // The decoder throws on invalid bytes, and the ArgumentException it throws is turned
            // into a refusal instead of decoding with replacement characters.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (ArgumentException) { throw new UpdateRefused("not UTF-8"); }
            // With no carriage returns allowed, the text has one line form, and lines end in a
            // single "\n".
            if (text.IndexOf('\r') >= 0) throw new UpdateRefused("carriage return");

            // The last "\nsig " marks the signature; example: "...note Fixes\nsig ABCD\n" gives a
            // body ending in "Fixes\n" and sig "ABCD".
            int cut = text.LastIndexOf("\nsig ", StringComparison.Ordinal);
            if (cut < 0) throw new UpdateRefused("no signature");
            // The body keeps the newline before "sig", and that is the exact text the signature
            // covers.
            string body = text.Substring(0, cut + 1);
            string sig = text.Substring(cut + 5);
            if (sig.EndsWith("\n", StringComparison.Ordinal)) sig = sig.Substring(0, sig.Length - 1);
            byte[] signature = CanonicalBase64(sig);
            if (signature == null) throw new UpdateRefused("signature not base64");
            // The body is encoded back to UTF-8; since decoding was strict, this gives back the
            // same bytes that were received.
            if (!Verifies(Encoding.UTF8.GetBytes(body), signature, key)) throw new UpdateRefused("bad signature");

            // The body's final newline is dropped first, so splitting gives no empty last line.
            string[] lines = body.Substring(0, body.Length - 1).Split('\n');
            // The header must be the first line exactly, with no trailing space.
            if (lines[0] != "QUAMEDOR-UPDATE 1") throw new UpdateRefused("not an update file");

            Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                // The name runs to the first space and the value is all the rest, spaces included,
                // so a note can be a sentence.
                int at = line.IndexOf(' ');
                // An empty line, a line with no space, or one that starts with a space all refuse
                // the file.
                if (at <= 0) throw new UpdateRefused("bad line");
                string name = line.Substring(0, at);
                if (h.ContainsKey(name)) throw new UpdateRefused("twice: " + name);
                h[name] = line.Substring(at + 1);
            }

            string statedApp;
            // A manifest signed for another app under the same key is refused.
            if (!h.TryGetValue("app", out statedApp) || statedApp != app) throw new UpdateRefused("another app");

            UpdateManifest m = new UpdateManifest();
            m.App = app;
            if (!h.TryGetValue("version", out m.Version) || !VersionRule.IsMatch(m.Version)) throw new UpdateRefused("bad version");
            if (!h.TryGetValue("date", out m.Date)) m.Date = "";
            if (!h.TryGetValue("note", out m.Note)) m.Note = "";
            // Date and note are optional and become "" when absent.
            if (m.Note.Length > 300) throw new UpdateRefused("note too long");

            string fileValue;
            // Each platform line is optional; an unknown name such as "mac" is accepted and
            // ignored.
            m.Windows = h.TryGetValue("windows", out fileValue) ? FileLine(fileValue, ".exe", false) : null;
            m.Android = h.TryGetValue("android", out fileValue) ? FileLine(fileValue, ".apk", true) : null;
            return m;
        }

        private static UpdateFile FileLine(string value, string ext, bool withCode)
        {
            // Windows lines are "name size sha256"; Android lines add a version code as a fourth
            // word. Double spaces create empty words and change the count.
            string[] w = value.Split(' ');
            if (w.Length != (withCode ? 4 : 3)) throw new UpdateRefused("bad file line");
            UpdateFile f = new UpdateFile();
            f.Name = w[0];
            // The extension is checked case-insensitively ("Melvo.EXE" passes), but the name is
            // kept exactly as written.
            if (!NameRule.IsMatch(f.Name) || !f.Name.ToLowerInvariant().EndsWith(ext, StringComparison.Ordinal)) throw new UpdateRefused("bad file name");
            if (!DigitsRule.IsMatch(w[1])) throw new UpdateRefused("bad size");
            // NumberStyles.None rejects signs and spaces; DigitsRule has already ensured only
            // digits.
            f.Size = long.Parse(w[1], NumberStyles.None, CultureInfo.InvariantCulture);
            if (f.Size < 1 || f.Size > MaxFile) throw new UpdateRefused("bad size");
            if (!Hex64Rule.IsMatch(w[2])) throw new UpdateRefused("bad sha256");
            f.Sha256 = w[2];
            if (withCode)
            {
                if (!DigitsRule.IsMatch(w[3])) throw new UpdateRefused("bad versionCode");
                f.VersionCode = long.Parse(w[3], NumberStyles.None, CultureInfo.InvariantCulture);
                // The version code must fit a positive 32-bit int, from 1 to 2147483647.
                if (f.VersionCode < 1 || f.VersionCode > int.MaxValue) throw new UpdateRefused("bad versionCode");
            }
            return f;
        }

        // Accepts only padded base64 without whitespace that encodes back to exactly
        // the same text, so one signature has one spelling.
        public static byte[] CanonicalBase64(string t)
        {
            // Unpadded text such as "QQ" passes the pattern but is not a multiple of four, so
            // FromBase64String throws and null is returned.
            if (t == null || !Base64Rule.IsMatch(t)) return null;
            byte[] r;
            try { r = Convert.FromBase64String(t); }
            catch (FormatException) { return null; }
            // Example: "QR==" decodes to the same single byte as "QQ==" but encodes back as
            // "QQ==", so it is refused.
            if (!string.Equals(Convert.ToBase64String(r), t, StringComparison.Ordinal)) return null;
            return r;
        }

        /// <summary>
        /// Checks an RSA PKCS#1 v1.5 signature over SHA-256 of the data; any error in the key or
        /// the check counts as not verified.
        /// </summary>
        private static bool Verifies(byte[] data, byte[] sig, RSAParameters key)
        {
            // A signature must be exactly as long as the modulus.
            if (key.Modulus == null || sig.Length != key.Modulus.Length) return false;
            try
            {
                using (RSACng rsa = new RSACng())
                {
                    rsa.ImportParameters(key);
                    return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
        }

        // ------------------------------------------------------------------
        // comparing
        //
        // Only dotted integers; missing parts count as 0.
        // ------------------------------------------------------------------
        public static int CompareVersions(string a, string b)
        {
            // Each part is parsed with long.Parse, so callers pass only digit-and-dot text; "1..2"
            // or "v1" would throw.
            string[] x = a.Split('.');
            string[] y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                // Parts compare as numbers, not text: "1.10" against "1.9" gives 1, and "2"
                // against "2.0.0" gives 0.
                long xi = i < x.Length ? long.Parse(x[i], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
                long yi = i < y.Length ? long.Parse(y[i], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
                if (xi != yi) return xi < yi ? -1 : 1;
            }
            return 0;
        }

        // ------------------------------------------------------------------
        // fetching
        // ------------------------------------------------------------------
        private static bool Allowed(Uri u, bool sandbox)
        {
            // Checked at every hop, so a redirect from https to http is refused unless in sandbox
            // mode.
            if (u == null || !u.IsAbsoluteUri) return false;
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            return sandbox && u.Scheme == Uri.UriSchemeHttp;
        }

        // Adds TLS 1.2 only if the protocol set has been restricted without it,
        // leaving the process unchanged where SystemDefault is in use.
        private static void EnsureTls12()
        {
            // SecurityProtocolType value 0 is SystemDefault; in that case the operating system
            // chooses and nothing is changed.
            SecurityProtocolType cur = ServicePointManager.SecurityProtocol;
            if (cur != 0 && (cur & SecurityProtocolType.Tls12) == 0)
                ServicePointManager.SecurityProtocol = cur | SecurityProtocolType.Tls12;
        }

        public static byte[] Fetch(Uri address, bool sandbox)
        {
            // The manifest fetch uses the fifteen-second check deadline.
            return Fetch(address, sandbox, CheckMs);
        }

        // The deadline is an absolute moment, checked by a timer and between reads.
        public static byte[] Fetch(Uri address, bool sandbox, int checkMs)
        {
            // The same moment bounds the timer, every hop in Open and every read below.
            DateTime until = DateTime.UtcNow.AddMilliseconds(checkMs);
            using (Deadline deadline = new Deadline(until, "the check took too long"))
            {
                try
                {
                    // CheckMs, not checkMs, is passed as the step limit; Open clamps each step to
                    // what is left of until anyway.
                    using (HttpWebResponse answer = Open(address, sandbox, CheckMs, until, deadline))
                    using (Stream body = answer.GetResponseStream())
                    {
                        MemoryStream ms = new MemoryStream();
                        byte[] chunk = new byte[8192];
                        int n;
                        while ((n = body.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            ms.Write(chunk, 0, n);
                            // Reading stops one chunk past the limit; the bytes are still
                            // returned, and Read refuses them as too big.
                            if (ms.Length > MaxManifest) break;
                            if (DateTime.UtcNow > until) throw deadline.TooSlow();
                        }
                        return ms.ToArray();
                    }
                }
                catch (WebException e) { if (deadline.Spent(e)) throw deadline.TooSlow(); throw; }
                catch (IOException e) { if (deadline.Spent(e)) throw deadline.TooSlow(); throw; }
            }
        }

        // Opens the address, following a few redirects by hand; every request gets
        // a timeout of one step, never more than what is left of the deadline.
        private static HttpWebResponse Open(Uri address, bool sandbox, int stepMs, DateTime until, Deadline deadline)
        {
            // Called on every fetch, so the protocol setting is corrected before the first
            // request.
            EnsureTls12();
            Uri current = address;
            for (int hop = 0; ; hop++)
            {
                if (!Allowed(current, sandbox)) throw new UpdateRefused("only https is fetched");
                // Time left is recomputed before each hop, so redirects share one deadline instead
                // of each getting a fresh one.
                double remaining = (until - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0) throw deadline.TooSlow();

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
                request.Method = "GET";
                // No proxy is used, not even the system one; the request goes straight to the
                // host.
                request.Proxy = null;
                request.AllowAutoRedirect = false;
                request.AutomaticDecompression = DecompressionMethods.None;
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                request.KeepAlive = false;
                // Example: stepMs 30000 with 12000.4 ms left gives 12000; with 0.3 ms left it
                // gives 1, because 0 would mean no wait.
                int step = (int)Math.Max(1, Math.Min(stepMs, remaining));
                request.Timeout = step;
                request.ReadWriteTimeout = step;

                // Registered before GetResponse so the timer can abort this request if it blocks.
                deadline.Watch(request);

                HttpWebResponse answer;
                try { answer = (HttpWebResponse)request.GetResponse(); }
                catch (WebException e)
                {
                    // Error statuses such as 404 or 3xx arrive as WebException carrying the
                    // response; only failures without a response are rethrown.
                    answer = e.Response as HttpWebResponse;
                    if (answer == null) throw;
                }

                int code = (int)answer.StatusCode;
                if (code == 200) return answer;

                string to = answer.Headers["Location"];
                answer.Close();
                // Any other code, a redirect without Location, or a redirect at hop 3 ends the
                // fetch as refused.
                bool redirect = code == 301 || code == 302 || code == 303 || code == 307 || code == 308;
                if (!redirect || string.IsNullOrEmpty(to) || hop >= MaxRedirects)
                    throw new UpdateRefused("answered " + code.ToString(CultureInfo.InvariantCulture));
                // A relative Location is resolved against the current address, then checked by
                // Allowed at the top of the loop.
                current = new Uri(current, to);
            }
        }

        // A file comes from beside the signed manifest, under a staging name, and
        // takes its own name only once size and hash agree.
        public static string Download(UpdateManifest m, UpdateFile f, string dir, bool sandbox)
        {
            return Download(m, f, dir, sandbox, DownloadMs, DownloadStepMs);
        }

        // The deadline spans the whole download, from the first request to the last byte;
        // each request still carries its own shorter step timeout.
        public static string Download(UpdateManifest m, UpdateFile f, string dir, bool sandbox, int downloadMs, int stepMs)
        {
            // Source is set by Check and Install from the manifest's address; a manifest straight
            // from Read has none.
            if (m.Source == null) throw new UpdateRefused("no address to fetch from");
            // Neither the bytes nor Content-Length are trusted: the size is counted as
            // it arrives and hashed as well.
            Uri address = new Uri(m.Source, f.Name);

            // Creates the staging folder if needed; it does nothing when it already exists.
            Directory.CreateDirectory(dir);
            // Bytes go to "name.exe.part", so a half-written file never has the final name.
            string part = Path.Combine(dir, f.Name + ".part");
            string finalExe = Path.Combine(dir, f.Name);
            DateTime until = DateTime.UtcNow.AddMilliseconds(downloadMs);
            bool done = false;
            Deadline deadline = new Deadline(until, "the download took too long");
            try
            {
                using (HttpWebResponse answer = Open(address, sandbox, stepMs, until, deadline))
                {
                    long headered = answer.ContentLength;
                    // ContentLength is -1 when the header is missing; a stated length that differs
                    // fails before any byte is written.
                    if (headered >= 0 && headered != f.Size) throw new UpdateRefused(headered > f.Size ? "longer than stated" : "shorter than stated");

                    long received = 0;
                    using (SHA256 sha = SHA256.Create())
                    {
                        using (Stream body = answer.GetResponseStream())
                        using (FileStream file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] chunk = new byte[65536];
                            int n;
                            while ((n = body.Read(chunk, 0, chunk.Length)) > 0)
                            {
                                received += n;
                                // Counting each chunk stops a server that sends more than the
                                // signed size, whether or not the header was given.
                                if (received > f.Size) throw new UpdateRefused("longer than stated");
                                sha.TransformBlock(chunk, 0, n, null, 0);
                                file.Write(chunk, 0, n);
                                if (DateTime.UtcNow > until) throw deadline.TooSlow();
                            }
                        }
                        // Completes the hash after the file stream has closed; sha.Hash is only
                        // valid after this call.
                        sha.TransformFinalBlock(new byte[0], 0, 0);

                        if (received != f.Size) throw new UpdateRefused("shorter than stated");
                        // Hex gives lowercase digits, matching the lowercase that Hex64Rule forces
                        // on the signed value.
                        if (Hex(sha.Hash) != f.Sha256) throw new UpdateRefused("sha256 differs");
                    }
                }

                // An earlier download of the same name is replaced; File.Move throws if the target
                // exists.
                if (File.Exists(finalExe)) File.Delete(finalExe);
                File.Move(part, finalExe);
                done = true;
                return finalExe;
            }
            catch (WebException e) { if (deadline.Spent(e)) throw deadline.TooSlow(); throw; }
            catch (IOException e) { if (deadline.Spent(e)) throw deadline.TooSlow(); throw; }
            finally
            {
                deadline.Dispose();
                // On any failure, the .part file is removed; errors while deleting are ignored so
                // they do not hide the first exception.
                if (!done)
                {
                    try { if (File.Exists(part)) File.Delete(part); }
                    catch (Exception) { }
                }
            }
        }

        // One wall-clock limit for a remote request or download. A timer rings when the
        // limit passes and aborts the request being watched.
        private sealed class Deadline : IDisposable
        {
            /// <summary>
            /// A timeout counts as the deadline's when it strikes within this many milliseconds of
            /// the limit.
            /// </summary>
            private const int EndSlackMs = 1000;

            private readonly Timer alarm;
            private readonly DateTime until;
            private readonly string tooSlow;
            /// <summary>
            /// Volatile because the timer thread reads current and writes passed while the fetching
            /// thread works.
            /// </summary>
            private volatile HttpWebRequest current;
            private volatile bool passed;

            public Deadline(DateTime until, string tooSlow)
            {
                this.until = until;
                this.tooSlow = tooSlow;
                // A limit already past gives delay 0, so the timer fires almost at once; it fires
                // only once.
                long delay = Math.Max(0L, (long)(until - DateTime.UtcNow).TotalMilliseconds);
                this.alarm = new Timer(unused => Ring(), null, delay, Timeout.Infinite);
            }

            public UpdateRefused TooSlow() { return new UpdateRefused(tooSlow); }

            // A failure counts as the deadline's when the timer has rung, or when a timeout
            // struck no more than a second before the limit.
            public bool Spent(Exception e)
            {
                // Once the timer has rung, any failure is blamed on the deadline, since its Abort
                // shows up as a canceled request.
                if (passed) return true;
                return TimedOut(e) && (until - DateTime.UtcNow).TotalMilliseconds <= EndSlackMs;
            }

            // Looks at every layer, since a timeout can arrive wrapped in another exception.
            private static bool TimedOut(Exception e)
            {
                // Walks the InnerException chain, as the socket timeout is often wrapped in an
                // IOException or WebException.
                for (Exception x = e; x != null; x = x.InnerException)
                {
                    WebException w = x as WebException;
                    if (w != null && w.Status == WebExceptionStatus.Timeout) return true;
                    SocketException s = x as SocketException;
                    if (s != null && s.SocketErrorCode == SocketError.TimedOut) return true;
                }
                return false;
            }

            // A request that arrives after the deadline has passed is aborted on the spot.
            public void Watch(HttpWebRequest r)
            {
                // current is set before passed is read, so if Ring ran just before, the request is
                // aborted here instead of slipping through.
                current = r;
                if (passed) { r.Abort(); throw TooSlow(); }
            }

            private void Ring()
            {
                // passed is set before the abort, so the failure the abort causes is recognised by
                // Spent.
                passed = true;
                HttpWebRequest r = current;
                if (r != null)
                {
                    try { r.Abort(); }
                    catch (Exception) { }
                }
            }

            public void Dispose() { alarm.Dispose(); }
        }

        private static string Hex(byte[] b)
        {
            // Two lowercase hex digits per byte; {0x0A, 0xFF} gives "0aff".
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Finds an installed VLC player and starts it on a stream address.
    /// </summary>
    internal static class Vlc
    {
        // Looks in the usual install folders, then in every rooted folder on PATH.
        public static string Find()
        {
            // Candidates in search order; the first one that exists on disk wins.
            List<string> where = new List<string>();
            string[] roots = { "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432" };
            for (int i = 0; i < roots.Length; i++)
            {
                string folder = Environment.GetEnvironmentVariable(roots[i]);
                if (!string.IsNullOrEmpty(folder)) where.Add(Path.Combine(folder, "VideoLAN", "VLC", "vlc.exe"));
            }
            // A missing PATH becomes an empty string, which gives one empty entry that is skipped.
            string[] route = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            for (int i = 0; i < route.Length; i++)
            {
                string step = route[i].Trim().Trim('"');
                if (step.Length == 0) continue;
                try
                {
                    // Relative PATH entries are skipped, so the current folder is never searched;
                    // Path.Combine can still throw on odd names, hence the catch.
                    if (step.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(step)) continue;
                    where.Add(Path.Combine(step, "vlc.exe"));
                }
                catch (ArgumentException) { }
            }
            // Returns null when no candidate exists.
            foreach (string path in where) if (File.Exists(path)) return path;
            return null;
        }

        // Opens VLC on the address; the user agent and referrer are passed as options
        // only when they are plain printable text without quotes or backslashes.
        public static bool Open(string vlc, Uri url, string userAgent, string referer)
        {
            string address = url.AbsoluteUri;
            // A quote would end the quoted argument early; the "http" prefix lets both http and
            // https through, and nothing else.
            if (address.IndexOf('"') >= 0 || !address.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return false;

            // Each argument is quoted, so spaces in the address or option values stay within one
            // argument.
            string arguments = "\"" + address + "\"";
            if (Safe(userAgent)) arguments += " \":http-user-agent=" + userAgent + "\"";
            if (Safe(referer)) arguments += " \":http-referrer=" + referer + "\"";

            try
            {
                ProcessStartInfo info = new ProcessStartInfo(vlc, arguments);
                info.UseShellExecute = false;
                info.WorkingDirectory = Path.GetDirectoryName(vlc);
                using (Process.Start(info)) { }
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool Safe(string value)
        {
            // Empty, null or over 512 characters is left out rather than cut short.
            if (string.IsNullOrEmpty(value) || value.Length > 512) return false;
            foreach (char c in value)
            {
                // Only printable ASCII from space to tilde; quotes and backslashes are refused
                // because Windows command-line parsing treats them specially inside a quoted
                // argument.
                if (c < ' ' || c > '~' || c == '"' || c == '\\') return false;
            }
            return true;
        }
    }
}
