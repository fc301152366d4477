/*
 * Drives MainForm in this process: windows are shown, their messages pumped by hand through
 * Application.DoEvents until a condition holds, and keys sent with xdotool to real window handles.
 * The tests check that bounds persist through the window file between two forms on one
 * SingleInstance. They also check that zoom keys step through fixed levels and that navigation
 * away from the page's origin is blocked.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MelvoTor;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace MelvoTor.Tests
{
    public class WindowTests
    {
        public WindowTests() { Assert.NotNull(Sandbox.Root); }

        // Shows the window and pumps its messages until its page has started.
        internal static WebView2 Shown(MainForm window)
        {
            window.Show();
            // The web view is taken as the form's first control, so MainForm must add it before
            // any other.
            var view = (WebView2)window.Controls[0];
            // CoreWebView2 stays null until the view has started, which needs the message loop
            // pumped.
            Assert.True(Until(() => view.CoreWebView2 != null));
            return view;
        }

        // A window shown on a SingleInstance of its own, closed after use as a user would close
        // it: one only disposed keeps its waits on the show and quit signals, which would take a
        // later window's signal.
        internal static void InShownWindow(Action<MainForm, WebView2> use)
        {
            // Close runs before the window and instance are disposed, even when use throws.
            using (var instance = new SingleInstance())
            using (var window = new MainForm(Paths.RelayPorts[0], Paths.DataDir, instance))
            {
                try { use(window, Shown(window)); }
                finally { window.Close(); }
            }
        }

        // Pumps the window's messages until done, for up to 10 s.
        internal static bool Until(Func<bool> done)
        {
            // 500 rounds of 20 ms give the 10 s limit; done is checked once more at the end, so a
            // condition met during the last sleep still counts.
            for (int i = 0; i < 500 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        internal static string Xdotool(string args)
        {
            var info = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                // Output is read to its end before waiting, so a full pipe cannot stall xdotool.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void APlacementSavedOnCloseIsAppliedAtTheNextStart()
        {
            // Starting without a window file means the second form can only get the chosen bounds
            // from what the first saved on Close.
            File.Delete(Paths.WindowFile);
            var chosen = new Rectangle(40, 50, 700, 500);
            using (var instance = new SingleInstance())
            {
                using (var window = new MainForm(Paths.RelayPorts[0], Paths.DataDir, instance))
                {
                    window.Show();
                    window.Bounds = chosen;
                    // DoEvents lets the move and resize be handled before Close saves the
                    // placement.
                    Application.DoEvents();
                    window.Close();
                }
                // The second form on the same instance has the saved bounds from its constructor,
                // before any Show.
                using (var window = new MainForm(Paths.RelayPorts[0], Paths.DataDir, instance))
                    Assert.Equal(chosen, window.Bounds);
            }
        }

        [Fact]
        public void CtrlPlusMinusAndZeroStepTheZoomWithinItsLevels()
        {
            InShownWindow((window, view) =>
            {
                view.Focus();
                // Each line's keys end with the one that moves the zoom: the keys before it leave
                // it as it is.
                Func<string, double> type = keys =>
                {
                    // Each step waits for the zoom to differ from its value before the keys, so
                    // keys that change nothing run out the 10 s of Until.
                    double before = view.ZoomFactor;
                    Xdotool("key --window " + view.Handle + " " + keys);
                    Until(() => view.ZoomFactor != before);
                    return view.ZoomFactor;
                };
                // From 1.0 the steps go 1.1 then 1.25 and back, and ctrl+0 resets to 1.0. A bare
                // plus and ctrl+alt+plus leave the zoom alone, so only ctrl+minus moves it to 0.9.
                Assert.Equal(1.1, type("ctrl+plus"));
                Assert.Equal(1.25, type("ctrl+plus"));
                Assert.Equal(1.1, type("ctrl+minus"));
                Assert.Equal(1.0, type("ctrl+0"));
                Assert.Equal(0.9, type("plus ctrl+alt+plus ctrl+minus"));
                // Set directly to 2.0 or 0.5, the two keys end on 1.75 and 0.67, the levels next
                // to those values.
                view.ZoomFactor = 2.0;
                Assert.Equal(1.75, type("ctrl+plus ctrl+minus"));
                view.ZoomFactor = 0.5;
                Assert.Equal(0.67, type("ctrl+minus ctrl+plus"));
            });
        }

        [Fact]
        public void ThePageCannotLeaveItsOrigin()
        {
            InShownWindow((window, view) =>
            {
                CoreWebView2 core = view.CoreWebView2;
                string page = core.Source;
                // The page is served from melvotor.localhost; another host, another port or a user
                // part in the URL each leave Source as it was.
                Assert.Equal("http://melvotor.localhost/index.html", page);
                foreach (string away in new[] { "http://other.localhost/", "http://melvotor.localhost:8080/", "http://user@melvotor.localhost/" })
                {
                    core.Navigate(away);
                    Assert.Equal(page, core.Source);
                }
                // A path under /dl/ on the same origin still loads.
                core.Navigate("http://melvotor.localhost/dl/a.ts");
                Assert.Equal("http://melvotor.localhost/dl/a.ts", core.Source);
            });
        }
    }
}
