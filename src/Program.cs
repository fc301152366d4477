using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

[assembly: AssemblyTitle(MelvoTor.Product.Name)]
[assembly: AssemblyProduct(MelvoTor.Product.Name)]
[assembly: AssemblyCompany(MelvoTor.Product.Publisher)]
[assembly: AssemblyDescription(MelvoTor.Product.Description)]
[assembly: AssemblyVersion(MelvoTor.BuildInfo.FileVersion)]
[assembly: AssemblyFileVersion(MelvoTor.BuildInfo.FileVersion)]
[assembly: InternalsVisibleTo("MELVOTOR.Tests")]

namespace MelvoTor
{
    internal static class Program
    {
        [STAThread]
        private static int Main()
        {
            // Hooked before any WebView2 type is needed: those libraries travel inside the exe.
            AppDomain.CurrentDomain.AssemblyResolve += Embedded.Resolve;
            return Run(Paths.SelfExe);
        }

        // The start, for the exe at self.
        internal static int Run(string self)
        {
            using (var instance = new SingleInstance())
            {
                // An update the updater started from Home\updates takes the installed copy's place.
                if (Paths.Same(Path.GetDirectoryName(self), Path.Combine(Paths.Home, Updater.Folder)))
                    return TakeOver(instance, self) ? 0 : 1;
                // A copy already runs: it comes forward instead.
                if (!instance.First)
                {
                    instance.ShowSignal.Set();
                    return 0;
                }
                return Host.Run(instance);
            }
        }

        // The running copy is asked to quit; once it has ended, this file is copied over the
        // installed one and that is started (its CleanLater then clears updates).
        private static bool TakeOver(SingleInstance instance, string self)
        {
            instance.QuitSignal.Set();
            instance.WaitForEnd();
            // The ended copy's file can stay locked for a moment after its lock is let go.
            for (int i = 0; ; i++)
            {
                try { File.Copy(self, Setup.InstalledExe, true); break; }
                catch (IOException) when (i < 20) { Thread.Sleep(500); }
            }
            // The lock goes first, or the installed copy would find this one still running.
            instance.Dispose();
            return Updater.StartExe(Setup.InstalledExe);
        }
    }

    internal static class Setup
    {
        // The installed copy, which an update replaces.
        public static string InstalledExe { get { return Path.Combine(Paths.Home, Product.Name + ".exe"); } }

        public static bool RunningInstalled() { return Paths.Same(Paths.SelfExe, InstalledExe); }
    }

    internal static class Ui
    {
        public static void Error(string text)
        {
            MessageBox.Show(text, Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Info(string text)
        {
            MessageBox.Show(text, Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // One running copy for each Home: a named mutex tells whether one already runs, and two
    // named events let a later start ask it to come forward or to quit (MainForm.OnShown).
    internal sealed class SingleInstance : IDisposable
    {
        private readonly Mutex mutex;
        private bool owned;

        public readonly bool First;
        public readonly EventWaitHandle ShowSignal, QuitSignal;

        public SingleInstance()
        {
            // Named after Home, so a sandbox never meets the user's own copy; a backslash is
            // reserved in these names.
            string name = Product.Name + " " + Paths.Home.ToLowerInvariant().Replace('\\', '/');
            mutex = new Mutex(true, name, out First);
            owned = First;
            ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, name + " show");
            QuitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, name + " quit");
        }

        // Blocks until the copy that holds the lock has ended, then holds it.
        public void WaitForEnd()
        {
            if (owned) return;
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { }
            owned = true;
        }

        public void Dispose()
        {
            if (owned) mutex.ReleaseMutex();
            owned = false;
            mutex.Dispose();
            ShowSignal.Dispose();
            QuitSignal.Dispose();
        }
    }
}
