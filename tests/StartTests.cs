/*
 * Runs MELVOTOR end to end in three ways: as a child process under its own test root, checked by
 * pinging the relay ports; through Embedded.Unpack on a hand-built runtime tree; and through
 * Program.Run against a window shown in this process. Child and in-process runs share the relay
 * ports, the window file and the installed exe path under Paths, and tests run one at a time as
 * Sandbox sets. Dialog boxes are answered through xdotool, so the tests need an X display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using MelvoTor;
using Xunit;

namespace MelvoTor.Tests
{
    public class StartTests
    {
        public StartTests() { Assert.NotNull(Sandbox.Root); }

        // MELVOTOR started as a child process in a sandbox of its own.
        private static Process Start(string root, string runtimeFolder = null)
        {
            // Paths lives in the MELVOTOR exe, so its assembly location is the program to start;
            // under Mono the exe is passed to the mono command instead of being run directly.
            string exe = typeof(Paths).Assembly.Location;
            bool mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "") { UseShellExecute = false };
            // The child reads its root from MELVOTOR_TEST_ROOT, so its files land under the given
            // root.
            info.EnvironmentVariables["MELVOTOR_TEST_ROOT"] = root;
            // Pointing WebView2 at a named browser folder lets a test give an empty one for a
            // missing runtime.
            if (runtimeFolder != null) info.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = runtimeFolder;
            return Process.Start(info);
        }

        // The answer to a ping from the first relay port that answers, or null where none does.
        private static string Ping()
        {
            // Each port is tried in turn; a WebException moves on to the next port, and every ping
            // carries the X-KTV header.
            foreach (int port in Paths.RelayPorts)
                try
                {
                    var client = new WebClient();
                    client.Headers["X-KTV"] = "1";
                    return client.DownloadString("http://127.0.0.1:" + port + "/api/ping");
                }
                catch (WebException) { }
            return null;
        }

        [Fact]
        public void TheStartAnswersPingAndHasUnpackedThePage()
        {
            string root = Sandbox.NewRoot();
            using (Process child = Start(root))
            {
                try
                {
                    string ping = null;
                    // Up to 60 tries half a second apart give the child about 30 s to unpack and
                    // start its relay.
                    for (int i = 0; i < 60 && ping == null; i++)
                    {
                        Thread.Sleep(500);
                        ping = Ping();
                    }
                    // The exact body pins the version and a stream count of zero for a fresh
                    // start.
                    Assert.Equal("{\"ok\":true,\"version\":\"1.10.0\",\"streams\":0}", ping);
                    // Unpacked files go under runtime/<version>-<hash> in the child's root, so
                    // build folders differ by both.
                    Assert.True(File.Exists(Path.Combine(root, "MELVOTOR", "runtime", BuildInfo.Version + "-" + BuildInfo.Hash, "web", "index.html")));
                }
                finally { child.Kill(); }
            }
        }

        [Fact]
        public void WithoutARuntimeTheStartAsksForItAndEndsWithTwo()
        {
            // The runtime folder is named but empty. Each box is answered as a user would.
            using (Process child = Start(Sandbox.NewRoot(), Sandbox.NewRoot()))
            {
                try
                {
                    // Every half second for up to a minute, each window titled exactly MELVOTOR
                    // gets Return, as a user would dismiss the prompts, until the child exits.
                    for (int i = 0; i < 120 && !child.HasExited; i++)
                    {
                        Thread.Sleep(500);
                        foreach (string box in WindowTests.Xdotool("search --name ^MELVOTOR$").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            WindowTests.Xdotool("key --window " + box + " Return");
                    }
                    Assert.True(child.HasExited);
                    // A start without a runtime ends with code 2 and leaves no relay answering.
                    Assert.Equal(2, child.ExitCode);
                    Assert.Null(Ping());
                }
                finally { if (!child.HasExited) child.Kill(); }
            }
        }

        [Fact]
        public void UnpackRemovesAnOldBuildNotInUseAndKeepsOneThatIs()
        {
            // Both old builds sit in the shared sandbox's RuntimeRoot with a WebView2Loader.dll;
            // the busy one's loader is held open with only read sharing while Unpack runs.
            string idle = Path.Combine(Paths.RuntimeRoot, "0.9.0-idle"), busy = Path.Combine(Paths.RuntimeRoot, "0.9.0-busy");
            Directory.CreateDirectory(idle);
            Directory.CreateDirectory(busy);
            File.WriteAllText(Path.Combine(idle, "WebView2Loader.dll"), "");
            string loader = Path.Combine(busy, "WebView2Loader.dll");
            File.WriteAllText(loader, "");
            using (new FileStream(loader, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Unpack writes the current build and sweeps older build folders, deleting the one
                // whose loader is free and keeping the one whose loader is open.
                string folder = Embedded.Unpack();
                Assert.True(File.Exists(Path.Combine(folder, "web", "index.html")));
                Assert.False(Directory.Exists(idle));
                Assert.True(Directory.Exists(busy));
            }
            // The kept folder is removed by hand once the handle is closed, so later Unpack runs
            // start from the same tree.
            Directory.Delete(busy, true);
        }

        [Fact]
        public void ASecondStartBringsTheRunningWindowForward()
        {
            // With the window hidden, a second Program.Run in this process returns 0 and the
            // running window becomes visible again.
            WindowTests.InShownWindow((window, view) =>
            {
                window.Hide();
                Assert.Equal(0, Program.Run(typeof(Paths).Assembly.Location));
                Assert.True(WindowTests.Until(() => window.Visible));
            });
        }

        [Fact]
        public void AnUpdateAsksTheRunningCopyToQuitThenTakesTheInstalledCopysPlace()
        {
            // The update is a shell script in the Updater folder, made executable so that running
            // it writes a .started note beside its own path.
            string update = Path.Combine(Paths.Home, Updater.Folder, "MELVOTOR.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(update));
            // Stands for the new exe: started, it leaves a note beside itself.
            File.WriteAllText(update, "#!/bin/sh\necho started > \"$0.started\"\n");
            Process.Start("chmod", "+x \"" + update + "\"").WaitForExit();
            File.WriteAllText(Setup.InstalledExe, "the old copy");

            // The window file is removed so its reappearance shows the closing window saved its
            // placement.
            File.Delete(Paths.WindowFile);

            // The running copy: its window closes on the quit signal, then its lock is let go.
            int result = -1;
            // This SingleInstance acts as the running copy: the window is built on it, and it is
            // disposed only after the window has closed.
            var copy = new SingleInstance();
            // Run with the update path goes on a background thread, since it waits for the running
            // copy to let go.
            var taking = new Thread(delegate() { result = Program.Run(update); }) { IsBackground = true };
            using (var window = new MainForm(Paths.RelayPorts[0], Paths.DataDir, copy))
            {
                WindowTests.Shown(window);
                taking.Start();
                // The quit signal from Run closes the window through this thread's pumped
                // messages, within the 10 s of Until.
                Assert.True(WindowTests.Until(() => window.IsDisposed));
            }
            // While the lock is still held the installed exe stays untouched, so Run waits for the
            // lock itself, not just the window.
            Thread.Sleep(300);
            Assert.Equal("the old copy", File.ReadAllText(Setup.InstalledExe));
            copy.Dispose();

            // Once the lock is released, Run copies the update over the installed exe, returns 0
            // and starts the installed copy.
            taking.Join();
            Assert.Equal(0, result);
            Assert.True(File.Exists(Paths.WindowFile));
            Assert.Equal(File.ReadAllText(update), File.ReadAllText(Setup.InstalledExe));
            // The started copy runs on its own, so its note is awaited for up to about 5 s.
            for (int i = 0; i < 50 && !File.Exists(Setup.InstalledExe + ".started"); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Setup.InstalledExe + ".started"));
        }
    }
}
