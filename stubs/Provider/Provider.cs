// A stand-in for an IPTV provider's Xtream-style server, for trying MELVOTOR where none can be
// had. It answers from catalog.json and the two clips beside it; `Provider.exe PORT` listens on
// 127.0.0.1:PORT.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Provider
{
    public sealed class Server : IDisposable
    {
        private static readonly Regex MediaPath = new Regex(@"^/(live|movie|series)/([^/]+)/([^/]+)/(\d+)(/index)?\.(\w+)$");
        private static readonly Regex RangeHeader = new Regex(@"^bytes=(\d*)-(\d*)$");

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder = Path.GetDirectoryName(typeof(Server).Assembly.Location);
        private readonly Dictionary<string, object> catalog, user;

        public static void Main(string[] args)
        {
            using (Start(int.Parse(args[0])))
            {
                Console.WriteLine("The provider stand-in is on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static Server Start(int port) { return new Server(port); }

        private Server(int port)
        {
            catalog = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(folder, "catalog.json")));
            user = (Dictionary<string, object>)catalog["user"];
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        private void Listen()
        {
            for (;;)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { Answer(c); }
                    catch (Exception) { }
                    finally { try { c.Response.Close(); } catch (Exception) { } }
                });
            }
        }

        /// <summary>
        /// Only the one account under catalog.json's user signs in; a provider's server knows many
        /// accounts.
        /// </summary>
        private bool Known(string username, string password)
        {
            return username == (string)user["username"] && password == (string)user["password"];
        }

        private void Answer(HttpListenerContext c)
        {
            NameValueCollection q = c.Request.QueryString;
            string path = c.Request.Url.AbsolutePath;
            if (path == "/player_api.php")
            {
                Send(c, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Api(q, c.Request.Url))), "application/json", false);
                return;
            }
            Match m = MediaPath.Match(path);
            if (path != "/get.php" && !m.Success) { c.Response.StatusCode = 404; return; }
            bool known = path == "/get.php" ? Known(q["username"], q["password"])
                : Known(Uri.UnescapeDataString(m.Groups[2].Value), Uri.UnescapeDataString(m.Groups[3].Value));
            if (!known) { c.Response.StatusCode = 401; return; }
            if (path == "/get.php") { Send(c, Encoding.UTF8.GetBytes(Playlist(c.Request.Url, q)), "audio/x-mpegurl", false); return; }

            string kind = m.Groups[1].Value, id = m.Groups[4].Value, ext = m.Groups[6].Value;
            string home = "/live/" + m.Groups[2].Value + "/" + m.Groups[3].Value + "/";
            if (kind == "live" && Has("live", id, null) && ext == "m3u8")
            {
                // The channel's address sends the player on to its playlist, whose entry is
                // relative to where the playlist is.
                if (m.Groups[5].Length == 0) { c.Response.Redirect(home + id + "/index.m3u8"); return; }
                // A live channel here is a one-segment playlist closed by #EXT-X-ENDLIST, so it
                // plays once and ends. A live HLS stream's playlist leaves out that tag and keeps
                // growing.
                string hls = "#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:1\n#EXT-X-MEDIA-SEQUENCE:0\n#EXTINF:1.0,\n../" + id + ".ts\n#EXT-X-ENDLIST\n";
                Send(c, Encoding.UTF8.GetBytes(hls), "application/vnd.apple.mpegurl", false);
                return;
            }
            bool found = m.Groups[5].Length == 0 && (kind == "live" ? Has("live", id, null) && ext == "ts"
                : kind == "movie" ? Has("vod", id, ext) : Episodes().Any(e => Same(e["id"], id) && Same(e["container_extension"], ext)));
            // Every item with one extension is served from the same clip file, whatever its id; a
            // provider's server streams each item's own media.
            string file = Path.Combine(folder, "clip." + ext);
            if (!found || !File.Exists(file)) { c.Response.StatusCode = 404; return; }
            Send(c, File.ReadAllBytes(file), ext == "ts" ? "video/mp2t" : "video/" + ext, true);
        }

        private object Api(NameValueCollection q, Uri url)
        {
            if (!Known(q["username"], q["password"]))
                return new Dictionary<string, object> { { "user_info", new Dictionary<string, object> { { "auth", 0 } } } };
            switch (q["action"])
            {
                case null:
                    return new Dictionary<string, object>
                    {
                        { "user_info", new Dictionary<string, object>(user) { { "auth", 1 } } },
                        { "server_info", new Dictionary<string, object> { { "url", url.Host }, { "port", url.Port.ToString() }, { "server_protocol", url.Scheme } } }
                    };
                case "get_live_streams": return catalog["live"];
                case "get_vod_streams": return catalog["vod"];
                case "get_series": return catalog["series"];
                case "get_series_info":
                    object seasons;
                    ((Dictionary<string, object>)catalog["episodes"]).TryGetValue(q["series_id"] ?? "", out seasons);
                    return new Dictionary<string, object>
                    {
                        { "info", Items("series").FirstOrDefault(s => Same(s["series_id"], q["series_id"])) ?? new Dictionary<string, object>() },
                        { "episodes", seasons ?? new Dictionary<string, object>() }
                    };
                default: return new object[0];
            }
        }

        // The live channels as an M3U playlist, with links to this server.
        private string Playlist(Uri url, NameValueCollection q)
        {
            StringBuilder b = new StringBuilder("#EXTM3U\n");
            foreach (Dictionary<string, object> ch in Items("live"))
                b.Append("#EXTINF:-1 tvg-id=\"" + ch["stream_id"] + "\" tvg-name=\"" + ch["name"] + "\"," + ch["name"] + "\n")
                 .Append(url.GetLeftPart(UriPartial.Authority) + "/live/" + Uri.EscapeDataString(q["username"]) + "/" + Uri.EscapeDataString(q["password"]) + "/" + ch["stream_id"] + ".m3u8\n");
            return b.ToString();
        }

        private IEnumerable<Dictionary<string, object>> Items(string list)
        {
            return ((object[])catalog[list]).Cast<Dictionary<string, object>>();
        }

        private IEnumerable<Dictionary<string, object>> Episodes()
        {
            return ((Dictionary<string, object>)catalog["episodes"]).Values.Cast<Dictionary<string, object>>()
                .SelectMany(seasons => seasons.Values.Cast<object[]>()).SelectMany(s => s.Cast<Dictionary<string, object>>());
        }

        private bool Has(string list, string id, string ext)
        {
            return Items(list).Any(i => Same(i["stream_id"], id) && (ext == null || Same(i["container_extension"], ext)));
        }

        private static bool Same(object value, string text) { return Convert.ToString(value) == text; }

        // The body, or for a file the part of it that a Range asks for; made-up answers, the
        // playlists among them, come whole, as a provider's do.
        private static void Send(HttpListenerContext c, byte[] body, string type, bool file)
        {
            HttpListenerResponse r = c.Response;
            r.ContentType = type;
            if (file) r.Headers["Accept-Ranges"] = "bytes";
            long from = 0, to = body.Length - 1;
            Match range = RangeHeader.Match(file ? c.Request.Headers["Range"] ?? "" : "");
            if (range.Success && (range.Groups[1].Length > 0 || range.Groups[2].Length > 0))
            {
                if (range.Groups[1].Length == 0) from = Math.Max(0, body.Length - long.Parse(range.Groups[2].Value));
                else
                {
                    from = long.Parse(range.Groups[1].Value);
                    if (range.Groups[2].Length > 0) to = Math.Min(to, long.Parse(range.Groups[2].Value));
                }
                if (from >= body.Length || from > to)
                {
                    r.StatusCode = 416;
                    r.Headers["Content-Range"] = "bytes */" + body.Length;
                    return;
                }
                r.StatusCode = 206;
                r.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + body.Length;
            }
            r.ContentLength64 = to - from + 1;
            r.OutputStream.Write(body, (int)from, (int)(to - from + 1));
        }
    }
}
