using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelvoTor
{
    // The one window, showing the page the relay serves.
    internal sealed class MainForm : Form
    {
        // How long a frozen page gets to come back before it goes.
        private const int HangGraceMs = 10000;
        /// <summary>
        /// How long the probe script gets to answer once the grace period is over. A page that
        /// never answers has its renderers ended about 30 s after the report (10 s grace plus 20 s
        /// wait).
        /// </summary>
        private const int HangAnswerMs = 20000;

        private static readonly Color PageColor = Color.FromArgb(10, 14, 24);

        // Things a streaming site has no use for and the user should not press:
        // saving, printing and sending the page somewhere, leaving it, reloading
        // it, or reading its source. DevTools stay available only when the
        // developer asks.
        private static readonly System.Collections.Generic.HashSet<string> DroppedMenuItems =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
            {
                "back", "forward", "reload", "saveAs", "print", "createQrCode",
                "share", "webCapture", "openLinkInNewWindow", "saveLinkAs",
                "saveImageAs", "saveMediaAs", "copyLinkToHighlight",
                "copyImageLocation", "copyMediaLocation", "copyLinkLocation",
                "inspectElement"
            };

        // The levels Ctrl+0/+/- step through.
        private static readonly double[] ZoomSteps =
            {
                0.5, 0.67, 0.75, 0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0
            };

        private readonly int relayPort;
        private readonly string dataDir;
        private readonly SingleInstance instance;

        // Replaced by a fresh view when an attempt to start the page fails -
        // see NewView.
        private WebView2 view;
        private CoreWebView2 core;
        private RegisteredWaitHandle showWait;
        private RegisteredWaitHandle quitWait;
        private bool closing;
        private bool hangCheck;
        private FormWindowState shownState = FormWindowState.Normal;
        private bool fullScreen;
        private FormWindowState stateBeforeFull = FormWindowState.Normal;
        private Rectangle boundsBeforeFull;

        // The only address the window is allowed to show. Navigation anywhere
        // else, and the page trying to open a window of its own, is refused.
        private readonly Uri origin = new Uri("http://melvotor.localhost/");

        private readonly bool devTools =
            Environment.GetEnvironmentVariable("MELVOTOR_DEVTOOLS") == "1";

        public MainForm(int relayPort, string dataDir, SingleInstance instance)
        {
            this.relayPort = relayPort;
            this.dataDir = dataDir;
            this.instance = instance;

            Text = "MELVOTOR";
            Icon = LoadIcon();

            // Set before the first view goes up.
            BackColor = PageColor;
            AutoScaleMode = AutoScaleMode.None;
            WindowPlacement.Apply(this);
            // A placement saved as maximised counts as the last shown state even before any
            // resize.
            if (WindowState == FormWindowState.Maximized)
                shownState = FormWindowState.Maximized;

            NewView();
        }

        private static Icon LoadIcon()
        {
            using (var stream = Embedded.Open("app.ico"))
            {
                if (stream != null)
                    return new Icon(stream);
            }
            // A missing icon would be a build mistake, but the window is better
            // off with the executable's icon than with no way of starting at all.
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        // Builds a view and puts it in the window. On the first call there is
        // nothing to take out; on a retry there is.
        private void NewView()
        {
            // The failed view is removed and disposed before its replacement is added, so only one
            // view ever fills the window.
            if (view != null)
            {
                Controls.Remove(view);
                view.Dispose();
            }

            view = new WebView2();
            view.Dock = DockStyle.Fill;

            // The colour WebView2 shows before the page has drawn. Left at its
            // default it is white.
            view.DefaultBackgroundColor = PageColor;

            // The browser's own accelerator keys are off, so Ctrl+0/+/- are
            // handled here.
            view.KeyDown += OnZoomKeys;

            Controls.Add(view);
        }

        private void OnZoomKeys(object sender, KeyEventArgs e)
        {
            // Ctrl combined with Alt (which AltGr also produces) is left to the page, so typed
            // characters are not taken as zoom keys.
            if (!e.Control || e.Alt || view == null)
                return;

            // The current factor may lie between two steps. From 1.05, plus goes to 1.1 and minus
            // to 1.0. At 2.0, plus stays at 2.0.
            double now = view.ZoomFactor;
            double next;
            if (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0)
                next = 1.0;
            else if (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add)
                next = StepZoom(now, +1);
            else if (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract)
                next = StepZoom(now, -1);
            else
                return;

            e.Handled = true;
            // The 0.001 tolerance absorbs floating-point noise in ZoomFactor, so a step that lands
            // on the current level sets nothing.
            if (Math.Abs(next - now) > 0.001)
                view.ZoomFactor = next;
        }

        // The first level past `now` in the given direction, or the last level
        // that way if there is none.
        private static double StepZoom(double now, int way)
        {
            if (way > 0)
            {
                foreach (double s in ZoomSteps)
                    if (s > now + 0.001)
                        return s;
                return ZoomSteps[ZoomSteps.Length - 1];
            }
            for (int i = ZoomSteps.Length - 1; i >= 0; i--)
                if (ZoomSteps[i] < now - 0.001)
                    return ZoomSteps[i];
            return ZoomSteps[0];
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Applied on every handle creation, so a recreated handle gets the dark title bar
            // again.
            Native.DarkTitleBar(Handle, ColorTranslator.ToWin32(PageColor));
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Both waits stay registered until they are unregistered, firing each time their
            // signal is set. They run on a pool thread and so go through OnUiThread.
            showWait = ThreadPool.RegisterWaitForSingleObject(
                instance.ShowSignal, delegate { OnUiThread(ComeForward); },
                null, Timeout.Infinite, false);
            quitWait = ThreadPool.RegisterWaitForSingleObject(
                instance.QuitSignal, delegate { OnUiThread(Close); },
                null, Timeout.Infinite, false);

            await StartPage();
        }

        // Points the page's host name at the loopback port the relay listens on.
        private string Switches()
        {
            // The port is written with the invariant culture so the switch always holds plain
            // digits.
            string args = "--host-resolver-rules=\"MAP melvotor.localhost 127.0.0.1:"
                + relayPort.ToString(CultureInfo.InvariantCulture) + "\"";

            // Opt-in inspection: set MELVOTOR_DEBUG_PORT=<port> to be able to
            // watch the page from outside.
            string debugPort = Environment.GetEnvironmentVariable("MELVOTOR_DEBUG_PORT");
            int debug;
            // Only a number from 1025 to 65535 turns the debug port on. Anything else, including
            // text, is ignored.
            if (!string.IsNullOrEmpty(debugPort) && int.TryParse(debugPort, out debug)
                && debug > 1024 && debug < 65536)
                args += " --remote-debugging-port=" + debug;

            return args;
        }

        private async Task StartPage()
        {
            Exception lastError = null;
            // Up to three attempts, 1.5 s apart. A close during the wait stops further tries.
            for (int attempt = 0; attempt < 3 && !closing; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(1500);
                    if (closing)
                        return;
                    // A view that failed part-way is not reusable.
                    NewView();
                }

                try
                {
                    // The fourth argument turns off single sign-on with the OS account for this
                    // environment.
                    var options = new CoreWebView2EnvironmentOptions(null, null, null, false, null);
                    options.AdditionalBrowserArguments = Switches();

                    CoreWebView2Environment environment =
                        await CoreWebView2Environment.CreateAsync(null, dataDir, options);
                    await view.EnsureCoreWebView2Async(environment);
                    // Success clears the error from any earlier failed attempt.
                    lastError = null;
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            // The window may have been closed or disposed while the awaits above were pending.
            if (closing || IsDisposed)
                return;
            if (lastError != null)
            {
                // Without a page the window has nothing to show.
                Ui.Error("MELVOTOR could not open its page.\n\n" + lastError.Message);
                Close();
                return;
            }

            // core stays null until the page has started. CheckHung tests for that.
            core = view.CoreWebView2;
            Configure();
            core.Navigate(new Uri(origin, "/index.html").AbsoluteUri);
        }

        private void Configure()
        {
            CoreWebView2Settings s = core.Settings;

            s.AreDevToolsEnabled = devTools;
            // With browser accelerators off, F5, Ctrl+R and the browser's zoom keys do nothing by
            // themselves, which is why OnZoomKeys exists.
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreDefaultContextMenusEnabled = true;
            // The page gets no host objects and no web messages, so no path exists for script to
            // reach this code.
            s.AreHostObjectsAllowed = false;
            s.IsWebMessageEnabled = false;

            // Settings an older runtime may not have; where one is missing it
            // is left alone.
            Try(delegate { s.IsGeneralAutofillEnabled = false; });
            Try(delegate { s.IsPasswordAutosaveEnabled = false; });
            Try(delegate { s.IsSwipeNavigationEnabled = false; });
            Try(delegate { s.IsReputationCheckingRequired = false; });

            core.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e)
            {
                if (!IsOurs(e.Uri))
                    e.Cancel = true;
            };
            core.FrameNavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e)
            {
                if (!IsOurs(e.Uri))
                    e.Cancel = true;
            };

            // target="_blank" and friends have nowhere to go in a window with
            // no tabs and no address bar of its own.
            core.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;
            };

            core.PermissionRequested += OnPermissionRequested;

            // No download surface either: a download started from inside the
            // page is cancelled.
            core.DownloadStarting += delegate(object o, CoreWebView2DownloadStartingEventArgs e)
            {
                e.Handled = true;
                e.Cancel = true;
            };

            core.ContextMenuRequested += OnContextMenuRequested;
            core.ProcessFailed += OnProcessFailed;

            core.ContainsFullScreenElementChanged += delegate
            {
                SetFullScreen(core.ContainsFullScreenElement);
            };
        }

        // A runtime without the property fails the call in one of these ways;
        // the setting is then skipped.
        private static void Try(Action set)
        {
            try
            {
                set();
            }
            catch (NotImplementedException) { }
            catch (InvalidCastException) { }
            catch (System.Runtime.InteropServices.COMException) { }
        }

        private bool IsOurs(string uri)
        {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u))
                return false;
            // Only plain http on the origin's host and port counts, with no user name or password
            // in the address. Relative or unparsable addresses are refused, and any path is
            // allowed.
            return u.Scheme == Uri.UriSchemeHttp
                && u.Host == origin.Host
                && u.Port == origin.Port
                && string.IsNullOrEmpty(u.UserInfo);
        }

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Only autoplay on our own page is allowed; the location, the
            // microphone, the camera and the rest are refused.
            bool allow = e.PermissionKind == CoreWebView2PermissionKind.Autoplay
                && IsOurs(e.Uri);

            e.State = allow ? CoreWebView2PermissionState.Allow
                            : CoreWebView2PermissionState.Deny;

            // The decision is not kept in the profile.
            Try(delegate { e.SavesInProfile = false; });
        }

        private void SetFullScreen(bool on)
        {
            if (on == fullScreen || IsDisposed)
                return;
            fullScreen = on;

            SuspendLayout();
            if (on)
            {
                // A minimised window leaves full screen as a normal one rather than minimised
                // again.
                stateBeforeFull = WindowState == FormWindowState.Minimized
                    ? FormWindowState.Normal : WindowState;
                // Bounds is read only after returning to Normal, so the saved rectangle is the
                // restored size and not the maximised or screen-sized one.
                if (WindowState != FormWindowState.Normal)
                    WindowState = FormWindowState.Normal;
                boundsBeforeFull = Bounds;

                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                // The border goes back while the window is Normal, and only then is the earlier
                // state (possibly Maximized) put back on top of it.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = stateBeforeFull;
                // The title bar colour is applied again once the sizable frame returns, as it is
                // after handle creation.
                Native.DarkTitleBar(Handle, ColorTranslator.ToWin32(PageColor));
            }
            ResumeLayout();
        }

        private void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            var items = e.MenuItems;

            // Walking backwards lets RemoveAt take items out without skipping the one that moves
            // into the freed slot.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                string name = items[i].Name;
                if (!DroppedMenuItems.Contains(name))
                    continue;
                // With DevTools on, the inspect item is the one dropped entry that stays.
                if (devTools && name == "inspectElement")
                    continue;
                items.RemoveAt(i);
            }

            // Dropping items can leave a divider first, last, or doubled up.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                bool divider = items[i].Kind == CoreWebView2ContextMenuItemKind.Separator;
                bool doubled = i > 0 && items[i - 1].Kind == CoreWebView2ContextMenuItemKind.Separator;
                bool edge = i == 0 || i == items.Count - 1;
                if (divider && (edge || doubled))
                    items.RemoveAt(i);
            }

            // An empty menu is not shown at all.
            if (items.Count == 0)
                e.Handled = true;
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // Shutting the process down is what produces some of these; acting
            // on them would reload or restart a window that is leaving.
            if (closing)
                return;

            // The view and the browser process survive a renderer exit, so reloading the same core
            // is enough.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                // The page is gone; load it again.
                core.Reload();
                return;
            }

            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                CheckHung();
                return;
            }

            // Without the browser process the window cannot recover.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                Ui.Error("MELVOTOR's page stopped unexpectedly. Please open MELVOTOR again.");
                Close();
            }
        }

        // A page can be frozen while its processes are alive. It is questioned
        // with something harmless, and if it does not answer the renderer
        // under it is ended - which WebView2 reports as an exit and the page
        // is reloaded from there.
        private async void CheckHung()
        {
            if (hangCheck)
                return;
            // Only one check runs at a time. Further unresponsive reports during the wait are
            // dropped, and the finally block always clears the flag, even when the check ends
            // early.
            hangCheck = true;
            try
            {
                await Task.Delay(HangGraceMs);
                // The window may have closed during the grace period, or the page may not have
                // started at all.
                if (closing || IsDisposed || core == null)
                    return;

                Task answered = core.ExecuteScriptAsync("1");
                Task timer = Task.Delay(HangAnswerMs);
                // The probe counts as answered whenever the script task finishes first, even with
                // an error. Only a page silent for the full HangAnswerMs has its renderers ended.
                if (await Task.WhenAny(answered, timer) == answered)
                    return;
                // A close during the wait also ends the check without touching any process.
                if (closing || IsDisposed)
                    return;

                // Every renderer process of the environment is ended, not just the one under this
                // page. The exit that follows is reported as RenderProcessExited, which
                // OnProcessFailed answers with a reload.
                foreach (CoreWebView2ProcessInfo process in core.Environment.GetProcessInfos())
                {
                    if (process.Kind != CoreWebView2ProcessKind.Renderer)
                        continue;
                    try
                    {
                        using (Process p = Process.GetProcessById(process.ProcessId))
                            p.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                hangCheck = false;
            }
        }

        private void ComeForward()
        {
            const int SW_RESTORE = 9;
            if (WindowState == FormWindowState.Minimized)
                Native.ShowWindow(Handle, SW_RESTORE);
            if (!Visible)
                Show();

            // Windows may refuse the foreground; then the taskbar button
            // flashes instead.
            Activate();
            Native.SetForegroundWindow(Handle);
            if (Native.GetForegroundWindow() != Handle)
            {
                // Turning TopMost on and off again raises the window in the z-order without
                // leaving it on top.
                TopMost = true;
                TopMost = false;
                Native.Flash(Handle);
            }
        }

        private void OnUiThread(MethodInvoker action)
        {
            // The window may already be gone by the time a wait fires.
            try
            {
                // BeginInvoke needs a live handle. The handle can still be destroyed between this
                // check and the call, which is what the catch is for.
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The last state the window was showing, so a window minimised
            // from maximised is saved as maximised.
            if (WindowState != FormWindowState.Minimized && !fullScreen)
                shownState = WindowState;
        }

        // On a DPI change the window takes the size Windows suggests.
        protected override void WndProc(ref Message m)
        {
            const int WM_DPICHANGED = 0x02E0;
            const uint SWP_NOZORDER = 0x0004;
            const uint SWP_NOACTIVATE = 0x0010;

            if (m.Msg == WM_DPICHANGED && !fullScreen)
            {
                // LParam points at the rectangle Windows suggests for the new DPI. In full screen
                // it is ignored so the window keeps covering the screen.
                var suggested = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
                Native.SetWindowPos(Handle, IntPtr.Zero,
                    suggested.Left, suggested.Top,
                    suggested.Right - suggested.Left, suggested.Bottom - suggested.Top,
                    SWP_NOZORDER | SWP_NOACTIVATE);
                // A zero result tells Windows the message was handled.
                m.Result = IntPtr.Zero;
                return;
            }

            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Set first, so process failures during shutdown are ignored.
            closing = true;

            if (fullScreen)
            {
                // In full screen, Bounds is the whole screen, so the size from before full screen
                // is saved instead.
                WindowPlacement.Save(boundsBeforeFull,
                                     stateBeforeFull == FormWindowState.Maximized);
            }
            else
            {
                // A minimise is distinguished from a full-size restore by what
                // the window was last showing, not by WindowState at close time.
                WindowPlacement.Save(this, shownState == FormWindowState.Maximized);
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The waits are unregistered so a later show or quit signal no longer calls into the
            // closed window.
            if (showWait != null)
                showWait.Unregister(null);
            if (quitWait != null)
                quitWait.Unregister(null);
            base.OnFormClosed(e);
        }
    }
}
