// A plain stand-in for Microsoft.Web.WebView2 (Core and WinForms) where no WebView2 runtime can
// be had: it holds only the members that src/ uses. It reports a runtime version, or none where
// the runtime folder named by its argument or by WEBVIEW2_BROWSER_EXECUTABLE_FOLDER holds no
// msedgewebview2.exe. It completes its tasks at once, and its Navigate raises NavigationStarting
// and keeps the address unless that was cancelled. It draws and fetches nothing; its view is a
// plain Control.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

#pragma warning disable 67 // the events that only a real browser raises

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language,
            string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount,
            object customSchemeRegistrations)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Does nothing here; the library's call sets the folder that WebView2Loader.dll is loaded
        /// from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folder)
        {
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            string folder = browserExecutableFolder ?? System.Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !System.IO.File.Exists(System.IO.Path.Combine(folder, "msedgewebview2.exe")))
                throw new WebView2RuntimeNotFoundException();
            // A null or unset folder, or one holding msedgewebview2.exe, gives this fixed string.
            // The library reports the installed runtime's version and throws
            // WebView2RuntimeNotFoundException when none is installed.
            return "0.0.0.0 stand-in";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // All three arguments are ignored here: no browser process starts and no user data
            // folder is made, unlike in the library.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos()
        {
            // Always empty here; the library lists the browser's running processes.
            return new CoreWebView2ProcessInfo[0];
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsReputationCheckingRequired { get; set; }
    }

    public class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // NavigationStarting runs inside this call here; in the library, Navigate returns at
            // once and the event comes later.
            NavigationStarting?.Invoke(this, e);
            if (!e.Cancel) Source = uri;
        }

        public void Reload()
        {
            Navigate(Source);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // No page runs here, so every script answers as one that gave nothing back.
            return Task.FromResult("null");
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public enum CoreWebView2PermissionKind { Autoplay }

    public enum CoreWebView2PermissionState { Allow, Deny }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public enum CoreWebView2ContextMenuItemKind { Separator }

    public class CoreWebView2ContextMenuItem
    {
        public string Name { get; internal set; }
        public CoreWebView2ContextMenuItemKind Kind { get; internal set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
        public bool Handled { get; set; }
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public enum CoreWebView2ProcessKind { Renderer }

    public class CoreWebView2ProcessInfo
    {
        public int ProcessId { get; internal set; }
        public CoreWebView2ProcessKind Kind { get; internal set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor { get; set; } = 1.0;

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // A null environment stays null here, while the WinForms control creates a default
            // environment for it.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment);
            return Task.FromResult(0);
        }
    }
}
