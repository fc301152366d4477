using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace MelvoTor
{
    // Where MELVOTOR keeps its things. Inside MELVOTOR_TEST_ROOT, when that is set, for the
    // tests and tries (the sandbox Updater.ForThisApp also knows).
    internal static class Paths
    {
        private static string TestRoot { get { return Environment.GetEnvironmentVariable("MELVOTOR_TEST_ROOT"); } }
        private static bool Sandbox { get { return !string.IsNullOrEmpty(TestRoot); } }
        private static readonly object LogGate = new object();

        public static string Home
        {
            get { return Path.Combine(Sandbox ? TestRoot : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product.Name); }
        }
        public static string RuntimeRoot { get { return Path.Combine(Home, "runtime"); } }
        // This build's own folder, so that two builds side by side never share their files.
        public static string RuntimeDir { get { return Path.Combine(RuntimeRoot, BuildInfo.Version + "-" + BuildInfo.Hash); } }
        // WebView2's profile.
        public static string DataDir { get { return Path.Combine(Home, "WebView2"); } }
        public static string Downloads { get { return Path.Combine(Home, "downloads"); } }
        public static string WindowFile { get { return Path.Combine(Home, "window.txt"); } }
        public static string SelfExe { get { return typeof(Paths).Assembly.Location; } }

        // The relay takes the first of these that is free.
        public static readonly int[] RelayPorts = { 47810, 47811, 47812, 47813 };

        // The relay's log: none, but in the sandbox each line goes to relay.log in Home.
        public static Action<string> RelayLog
        {
            get
            {
                if (!Sandbox) return null;
                return delegate(string line)
                {
                    lock (LogGate) File.AppendAllText(Path.Combine(Home, "relay.log"), line + Environment.NewLine);
                };
            }
        }

        // Loopback addresses the relay takes as private or public ones (Relay.ClassAs): none,
        // but in the sandbox the ip=class pairs of MELVOTOR_ADDRESS_CLASSES, separated by commas.
        // A pair that does not read as an address and a number is skipped.
        public static Dictionary<IPAddress, int> AddressClasses
        {
            get
            {
                Dictionary<IPAddress, int> classes = new Dictionary<IPAddress, int>();
                string pairs = Sandbox ? Environment.GetEnvironmentVariable("MELVOTOR_ADDRESS_CLASSES") : null;
                foreach (string pair in (pairs ?? "").Split(','))
                {
                    string[] kv = pair.Split('=');
                    IPAddress ip;
                    int cls;
                    if (kv.Length == 2 && IPAddress.TryParse(kv[0].Trim(), out ip) && int.TryParse(kv[1].Trim(), out cls))
                        classes[ip] = cls;
                }
                return classes;
            }
        }

        public static bool Same(string a, string b) { return Updater.SamePath(a, b); }
    }
}
