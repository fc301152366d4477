/*
 * End-to-end tests of the relay over real loopback HTTP. RelayRig starts a Provider.Server and a
 * relay once for the whole test class, and each test sends requests through the relay with
 * Http.Call. Api adds the X-KTV header that the relay expects on /api calls; a plain GET of
 * /api/ping is refused with 403. The download test polls /api/downloads until a state appears.
 * Tests that change environment variables or Relay.Updates put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using MelvoTor;
using Xunit;

namespace MelvoTor.Tests
{
    // The relay as Host.Run starts it, serving the unpacked page, with the provider stand-in on
    // another loopback port.
    public sealed class RelayRig : IDisposable
    {
        private readonly Provider.Server upstream;
        internal readonly Relay Relay;
        public readonly string Server;

        public RelayRig()
        {
            // Paths.RelayLog, passed to the relay below, logs to relay.log only when
            // MELVOTOR_TEST_ROOT is set; otherwise it is null.
            Assert.NotNull(Sandbox.Root);
            // Downloads rest two seconds between jobs and wait only briefly after a stream.
            Environment.SetEnvironmentVariable("MELVOTOR_DL_TIMES", "dlYield=2000,dlQuiet=100,dlRetry=200");
            // dlYield=2000 is the rest that the download test waits out with its 2500 ms sleep.
            int port = Http.FreePort();
            upstream = Provider.Server.Start(port);
            Server = "http://127.0.0.1:" + port;
            // The relay gets one port, the one FreePort found, instead of Paths.RelayPorts;
            // Relay.Port gives it back for the requests. It serves the web folder inside what
            // Embedded.Unpack returns.
            Relay = Relay.Start(Path.Combine(Embedded.Unpack(), "web"), new[] { Http.FreePort() }, Paths.RelayLog);
        }

        internal Answer Get(string path, Action<System.Net.HttpWebRequest> set = null)
        {
            return Http.Call(Relay.Port, "GET", path, null, set);
        }

        internal Answer Api(string method, string path, string json = null)
        {
            return Http.Call(Relay.Port, method, path, json, r => r.Headers["X-KTV"] = "1");
        }

        public void Dispose()
        {
            Relay.Dispose();
            upstream.Dispose();
        }
    }

    public class RelayTests : IClassFixture<RelayRig>
    {
        private readonly RelayRig rig;

        public RelayTests(RelayRig rig) { this.rig = rig; }

        /// <summary>
        /// The same clip files that the Provider.Server sends, read from the test folder, so bodies
        /// can be compared byte for byte.
        /// </summary>
        private static byte[] Clip(string ext)
        {
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clip." + ext));
        }

        /// <summary>
        /// The /api/xtream request body: the server, username demo and the password, plus
        /// params.action when one is given. SignIn("demo-pass", null) asks for the account itself.
        /// </summary>
        private string SignIn(string password, string action)
        {
            return "{\"server\":\"" + rig.Server + "\",\"username\":\"demo\",\"password\":\"" + password + "\"" +
                (action == null ? "" : ",\"params\":{\"action\":\"" + action + "\"}") + "}";
        }

        [Fact]
        public void ServesTheAppsFilesAndPingAndRefusesTheRest()
        {
            Answer page = rig.Get("/");
            Assert.Equal(200, page.Status);
            Assert.Contains("<title>MELVOTOR</title>", page.Text);
            Assert.Equal("{\"ok\":true,\"version\":\"1.10.0\",\"streams\":0}", rig.Api("GET", "/api/ping").Text);
            // Mono's HttpListener refuses a wrong Host itself (400), ahead of the relay (403).
            Assert.Contains(rig.Get("/", r => r.Host = "elsewhere.example").Status, new[] { 400, 403 });
            // An encoded ../ path that would climb out of the web folder to Home's window.txt gets
            // 403. So does /api/ping without the X-KTV header.
            Assert.Equal(403, rig.Get("/..%2f..%2fwindow.txt").Status);
            Assert.Equal(403, rig.Get("/api/ping").Status);
        }

        [Fact]
        public void SignsInToTheProviderAndLists()
        {
            // The relay passes the provider's answers through: the right password gives user_info
            // with auth 1, and get_live_streams gives the catalog's live list.
            Answer account = rig.Api("POST", "/api/xtream", SignIn("demo-pass", null));
            Assert.Equal(200, account.Status);
            Assert.Contains("\"auth\":1", account.Text);
            Assert.Contains("\"name\":\"Test Card One\"", rig.Api("POST", "/api/xtream", SignIn("demo-pass", "get_live_streams")).Text);
        }

        [Fact]
        public void XtreamPassesOnAWrongPasswordAndRefusesWhatIsNoApi()
        {
            // A wrong password is no error for the relay: the provider's auth 0 comes back
            // unchanged, with status 200.
            Answer wrong = rig.Api("POST", "/api/xtream", SignIn("wrong", null));
            Assert.Equal(200, wrong.Status);
            Assert.Equal("{\"user_info\":{\"auth\":0}}", wrong.Text);

            using (var site = new OneAnswer(Encoding.UTF8.GetBytes("<!doctype html><p>A web page</p>"), "text/html"))
            {
                // A server that answers with HTML instead of JSON makes the relay answer 502 with
                // its own message.
                Answer html = rig.Api("POST", "/api/xtream", "{\"server\":\"" + site.Address + "\",\"username\":\"demo\",\"password\":\"x\"}");
                Assert.Equal(502, html.Status);
                Assert.Equal("{\"error\":\"The server did not answer with data (is the address right?)\"}", html.Text);
            }

            // A server address that is only blank counts as missing, which gives 400.
            Answer missing = rig.Api("POST", "/api/xtream", "{\"server\":\" \",\"username\":\"demo\",\"password\":\"x\"}");
            Assert.Equal(400, missing.Status);
            Assert.Equal("{\"error\":\"Server address is missing\"}", missing.Text);
        }

        [Fact]
        public void FetchesAPlaylistWithItsAddressClass()
        {
            Answer list = rig.Api("POST", "/api/fetch-text", "{\"url\":\"" + rig.Server + "/get.php?username=demo&password=demo-pass&type=m3u_plus\"}");
            Assert.Equal(200, list.Status);
            Assert.Equal("1", list.Headers["X-KTV-Class"]);
            Assert.StartsWith("#EXTM3U\n#EXTINF:-1", list.Text);
        }

        [Fact]
        public void PlaysTheBytesARangeAsksFor()
        {
            byte[] movie = Clip("mp4");
            // AddRange(100, 199) sends Range: bytes=100-199. The Provider.Server answers with
            // bytes 100 to 199, which is 100 bytes, and status 206. The relay is expected to pass
            // the status, the Content-Range and those bytes through.
            Answer part = rig.Get(Http.Px(rig.Server + "/movie/demo/demo-pass/101.mp4"), r => r.AddRange(100, 199));
            Assert.Equal(206, part.Status);
            Assert.Equal("bytes 100-199/" + movie.Length, part.Headers["Content-Range"]);
            Assert.Equal(movie.Skip(100).Take(100).ToArray(), part.Body);
        }

        [Fact]
        public void KeepsALivePlaylistAcrossItsRedirect()
        {
            // The Provider.Server redirects a channel's .m3u8 to 1/index.m3u8. The relay has to
            // hand back the 302 with a Location that the test can fetch from the relay itself.
            Answer moved = rig.Get(Http.Px(rig.Server + "/live/demo/demo-pass/1.m3u8"));
            Assert.Equal(302, moved.Status);
            Answer kept = rig.Get(moved.Headers["Location"]);
            Assert.Equal(200, kept.Status);
            // The entry, relative to where the playlist was sent, comes back through /px.
            string entry = kept.Text.Split('\n').Single(line => line.Length > 0 && line[0] != '#');
            // The playlist entry ../1.ts, taken relative to .../1/index.m3u8, resolves to
            // .../demo-pass/1.ts. The relay is expected to rewrite it to that address's /px form,
            // which then gives the whole ts clip.
            Assert.Equal(Http.Px(rig.Server + "/live/demo/demo-pass/1.ts"), entry);
            Assert.Equal(Clip("ts"), rig.Get(entry).Body);
        }

        [Fact]
        public void RefusesNavigationsPicturesAndBrokenTokens()
        {
            string movie = Http.Px(rig.Server + "/movie/demo/demo-pass/101.mp4");
            // A /px address is refused with 403 when the request is a top-level navigation or a
            // load as an image, as its Sec-Fetch headers tell.
            Assert.Equal(403, rig.Get(movie, r => r.Headers["Sec-Fetch-Mode"] = "navigate").Status);
            Assert.Equal(403, rig.Get(movie, r => r.Headers["Sec-Fetch-Dest"] = "image").Status);
            // '*' is outside base64url, so the token cannot be read and the answer is 400 rather
            // than 403.
            Assert.Equal(400, rig.Get("/px/not*a*token/101.mp4").Status);
        }

        [Fact]
        public void OpensLinksInVlc()
        {
            // The vlc folder beside the tests goes first on PATH, so the relay's VLC lookup finds
            // what lies there. The test expects args.txt in that folder to receive the link as its
            // first line.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vlc"), said = Path.Combine(folder, "args.txt");
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            try
            {
                Assert.Equal("{\"installed\":true}", rig.Api("GET", "/api/vlc").Text);
                File.Delete(said);
                string movie = rig.Server + "/movie/demo/demo-pass/101.mp4";
                Assert.Equal(200, rig.Api("POST", "/api/vlc", "{\"url\":\"" + movie + "\"}").Status);
                // The file appears only after the POST has answered, so it is awaited for up to 50
                // × 100 ms, five seconds.
                for (int i = 0; i < 50 && !File.Exists(said); i++) Thread.Sleep(100);
                Assert.Equal(movie, File.ReadAllLines(said)[0]);
                // An ftp link gets 400.
                Assert.Equal(400, rig.Api("POST", "/api/vlc", "{\"url\":\"ftp://127.0.0.1/101.mp4\"}").Status);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        /// <summary>
        /// The download with that id in the relay's list, or null when none has it.
        /// </summary>
        private Dictionary<string, object> Item(string id)
        {
            var list = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(rig.Api("POST", "/api/downloads", "{\"do\":\"list\"}").Text);
            return ((object[])list["items"]).Cast<Dictionary<string, object>>().FirstOrDefault(d => (string)d["id"] == id);
        }

        private string StateOf(string id, string until)
        {
            string state = null;
            // Polls every 100 ms, at most 100 times (about ten seconds), and returns the last
            // state it read. On a timeout, the assert then shows the state that was reached.
            for (int i = 0; i < 100 && state != until; i++, Thread.Sleep(100))
                state = (string)Item(id)["state"];
            return state;
        }

        [Fact]
        public void DownloadsOneAtATimeStoresThemAndPlaysThemBack()
        {
            // A fresh run id keeps these downloads apart from ones that earlier runs left in the
            // same Downloads folder.
            string run = Guid.NewGuid().ToString("N"), movieId = "vod-101-" + run, episodeId = "ep-303-" + run;
            string movie = rig.Server + "/movie/demo/demo-pass/101.mp4", episode = rig.Server + "/series/demo/demo-pass/303.mp4";
            Func<string, string, string, string, Answer> ask = (op, id, url, kind) => rig.Api("POST", "/api/downloads",
                "{\"do\":\"" + op + "\",\"id\":\"" + id + "\",\"url\":\"" + url + "\",\"kind\":\"" + kind + "\",\"ext\":\"mp4\",\"title\":\"A Short Film\",\"meta\":{\"id\":1}}");

            Assert.Equal("{\"ok\":true}", ask("start", movieId, movie, "vod").Text);
            Assert.Equal("done", StateOf(movieId, "done"));
            string served = (string)Item(movieId)["url"];
            // The relay serves the finished download's url. Whole, it is the clip; the range
            // 1000-1099 gives those 100 bytes with status 206.
            Assert.Equal(Clip("mp4"), rig.Get(served).Body);
            Answer part = rig.Get(served, r => r.AddRange(1000, 1099));
            Assert.Equal(206, part.Status);
            Assert.Equal(Clip("mp4").Skip(1000).Take(100).ToArray(), part.Body);
            // Stored encrypted: the file on disk is not the movie.
            Assert.DoesNotContain(Directory.GetFiles(Paths.Downloads, "*.data"), f => File.ReadAllBytes(f).SequenceEqual(Clip("mp4")));

            // The next one waits out the rest after the last, and can be paused meanwhile.
            ask("start", episodeId, episode, "ep");
            Assert.Equal(200, ask("pause", episodeId, null, null).Status);
            Assert.Equal("paused", StateOf(episodeId, "paused"));
            // 2500 ms is longer than dlYield=2000, so the rest after the first download has
            // passed, and the paused episode must still not have started.
            Thread.Sleep(2500);
            Assert.Equal("paused", StateOf(episodeId, "paused"));
            ask("resume", episodeId, episode, "ep");
            Assert.Equal("done", StateOf(episodeId, "done"));

            int files = Directory.GetFiles(Paths.Downloads).Length;
            Assert.Equal(200, ask("delete", movieId, null, null).Status);
            Assert.Null(Item(movieId));
            // Deleting takes two files out of Downloads and the item out of the list.
            Assert.Equal(files - 2, Directory.GetFiles(Paths.Downloads).Length);

            // The kinds vod and ep were accepted above; film gets 400.
            Assert.Equal(400, ask("start", "bad-" + run, movie, "film").Status);
        }

        [Fact]
        public void AnswersUpdatesOnlyWithAnUpdaterThatIsOn()
        {
            // With no updater set on the relay, a check answers unsupported.
            Assert.Equal("{\"state\":\"unsupported\"}", rig.Api("POST", "/api/update", "{\"action\":\"check\"}").Text);
            Environment.SetEnvironmentVariable(Updater.OffSwitch, "1");
            try
            {
                // With Updater.OffSwitch set, an updater for version 1.10.0 in Home is expected to
                // answer a check with the Updater.CouldNot error. Updates goes back to null in
                // finally, so other tests see no updater.
                rig.Relay.Updates = Updater.ForThisApp("1.10.0", Paths.Home, Setup.RunningInstalled);
                Assert.Contains("\"error\":\"" + Updater.CouldNot + "\"", rig.Api("POST", "/api/update", "{\"action\":\"check\"}").Text);
            }
            finally
            {
                rig.Relay.Updates = null;
                Environment.SetEnvironmentVariable(Updater.OffSwitch, null);
            }
        }
    }
}
