using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace MelvoTor
{
    // Unpacks what the program needs, checks that the Microsoft Edge WebView2 Runtime
    // is there (offers the official installer if not), and starts the player service.
    // The window itself is MainForm.

    internal static class Embedded
    {
        /// <summary>
        /// Keyed case-insensitively, so one library asked for by names differing only in case is
        /// loaded once and the same Assembly is handed back each time.
        /// </summary>
        private static readonly Dictionary<string, Assembly> Loaded =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        // Hands over a library embedded under lib/ from memory, loading each one
        // only the first time it is asked for.
        public static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            // The lock keeps two threads resolving the same name at once from loading the bytes
            // twice and getting two distinct Assembly objects.
            lock (Loaded)
            {
                Assembly found;
                if (Loaded.TryGetValue(name, out found)) return found;
                var bytes = Bytes("lib/" + name + ".dll");
                // Returning null lets the runtime go on with its normal probing for names not
                // embedded under lib/.
                if (bytes == null) return null;
                found = Assembly.Load(bytes);
                Loaded[name] = found;
                return found;
            }
        }

        public static Stream Open(string name) =>
            typeof(Embedded).Assembly.GetManifestResourceStream(name);

        public static byte[] Bytes(string name)
        {
            using (var input = Open(name))
            {
                if (input == null) return null;
                var output = new MemoryStream();
                input.CopyTo(output);
                return output.ToArray();
            }
        }

        // Copies the WebView2 loader and the web files into this build's folder
        // (<see cref="Paths.RuntimeDir"/>), rewriting only what has changed, then removes
        // old builds. Returns the folder to load the loader from.
        public static string Unpack()
        {
            var folder = Paths.RuntimeDir;
            foreach (var name in typeof(Embedded).Assembly.GetManifestResourceNames())
            {
                // Only the loader and resources under web/ are unpacked; the loader goes to the
                // folder root, where SetLoaderDllFolderPath later looks for it.
                var file = name == "native/WebView2Loader.dll" ? "WebView2Loader.dll"
                         : name.StartsWith("web/", StringComparison.Ordinal) ? name
                         : null;
                if (file == null) continue;
                // Resource names containing ".." or a drive colon are skipped so nothing is
                // written outside the build folder.
                if (file.Contains("..") || file.Contains(":")) continue;
                WriteIfChanged(Path.Combine(folder, file.Replace('/', Path.DirectorySeparatorChar)), Bytes(name));
            }
            RemoveOldBuilds(folder);
            return folder;
        }

        private static void WriteIfChanged(string path, byte[] bytes)
        {
            // Files that already match byte for byte are left untouched, so a loader held open by
            // another running copy is never rewritten.
            if (File.Exists(path) && SameBytes(File.ReadAllBytes(path), bytes)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to a side file first means an interrupted write leaves the old file or none,
            // not a half-written one under the real name.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static void RemoveOldBuilds(string keep)
        {
            // A folder whose loader can be opened exclusively is not in use by a running
            // copy and is deleted. Builds still in use are simply left.
            foreach (var folder in Directory.GetDirectories(Paths.RuntimeRoot))
            {
                // The current build is always kept; a folder without a loader counts as not in use
                // and is deleted.
                if (Paths.Same(folder, keep) || InUse(Path.Combine(folder, "WebView2Loader.dll"))) continue;
                // Deletion failures are ignored so one locked file does not stop startup or the
                // rest of the cleanup.
                try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private static bool InUse(string file)
        {
            if (!File.Exists(file)) return false;
            try
            {
                // Opening with FileShare.None fails while any process has the loader loaded, which
                // is how a running copy is detected.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }
    }

    internal static class Host
    {
        private const string RuntimeDownload = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        // Its own method, so the JIT reads the types it uses only when the window is to be built.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int Run(SingleInstance instance)
        {
            string loaderFolder;
            try { loaderFolder = Embedded.Unpack(); }
            catch (Exception ex)
            {
                Ui.Error("MELVOTOR could not prepare its files in " + Paths.RuntimeRoot + ".\n\n" + ex.Message);
                return 1;
            }

            // Unpack must come first, since this check loads the loader from the folder it
            // returns.
            if (!RuntimeInstalled(loaderFolder))
            {
                AskForRuntime();
                // Exit code 2 marks a missing runtime, distinct from 1 for a failed unpack or
                // service start.
                return 2;
            }

            Relay relay = null;
            try
            {
                relay = Relay.Start(Path.Combine(loaderFolder, "web"), Paths.RelayPorts, Paths.RelayLog);
                foreach (var c in Paths.AddressClasses) relay.ClassAs(c.Key, c.Value);
                relay.Updates = Updater.ForThisApp(BuildInfo.Version, Paths.Home, Setup.RunningInstalled);
                relay.Updates.CleanLater(Paths.SelfExe);
            }
            catch (Exception ex)
            {
                if (relay != null) relay.Dispose();
                Ui.Error("MELVOTOR could not start its player service.\n\n" + ex.Message);
                return 1;
            }
            // The window is disposed before the relay, so the service outlives the page using its
            // port.
            using (relay)
            using (var window = new MainForm(relay.Port, Paths.DataDir, instance)) Application.Run(window);
            return 0;
        }

        private static bool RuntimeInstalled(string loaderFolder)
        {
            CoreWebView2Environment.SetLoaderDllFolderPath(loaderFolder);
            // An empty or null version string is treated the same as the not-found exception: no
            // runtime.
            try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null)); }
            catch (WebView2RuntimeNotFoundException) { return false; }
        }

        private static void AskForRuntime()
        {
            Ui.Info("MELVOTOR needs the Microsoft Edge WebView2 Runtime, a free part of Windows from Microsoft.\n\nA file called MicrosoftEdgeWebview2Setup.exe will download now: open it, then open MELVOTOR again.");
            try { using (Process.Start(RuntimeDownload)) { } }
            catch (Exception)
            {
                Ui.Error("Please open this link yourself, then open the file it downloads:\n" + RuntimeDownload);
            }
        }
    }
}
