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

        [Fact]
        public void TheStartAnswersPingAndHasUnpackedThePage()
        {
            string root = Sandbox.NewRoot();
            string exe = typeof(Paths).Assembly.Location;
            bool mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "") { UseShellExecute = false };
            info.EnvironmentVariables["MELVOTOR_TEST_ROOT"] = root;
            using (Process child = Process.Start(info))
            {
                try
                {
                    string ping = null;
                    for (int i = 0; i < 60 && ping == null; i++)
                    {
                        Thread.Sleep(500);
                        foreach (int port in Paths.RelayPorts)
                            try
                            {
                                var client = new WebClient();
                                client.Headers["X-KTV"] = "1";
                                ping = client.DownloadString("http://127.0.0.1:" + port + "/api/ping");
                                break;
                            }
                            catch (WebException) { }
                    }
                    Assert.Equal("{\"ok\":true,\"version\":\"1.10.0\",\"streams\":0}", ping);
                    Assert.True(File.Exists(Path.Combine(root, "MELVOTOR", "runtime", BuildInfo.Version + "-" + BuildInfo.Hash, "web", "index.html")));
                }
                finally { child.Kill(); }
            }
        }

        [Fact]
        public void UnpackRemovesAnOldBuildNotInUseAndKeepsOneThatIs()
        {
            string idle = Path.Combine(Paths.RuntimeRoot, "0.9.0-idle"), busy = Path.Combine(Paths.RuntimeRoot, "0.9.0-busy");
            Directory.CreateDirectory(idle);
            Directory.CreateDirectory(busy);
            File.WriteAllText(Path.Combine(idle, "WebView2Loader.dll"), "");
            string loader = Path.Combine(busy, "WebView2Loader.dll");
            File.WriteAllText(loader, "");
            using (new FileStream(loader, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                string folder = Embedded.Unpack();
                Assert.True(File.Exists(Path.Combine(folder, "web", "index.html")));
                Assert.False(Directory.Exists(idle));
                Assert.True(Directory.Exists(busy));
            }
            Directory.Delete(busy, true);
        }

        [Fact]
        public void ASecondCopyFindsTheFirstAndItsShowSignalReachesIt()
        {
            using (var first = new SingleInstance())
            using (var second = new SingleInstance())
            {
                Assert.True(first.First);
                Assert.False(second.First);
                second.ShowSignal.Set();
                Assert.True(first.ShowSignal.WaitOne(5000));
            }
        }

        [Fact]
        public void AnUpdateAsksTheRunningCopyToQuitThenTakesTheInstalledCopysPlace()
        {
            string update = Path.Combine(Paths.Home, Updater.Folder, "MELVOTOR.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(update));
            // Stands for the new exe: started, it leaves a note beside itself.
            File.WriteAllText(update, "#!/bin/sh\necho started > \"$0.started\"\n");
            Process.Start("chmod", "+x \"" + update + "\"").WaitForExit();
            File.WriteAllText(Setup.InstalledExe, "the old copy");

            var ready = new ManualResetEvent(false);
            bool quitAsked = false, oldUntilEnded = false;
            var running = new Thread(delegate()
            {
                using (var copy = new SingleInstance())
                {
                    ready.Set();
                    quitAsked = copy.QuitSignal.WaitOne(10000);
                    Thread.Sleep(300);
                    oldUntilEnded = File.ReadAllText(Setup.InstalledExe) == "the old copy";
                }
            });
            running.Start();
            ready.WaitOne();

            Assert.Equal(0, Program.Run(update));
            running.Join();
            Assert.True(quitAsked);
            Assert.True(oldUntilEnded);
            Assert.Equal(File.ReadAllText(update), File.ReadAllText(Setup.InstalledExe));
            for (int i = 0; i < 50 && !File.Exists(Setup.InstalledExe + ".started"); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Setup.InstalledExe + ".started"));
        }
    }
}
