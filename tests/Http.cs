/*
 * Helpers the relay tests use to talk HTTP over loopback. FreePort picks ports for the relay and
 * the servers. Call makes one request and returns its status, headers and body, whatever the
 * status. Px builds the /px address the relay expects for a link. OneAnswer is a small HTTP server
 * that serves one fixed body with a chosen content type, for tests that need an upstream other
 * than the provider.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MelvoTor.Tests
{
    internal sealed class Answer
    {
        public int Status;
        public WebHeaderCollection Headers;
        public byte[] Body;
        public string Text { get { return Encoding.UTF8.GetString(Body); } }
    }

    internal static class Http
    {
        public static int FreePort()
        {
            // Binding port 0 makes the system pick a free loopback port; the listener is stopped
            // at once so the caller can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // One request, redirects not followed; a JSON body is posted.
        public static Answer Call(int port, string method, string path, string json = null, Action<HttpWebRequest> set = null)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            req.Method = method;
            req.AllowAutoRedirect = false;
            // With no proxy, loopback requests go straight to the port.
            req.Proxy = null;
            if (set != null) set(req);
            if (json != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                req.ContentType = "application/json";
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
            using (res)
            using (var ms = new MemoryStream())
            {
                res.GetResponseStream().CopyTo(ms);
                return new Answer { Status = (int)res.StatusCode, Headers = res.Headers, Body = ms.ToArray() };
            }
        }

        // The relay's address for a link: base64url of the address without its query, then a
        // file name (the comments over Relay.PxPath).
        public static string Px(string url)
        {
            var u = new Uri(url);
            // Standard base64 made URL-safe: '+' becomes '-', '/' becomes '_' and the '=' padding
            // is dropped. The query is kept out of the token and appended after the file name
            // instead, so for a link ending in 101.mp4?x=1 the path ends in /101.mp4?x=1.
            string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(u.GetLeftPart(UriPartial.Path))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return "/px/" + token + "/" + Path.GetFileName(u.AbsolutePath) + u.Query;
        }
    }

    // A server on a loopback port that answers every request with the same body.
    internal sealed class OneAnswer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Address;

        public OneAnswer(byte[] body, string type)
        {
            Address = "http://127.0.0.1:" + Http.FreePort() + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            listener.BeginGetContext(Answer, Tuple.Create(body, type));
        }

        private void Answer(IAsyncResult waited)
        {
            HttpListenerContext c;
            try { c = listener.EndGetContext(waited); }
            catch (Exception) { return; }
            var what = (Tuple<byte[], string>)waited.AsyncState;
            // Listening again before writing the answer keeps the server taking requests. Once
            // Dispose closes the listener, EndGetContext throws and the chain stops at the return
            // above.
            listener.BeginGetContext(Answer, what);
            c.Response.ContentType = what.Item2;
            c.Response.ContentLength64 = what.Item1.Length;
            c.Response.OutputStream.Write(what.Item1, 0, what.Item1.Length);
            c.Response.Close();
        }

        public void Dispose() { listener.Close(); }
    }
}
