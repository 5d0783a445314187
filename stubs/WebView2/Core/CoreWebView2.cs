// Stand-in for the Edge WebView2 runtime (assembly Microsoft.Web.WebView2.Core), which does not exist on
// Linux. It does the runtime's side of the work: resource filters and requests, navigation, new windows,
// permissions, context menus, downloads and web messages. The page's part is read from standard input,
// one action a line, from the first completed navigation on; every message that the program posts to
// the page is printed on standard output as it is. See the README for the actions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead, MultipleAutomaticDownloads, FileReadWrite, Autoplay }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class CoreWebView2Environment
    {
        private static string loaderFolder;

        public static void SetLoaderDllFolderPath(string folderPath) { loaderFolder = folderPath; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // Like the runtime, nothing starts without the loader in the folder that was set.
            if (loaderFolder == null || !File.Exists(Path.Combine(loaderFolder, "WebView2Loader.dll")))
                throw new DllNotFoundException("WebView2Loader.dll");
            // browserExecutableFolder is ignored and only the EBWebView folder is made, whereas
            // the runtime starts the browser found in that folder when one is given and fills the
            // user data folder with its profile.
            if (userDataFolder != null) Directory.CreateDirectory(Path.Combine(userDataFolder, "EBWebView"));
            return Task.FromResult(new CoreWebView2Environment());
        }

        // The stand-in's version; WEBVIEW2_STANDIN_VERSION plays an older runtime.
        public string BrowserVersionString
        {
            get { return Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_VERSION") ?? "120.0.0.0"; }
        }

        public static int CompareBrowserVersions(string version1, string version2)
        {
            string[] a = version1.Split(' ')[0].Split('.'), b = version2.Split(' ')[0].Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? int.Parse(a[i]) : 0, y = i < b.Length ? int.Parse(b[i]) : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Headers = Headers };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; private set; }
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        public void Complete() { Done.TrySetResult(true); }
    }

    /// <summary>
    /// These settings are only stored: all start false and none changes anything, whereas in the
    /// runtime the status bar, dev tools, browser accelerator keys and general autofill start
    /// enabled and each setting takes effect.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    // Event args whose handler may take a deferral: the runtime goes on once it is completed.
    public class CoreWebView2DeferrableEventArgs : EventArgs
    {
        private CoreWebView2Deferral deferral;
        public CoreWebView2Deferral GetDeferral() { return deferral = new CoreWebView2Deferral(); }
        internal Task Deferred() { return deferral == null ? Task.FromResult(true) : deferral.Done.Task; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : CoreWebView2DeferrableEventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ContextMenuItem
    {
        internal CoreWebView2ContextMenuItem(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind) { PermissionKind = kind; }
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> StateChanged;
        internal void Raise() { if (StateChanged != null) StateChanged(this, null); }
    }

    public class CoreWebView2DownloadStartingEventArgs : CoreWebView2DeferrableEventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation op, string path) { DownloadOperation = op; ResultFilePath = path; }
        public CoreWebView2DownloadOperation DownloadOperation { get; private set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        /// <summary>
        /// Every line that is no action arrives here as a string; the runtime throws
        /// ArgumentException from this method when the page posted something that is not a string.
        /// </summary>
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2
    {
        // The page's side speaks UTF-8 whatever the locale.
        private static readonly TextWriter Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        private static readonly TextReader In = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        private static readonly string[] DefaultMenu = { "back", "forward", "reload", "saveAs", "print", "cut", "copy", "paste", "selectAll", "inspectElement" };
        private readonly SynchronizationContext ui;
        private readonly List<Regex> filters = new List<Regex>();
        private readonly List<string> posted = new List<string>();
        private int seen;
        private bool reading;

        // Made by the WebView2 control on the window's thread, where every event is raised.
        internal CoreWebView2() { ui = SynchronizationContext.Current ?? new SynchronizationContext(); }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // '*' stands for any run of characters, as in the runtime's filters.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// A malformed URI is not refused here, whereas the runtime's Navigate throws
        /// ArgumentException for it.
        /// </summary>
        public async void Navigate(string uri) { await NavigateAsync(uri); }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Print(webMessageAsString);
            lock (posted) { posted.Add(webMessageAsString); Monitor.PulseAll(posted); }
        }

        private async Task NavigateAsync(string uri)
        {
            await Task.Yield(); // like the runtime, Navigate returns before the navigation starts
            var start = new CoreWebView2NavigationStartingEventArgs(uri);
            Raise(NavigationStarting, start);
            if (start.Cancel) { Print("navigation cancelled: " + uri); return; }
            CoreWebView2WebResourceResponse r = await Request(uri);
            // A navigation that no filter serves completes with IsSuccess false here, where the
            // runtime would load the page from the network.
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(r != null && r.StatusCode == 200));
            if (reading) { Print("navigated: " + uri); return; }
            reading = true;
            new Thread(ReadPage) { IsBackground = true }.Start();
        }

        // Asks the program for a resource when one of its filters matches; null when none does (no network here).
        private async Task<CoreWebView2WebResourceResponse> Request(string uri)
        {
            if (!filters.Exists(f => f.IsMatch(uri))) return null;
            var e = new CoreWebView2WebResourceRequestedEventArgs(uri);
            Raise(WebResourceRequested, e);
            await e.Deferred();
            return e.Response;
        }

        private static byte[] Body(CoreWebView2WebResourceResponse r)
        {
            if (r.Content == null) return new byte[0];
            using (var ms = new MemoryStream()) { r.Content.CopyTo(ms); return ms.ToArray(); }
        }

        private async Task Download(string uri, string name)
        {
            CoreWebView2WebResourceResponse r = await Request(uri);
            if (r == null || r.StatusCode != 200) { Print("download failed: " + (r == null ? "not served" : r.StatusCode.ToString())); return; }
            byte[] bytes = Body(r);
            var op = new CoreWebView2DownloadOperation();
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var e = new CoreWebView2DownloadStartingEventArgs(op, Path.Combine(downloads, name));
            Raise(DownloadStarting, e);
            await e.Deferred();
            if (e.Cancel) { Print("download cancelled: " + name); return; }
            try { File.WriteAllBytes(e.ResultFilePath, bytes); op.State = CoreWebView2DownloadState.Completed; }
            catch (Exception) { op.State = CoreWebView2DownloadState.Interrupted; }
            op.Raise();
        }

        // The page's actions; a line that is no action is a web message to the program.
        private async Task Act(string line)
        {
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            if (verb == "fetch" && sp > 0)
            {
                CoreWebView2WebResourceResponse r = await Request(arg);
                Print(r == null ? "not served: " + arg : r.StatusCode + " " + Body(r).Length);
            }
            else if (verb == "download" && arg.Contains(" "))
                await Download(arg.Substring(0, arg.IndexOf(' ')), arg.Substring(arg.IndexOf(' ') + 1));
            else if (verb == "navigate" && sp > 0) await NavigateAsync(arg);
            else if (verb == "open" && sp > 0)
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs(arg);
                Raise(NewWindowRequested, e);
                // When no handler sets Handled, the runtime opens the page in a new popup window;
                // this stub opens none in either case and only prints which it was.
                Print(e.Handled ? "new window handled, none opened: " + arg : "new window not handled: " + arg);
            }
            else if (verb == "permission" && sp > 0)
            {
                var e = new CoreWebView2PermissionRequestedEventArgs((CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), arg, true));
                Raise(PermissionRequested, e);
                // A state left at Default makes the runtime ask the user; this stub asks no one
                // and prints the state as the handler left it.
                Print("permission " + e.PermissionKind + ": " + e.State);
            }
            else if (line == "menu")
            {
                var e = new CoreWebView2ContextMenuRequestedEventArgs();
                foreach (string n in DefaultMenu) e.MenuItems.Add(new CoreWebView2ContextMenuItem(n));
                Raise(ContextMenuRequested, e);
                var names = new List<string>();
                foreach (CoreWebView2ContextMenuItem i in e.MenuItems) names.Add(i.Name);
                Print("menu: " + string.Join(" ", names));
            }
            else Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(line));
        }

        private void ReadPage()
        {
            string line;
            while ((line = In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("wait ")) { Wait(line.Substring(5)); continue; }
                lock (posted) seen = posted.Count;
                var done = new TaskCompletionSource<bool>();
                ui.Post(async _ =>
                {
                    try { await Act(line); }
                    catch (Exception ex) { Print("error: " + ex.Message); }
                    done.SetResult(true);
                }, null);
                done.Task.Wait();
            }
        }

        // Waits for a message, posted since the last action, that starts with the prefix.
        private void Wait(string prefix)
        {
            lock (posted)
            {
                int i;
                while ((i = posted.FindIndex(seen, m => m.StartsWith(prefix))) < 0) Monitor.Wait(posted);
                seen = i + 1;
            }
        }

        private void Raise<T>(EventHandler<T> handler, T e) { if (handler != null) handler(this, e); }

        private static void Print(string s) { lock (Out) Out.WriteLine(s); }
    }
}
