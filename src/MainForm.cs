/*
 * Runs a frameless WinForms window that hosts a WebView2 page, passes string messages back and
 * forth with that page, and does the disk, download and update work the page asks for. On Load it
 * waits for the page bytes and the WebView2 environment, then Setup installs request filters and
 * handlers, then the page is navigated. Three flows share state. The folder scan (PickAutoDir,
 * CollectXlsx, StartAuto) fills autoRoot and autoFiles, which ServeAdd and ServeAutoFile use to
 * stream files to the page. The batch flow (batch-sub, OnDownload, BatchTarget) routes downloads
 * into batchDir, and the update flow downloads, checks and runs a signed installer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Draws its own resize border and top strip, so WndProc, UpdateEdge, OnPaint and OnResize work
/// together to replace the standard Win32 frame.
/// </summary>
internal class MainForm : Form
{
    private readonly WebView2 web;
    private readonly Splash splash;
    /// <summary>
    /// Cleared when the runtime rejects IsNonClientRegionSupportEnabled; the page is then told
    /// "nodrag" on ready, and it can ask for a move with the "drag" message instead.
    /// </summary>
    private bool nativeDrag = true;
    /// <summary>
    /// Base for version.txt and the "&lt;version&gt;.zip" downloads; the VTVL_UPDATE_BASE
    /// environment variable overrides it, and it must end with a slash because file names are
    /// appended directly.
    /// </summary>
    private string updateBase = Environment.GetEnvironmentVariable("VTVL_UPDATE_BASE") ?? "https://app-site.example/";
    private Version currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
    /// <summary>
    /// Appended unchanged after "/S /UPDATE" when the installer is started; while it is empty the
    /// installer gets just those two switches.
    /// </summary>
    private string setupArgs = "";
    /// <summary>
    /// Blocks a second InstallUpdate while one is running; it is reset only on failure, because
    /// success closes the window.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Full path of the folder picked for the scan; ServeAdd and NewBatchDir return their failure
    /// value while it is null.
    /// </summary>
    private string autoRoot;
    /// <summary>
    /// Folder-name prefixes that the scan skips, so output folders such as "Da_sua_tu_dong (2)"
    /// from an earlier run are not scanned again.
    /// </summary>
    private static readonly string[] OutDirs = { AutoOut, QcOut, "Ban_cuoi", "Can_sua_tay" };
    /// <summary>
    /// Files the page may read, where a file's id is its index here; StartAuto replaces the list,
    /// ServeAdd appends to it and "batch-end" empties it.
    /// </summary>
    private string[] autoFiles = new string[0];
    /// <summary>
    /// Target root for batch downloads; while it is null, OnDownload never takes the batch branch.
    /// </summary>
    private string batchDir;
    private string batchSub = "";
    /// <summary>
    /// One-shot flag. "batch-sub:" sets it, and the next download uses it up, so each download the
    /// page wants routed needs its own batch-sub message.
    /// </summary>
    private bool batchNext;
    private string lastBatchDir;
    private readonly string dataRoot;
    private readonly string saveDir;
    private readonly Task<byte[]> pageTask;
    private readonly Task<CoreWebView2Environment> envTask;
    /// <summary>
    /// Whole page, filled from pageTask on Load; each request for a PageRoot URL gets a new
    /// MemoryStream over it.
    /// </summary>
    private byte[] page;
    private string lastAutoRoot;

    private const int WM_NCCALCSIZE = 0x0083;
    private const int WM_NCHITTEST = 0x0084;
    private const int SM_CXSIZEFRAME = 32;
    private const int SM_CYSIZEFRAME = 33;
    private const int SM_CXPADDEDBORDER = 92;
    private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
    /// <summary>
    /// Width in pixels of the resize strip, the red top band and the form padding when the window
    /// is not maximized.
    /// </summary>
    private const int EDGE = 4;
    private static readonly Color Red = Color.FromArgb(0x8E, 0x1F, 0x21);
    /// <summary>
    /// Virtual origin of the page; every URL under it is answered with the same page bytes.
    /// </summary>
    private const string PageRoot = "file:///vtvl-app/";
    private const string AutoSrc = "http://vtvl-nguon.invalid/";
    private const string AutoOut = "Da_sua_tu_dong";
    private const string QcOut = "Kiem_tra_loi";
    private static readonly string Sep = Path.DirectorySeparatorChar.ToString();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    public MainForm(string dataRoot, string saveDir, Task<byte[]> pageTask, Task<CoreWebView2Environment> envTask, string title)
    {
        this.dataRoot = dataRoot;
        this.saveDir = saveDir;
        this.pageTask = pageTask;
        this.envTask = envTask;
        Text = title;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(207, 212, 219);

        // Example at 1.5 scale on a 1920x1040 work area: 1320*1.5=1980 is capped to
        // 1920*92/100=1766, and 840*1.5=1260 is capped to 1040*92/100=956, so the window is
        // centred at 1766x956.
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        float dpi;
        using (Graphics g = CreateGraphics())
            dpi = g.DpiX / 96f;
        int w = Math.Min((int)(1320 * dpi), work.Width * 92 / 100);
        int h = Math.Min((int)(840 * dpi), work.Height * 92 / 100);
        // The minimum of 1024x620 is scaled by DPI but never larger than the work area, so a small
        // screen can still show the window.
        MinimumSize = new Size(Math.Min((int)(1024 * dpi), work.Width), Math.Min((int)(620 * dpi), work.Height));
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2, w, h);
        DoubleBuffered = true;

        web = new WebView2();
        web.DefaultBackgroundColor = Color.FromArgb(245, 246, 248);
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        splash = new Splash();
        Controls.Add(splash);
        // The splash covers the WebView until the first NavigationCompleted hides it.
        splash.BringToFront();
        // Sets the padding before the first layout so the resize strip exists from the start.
        UpdateEdge();

        Load += async (s, e) =>
        {
            try
            {
                Program.Mark("load");
                // A fault in pageTask is reported as a changed or damaged install, and the window
                // closes before any WebView work starts.
                try { page = await pageTask; Program.Mark("giai-ma"); }
                catch (Exception) { MessageBox.Show("Tệp phần mềm đã bị thay đổi hoặc hỏng. Hãy cài đặt lại phần mềm.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); return; }
                CoreWebView2Environment env;
                try { env = await envTask; } catch (Exception) { Program.RuntimeMissing(); Close(); return; }
                if (CoreWebView2Environment.CompareBrowserVersions(env.BrowserVersionString, "109.0.0.0") < 0) { Program.RuntimeMissing(); Close(); return; }
                Program.Mark("env");
                await web.EnsureCoreWebView2Async(env);
                Program.Mark("controller");
                // Setup must run before Navigate, so the request filter that serves PageRoot is in
                // place when the first request arrives.
                Setup(env);
                web.CoreWebView2.NavigationCompleted += (s2, e2) => { Program.Mark("nav-completed"); splash.Visible = false; Program.FlushMarks(dataRoot); };
                web.CoreWebView2.Navigate(PageRoot + "index.html");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không khởi động được phần mềm: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        };

    }

    private void Setup(CoreWebView2Environment env)
    {
        CoreWebView2 c = web.CoreWebView2;
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.AreDevToolsEnabled = false;
        c.Settings.AreBrowserAcceleratorKeysEnabled = false;
        c.Settings.IsGeneralAutofillEnabled = false;
        c.Settings.IsPasswordAutosaveEnabled = false;
        // Older runtimes throw on this setter; the catch keeps startup going and falls back to
        // message-based dragging.
        try { c.Settings.IsNonClientRegionSupportEnabled = true; } catch (Exception) { nativeDrag = false; }
        // With these three filters every page, http and https request reaches the handler below,
        // which serves only the page and the scanned files and answers everything else with 403.
        c.AddWebResourceRequestedFilter(PageRoot + "*", CoreWebView2WebResourceContext.All);
        c.AddWebResourceRequestedFilter("http://*", CoreWebView2WebResourceContext.All);
        c.AddWebResourceRequestedFilter("https://*", CoreWebView2WebResourceContext.All);
        c.WebResourceRequested += (s, e) =>
        {
            // The AutoSrc check must come first, because those URLs also match the http filter and
            // would otherwise be blocked.
            if (e.Request.Uri.StartsWith(AutoSrc, StringComparison.OrdinalIgnoreCase)) { ServeAutoFile(env, e); return; }
            e.Response = e.Request.Uri.StartsWith(PageRoot, StringComparison.OrdinalIgnoreCase)
                ? env.CreateWebResourceResponse(new MemoryStream(page), 200, "OK", "Content-Type: text/html; charset=utf-8")
                : env.CreateWebResourceResponse(null, 403, "Blocked", "");
        };
        // Any navigation away from PageRoot is cancelled, and NewWindowRequested marks popups as
        // handled so no window opens.
        c.NavigationStarting += (s, e) => { if (!e.Uri.StartsWith(PageRoot, StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
        c.NewWindowRequested += (s, e) => e.Handled = true;
        // Gỡ menu ngữ cảnh của trình duyệt, chỉ giữ cắt, sao chép, dán và chọn tất cả
        c.ContextMenuRequested += (s, e) =>
        {
            for (int i = e.MenuItems.Count - 1; i >= 0; i--)
            {
                string n = e.MenuItems[i].Name;
                if (n != "cut" && n != "copy" && n != "paste" && n != "selectAll") e.MenuItems.RemoveAt(i);
            }
        };
        c.PermissionRequested += (s, e) =>
        {
            // Multiple automatic downloads are the only permission granted, so a batch can save
            // many files without a prompt for each; every other kind is denied.
            e.State = e.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };
        c.DownloadStarting += OnDownload;
        c.WebMessageReceived += (s, e) =>
        {
            // m is null for non-string messages, which is why each prefix test checks for null
            // first.
            string m = e.TryGetWebMessageAsString();
            if (m == "min") { WindowState = FormWindowState.Minimized; return; }
            if (m == "max") { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; return; }
            if (m == "close") { Close(); return; }
            if (m == "ready")
            {
                PostWindowState();
                if (!nativeDrag) web.CoreWebView2.PostWebMessageAsString("nodrag");
                return;
            }
            if (m == "open-author") { OpenAuthorPage(); return; }
            if (m == "batch-dest") { PickBatchDir(); return; }
            if (m == "auto-pick") { PickAutoDir(AutoOut, "auto-list:", "Chọn thư mục chứa các tệp Excel cần sửa"); return; }
            if (m == "qc-pick") { PickAutoDir(QcOut, "qc-list:", "Chọn thư mục chứa các tệp Excel cần kiểm tra lỗi"); return; }
            // The text after the 10-character prefix is the subfolder inside batchDir; BatchTarget
            // resolves it when the next download starts.
            if (m != null && m.StartsWith("batch-sub:")) { batchSub = m.Substring(10); batchNext = true; return; }
            // Ends a batch by clearing the target, the subfolder, the one-shot flag and the scan
            // state, so later downloads go back to /DEST= or the save dialog and old file ids stop
            // resolving.
            if (m == "batch-end") { batchDir = null; batchSub = ""; batchNext = false; autoFiles = new string[0]; autoRoot = null; return; }
            if (m != null && m.StartsWith("serve-add:")) { Post("serve-added:" + ServeAdd(m.Substring(10))); return; }
            if (m != null && m.StartsWith("batch-newdir:")) { Post("batch-dir:" + NewBatchDir(m.Substring(13))); return; }
            if (m == "batch-open") { OpenBatchDir(); return; }
            if (m == "check-update") { CheckUpdate(false); return; }
            if (m == "check-update:manual") { CheckUpdate(true); return; }
            if (m != null && m.StartsWith("update-install:")) { InstallUpdate(m.Substring(15)); return; }
            // Only acted on in the Normal state, after mouse capture is released, so a maximized
            // or minimized window is never dragged.
            if (m == "drag" && WindowState == FormWindowState.Normal)
            {
                ReleaseCapture();
                SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            }
        };
    }

    /// <summary>
    /// Messages can arrive from async callbacks after the form has closed or before the WebView is
    /// ready, so both cases are dropped.
    /// </summary>
    private void Post(string m) { if (IsDisposed) return; if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsString(m); }

    private Version Short(Version v) { return new Version(v.Major, v.Minor, Math.Max(v.Build, 0)); }
    private static WebRequest NewRequest(string url, int timeout)
    {
        // The OR adds TLS 1.2 to the process-wide protocol set without removing the ones already
        // enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        WebRequest r = WebRequest.Create(url);
        r.Timeout = timeout;
        r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        HttpWebRequest h = r as HttpWebRequest; if (h != null) { h.ReadWriteTimeout = timeout; h.UserAgent = "VTVL"; }
        return r;
    }
    private static string FetchText(string url)
    {
        using (WebResponse r = NewRequest(url, 6000).GetResponse())
        using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
        {
            // A single Read of at most 256 characters is kept, which is enough for the version
            // line parsed in CheckUpdate.
            char[] buf = new char[256];
            int n = sr.Read(buf, 0, buf.Length);
            return new string(buf, 0, n);
        }
    }
    private async void CheckUpdate(bool manual)
    {
        try
        {
            // Automatic checks are skipped with no network and stay silent on any error; only a
            // manual check reports "none" or the error to the page.
            if (!manual && !NetworkInterface.GetIsNetworkAvailable()) return;
            Task<string> work = Task.Run(() => FetchText(this.updateBase + "version.txt"));
            // The 10-second race covers the whole fetch on top of the 6-second request timeout; on
            // timeout the pool task still runs, but its result is ignored.
            if (await Task.WhenAny(work, Task.Delay(10000)) != work) throw new TimeoutException("hết thời gian chờ");
            string text = await work;
            // Only three leading numbers count, so "1.5.0 beta" gives 1.5.0 and the text after
            // them is ignored.
            Match m = Regex.Match(text, @"^\s*(\d+)\.(\d+)\.(\d+)");
            if (!m.Success) throw new InvalidDataException("tệp version.txt không đúng dạng");
            Version remote = new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
            if (remote > this.Short(this.currentVersion))
                this.Post("update-available:" + remote.ToString(3) + "|" + this.Short(this.currentVersion).ToString(3));
            else if (manual)
                this.Post("update-none:" + this.Short(this.currentVersion).ToString(3));
        }
        catch (Exception ex)
        {
            if (manual) this.Post("update-error:Không kiểm tra được phiên bản mới: " + ex.Message);
        }
    }

    private async void InstallUpdate(string ver)
    {
        if (this.updating) return;
        this.updating = true;
        try
        {
            Version target = new Version(ver);
            if (target <= this.Short(this.currentVersion)) throw new InvalidDataException("phiên bản không mới hơn bản đang dùng");
            // Each target version gets its own temp folder, which is deleted and recreated so
            // files from an earlier try are never reused.
            string dir = Path.Combine(Path.GetTempPath(), "VTVL_cap_nhat_" + target.ToString(3));
            string url = this.updateBase + target.ToString(3) + ".zip";
            string zip = Path.Combine(dir, target.ToString(3) + ".zip");
            // The download loop runs on a pool thread, so progress is sent to the UI thread with
            // BeginInvoke before it is posted.
            Action<int> progress = pct => this.BeginInvoke(new Action(() => this.Post("update-progress:" + pct)));
            string path = await Task.Run(() =>
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                using (WebResponse r = NewRequest(url, 20000).GetResponse())
                using (Stream src = r.GetResponseStream())
                using (FileStream fs = File.Create(zip))
                {
                    long total = r.ContentLength, got = 0;
                    byte[] buf = new byte[81920];
                    int n, last = -1;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        got += n;
                        // The running count caps the download at 100 MB, whatever ContentLength
                        // claims.
                        if (got > 100L * 1024 * 1024) throw new InvalidDataException("tệp cập nhật quá lớn");
                        // Example: total 2,000,000 and got 500,000 gives 25; with no length the
                        // value stays 0, and posting only on change sends each percent at most
                        // once.
                        int pct = total > 0 ? (int)(got * 100 / total) : 0;
                        if (pct != last) { last = pct; progress(pct); }
                    }
                }
                // Only the path returned after the signature and version checks is ever started.
                return ExtractVerified(zip, dir, target);
            });
            // The page is told first, and the short delay gives it time to react before the
            // installer starts silently and this window closes.
            this.Post("update-run:");
            await Task.Delay(400);
            Process.Start(path, "/S /UPDATE" + this.setupArgs);
            this.Close();
        }
        catch (Exception ex)
        {
            // Clearing the flag lets the page try again after the error is shown.
            this.updating = false;
            this.Post("update-error:" + ex.Message);
        }
    }

    // Giải nén, kiểm tra chữ ký RSA của bộ cài rồi mới trả đường dẫn
    private static string ExtractVerified(string zipPath, string dir, Version target)
    {
        using (ZipArchive a = ZipFile.OpenRead(zipPath))
        {
            ZipArchiveEntry exe = null, sig = null;
            // If several .exe entries exist, the last one in archive order is used, and its
            // signature must be named the same plus ".sig".
            foreach (ZipArchiveEntry e in a.Entries) if (e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe = e;
            if (exe == null) throw new InvalidDataException("tệp cập nhật không có bộ cài");
            foreach (ZipArchiveEntry e in a.Entries) if (e.Name.Equals(exe.Name + ".sig", StringComparison.OrdinalIgnoreCase)) sig = e;
            if (sig == null) throw new InvalidDataException("tệp cập nhật không có chữ ký");
            // The uncompressed length is checked before the installer is read fully into memory.
            if (exe.Length > 80 * 1024 * 1024) throw new InvalidDataException("bộ cài quá lớn");
            byte[] data;
            using (Stream s = exe.Open())
            using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
            byte[] sigBytes;
            using (Stream s = sig.Open())
            using (StreamReader sr = new StreamReader(s)) sigBytes = Convert.FromBase64String(sr.ReadToEnd().Trim());
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) /* PROV_RSA_AES */))
            {
                rsa.FromXmlString("<RSAKeyValue><Modulus>oqdjHrwxh5rhR1tZC3cjN6x91kALeJhWPCX6IVZxFtWUJDmL/QpNI/6bQ4XHpJfXbpAuOdvanHLNE6JXoJ2cbBNIWplgOJO1+fO/A2Em0QSgoltiV1mOD62VQlSmd6TED/5/eEgfujDgj5VnvTmQCA+NNOMz83vfbG9qM/LbqOayvhpA9K6GmMKmAoiQpbeqC5q6i5vwx1QQStbLBGGWrjfbmRHoqL2h/uehUd9F8dHsRl7faoasIv8e294hfij3mzJVW/DXD5WBnqaYEkE2v29OKm/ET0VwhYWsgsFyF8gzONj0xOXWBTbubrXQTy92cNgeJ/4Gx2kl741+OWXzaBCRTG597/J8hyf6JQSaUVr01/5FPxf5cxWcoModUDV8qkvjBBc3mgDKIj6HQe1Obr8TgKE7xACVRgJQvdSdLyVs1JrQgw0+8uacrw0QbnGYdPuYOVclUrU11vN0QBKWTTIKc/udaLxrRKXVSJ4VZZdPb8/GNFAZbKz/mt5b9eVR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // VerifyData hashes the installer bytes with SHA-256 and checks the PKCS#1
                // signature against the built-in public key; any mismatch throws, so nothing is
                // written.
                if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sigBytes))
                    throw new InvalidDataException("chữ ký bộ cài không hợp lệ, không cài");
            }
            string setupPath = Path.Combine(dir, "VTVL-Setup-" + target.ToString(3) + ".exe");
            File.WriteAllBytes(setupPath, data);
            // Bộ cài tải về phải khớp phiên bản đã kiểm tra
            string got = (FileVersionInfo.GetVersionInfo(setupPath).ProductVersion ?? "").Trim();
            if (got != target.ToString(3)) throw new InvalidDataException("bộ cài là phiên bản " + got + ", không khớp " + target.ToString(3));
            return setupPath;
        }
    }

    private void OpenAuthorPage()
    {
        try { Process.Start("https://app-site.example"); }
        catch (Exception) { MessageBox.Show("Không mở được trình duyệt. Địa chỉ: https://app-site.example", Text); }
    }

    // Chọn thư mục đích cho tải đã làm gọn — nếu /DEST= sẵn thì dùng luôn, không hỏi
    private void PickBatchDir()
    {
        // With a /DEST= folder, that folder is used and no dialog opens.
        if (saveDir != null)
        {
            batchDir = lastBatchDir = saveDir;
            Post("batch-dest:" + batchDir);
            return;
        }
        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
        {
            dlg.Description = "Chọn thư mục lưu các tệp đã làm gọn";
            dlg.ShowNewFolderButton = true;
            if (lastBatchDir != null) dlg.SelectedPath = lastBatchDir;
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                batchDir = lastBatchDir = dlg.SelectedPath;
                Post("batch-dest:" + batchDir);
            }
            else Post("batch-dest-cancel:");
        }
    }

    private void PickAutoDir(string outName, string kind, string title)
    {
        string root;
        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
        {
            dlg.Description = title;
            dlg.ShowNewFolderButton = false;
            if (lastAutoRoot != null) dlg.SelectedPath = lastAutoRoot;
            // A cancelled dialog returns without posting, so the page gets no list.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            root = lastAutoRoot = dlg.SelectedPath;
        }
        // The scan runs on a pool thread, and the result goes back to the UI thread through
        // BeginInvoke, because StartAuto sets form state and posts to the WebView.
        Task.Run(() => { List<string> found = new List<string>(); CollectXlsx(root, found); return found; })
            .ContinueWith(t => this.BeginInvoke(new Action(() => StartAuto(root, t.Result, outName, kind))));
    }

    // Quét đệ quy, bỏ qua liên kết và thư mục kết quả cũ
    private static void CollectXlsx(string dir, List<string> found)
    {
        string[] files, dirs;
        try { files = Directory.GetFiles(dir); dirs = Directory.GetDirectories(dir); }
        catch (Exception) { return; }
        foreach (string f in files)
        {
            string name = Path.GetFileName(f);
            // Names starting with "~$" are skipped, so Excel's lock files for open workbooks are
            // not listed.
            if (name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("~$")) found.Add(f);
        }
        foreach (string d in dirs)
        {
            string dn = Path.GetFileName(d);
            // Prefix matching also skips numbered output folders from earlier runs.
            if (Array.Exists(OutDirs, o => dn.StartsWith(o, StringComparison.OrdinalIgnoreCase))) continue;
            // Junctions and symbolic links are skipped, so the recursion cannot loop or leave the
            // folder; folders that cannot be read are skipped silently.
            try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; }
            catch (Exception) { continue; }
            CollectXlsx(d, found);
        }
    }

    private void StartAuto(string root, List<string> found, string outName, string kind)
    {
        string fullRoot = Path.GetFullPath(root);
        string prefix = fullRoot.EndsWith(Sep) ? fullRoot : fullRoot + Sep;
        string outDir = Path.Combine(fullRoot, outName);
        int n = 2;
        // Picks the first free name, for example "Kiem_tra_loi", then "Kiem_tra_loi (2)", then
        // "(3)"; the folder is created later, by BatchTarget.
        while (Directory.Exists(outDir)) { outDir = Path.Combine(fullRoot, outName + " (" + n + ")"); n++; }
        autoFiles = found.ToArray();
        autoRoot = fullRoot;
        batchDir = lastBatchDir = outDir;
        // Message layout: the kind prefix plus root, then the output folder, then one line per
        // file with its relative path, a tab and its size, in the same order as the ids in
        // autoFiles.
        StringBuilder sb = new StringBuilder(kind + fullRoot + "\n" + outDir);
        foreach (string f in autoFiles)
        {
            long size = 0;
            try { size = new FileInfo(f).Length; } catch (Exception) { }
            // Example: root C:\Data and file C:\Data\a\b.xlsx give "a\b.xlsx" and its size; a size
            // that cannot be read is sent as 0.
            sb.Append("\n").Append(f.Substring(prefix.Length)).Append("\t").Append(size);
        }
        Post(sb.ToString());
    }

    // Trả id của tệp để trang tải qua AutoSrc — chỉ cho tệp nằm trong thư mục đã chọn; id -1 = không hợp lệ
    private int ServeAdd(string path)
    {
        if (autoRoot == null) return -1;
        try
        {
            string full = Path.GetFullPath(path);
            string prefix = autoRoot.EndsWith(Sep) ? autoRoot : autoRoot + Sep;
            // The trailing separator in the prefix keeps C:\Data2 from counting as inside C:\Data.
            // A path already listed is appended again and gets a new id.
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return -1;
            List<string> l = new List<string>(autoFiles); l.Add(full); autoFiles = l.ToArray();
            // The new id is the last index, which is the number ServeAutoFile expects after
            // AutoSrc.
            return autoFiles.Length - 1;
        }
        catch (Exception) { return -1; }
    }

    // Tự tạo thư mục con của thư mục đã chọn — tên kiểm tra trước, trùng thì thêm (2)
    private string NewBatchDir(string name)
    {
        // Returns an empty string, with nothing changed, when there is no scan root or the name
        // holds path separators or other invalid characters.
        if (autoRoot == null || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "";
        string d = Path.Combine(autoRoot, name);
        int n = 2;
        // Only picks a free name and sets it as the batch target; BatchTarget creates the folder
        // on the first download.
        while (Directory.Exists(d)) { d = Path.Combine(autoRoot, name + " (" + n + ")"); n++; }
        batchDir = lastBatchDir = d;
        return d;
    }

    private void ServeAutoFile(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e)
    {
        int id;
        // The URL tail must parse as an in-range index; "AutoSrc + 3" serves autoFiles[3], and
        // anything else gives a null path and a 404.
        string path = int.TryParse(e.Request.Uri.Substring(AutoSrc.Length), out id) && id >= 0 && id < autoFiles.Length ? autoFiles[id] : null;
        // The deferral keeps the request open while the file is read on a pool thread.
        CoreWebView2Deferral d = e.GetDeferral();
        Task.Run(() =>
        {
            if (path == null) return null;
            try
            {
                // The share flags let a workbook that Excel or another program holds open still be
                // read.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    MemoryStream ms = new MemoryStream((int)fs.Length);
                    fs.CopyTo(ms); ms.Position = 0;
                    return ms;
                }
            }
            catch (Exception) { return null; }
        }).ContinueWith(t => this.BeginInvoke(new Action(() =>
        {
            // The response must be set on the UI thread before Complete; the CORS header lets the
            // page script read a response from this other origin.
            e.Response = t.Result != null
                ? env.CreateWebResourceResponse(t.Result, 200, "OK", "Content-Type: application/octet-stream\r\nAccess-Control-Allow-Origin: *")
                : env.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: *");
            d.Complete();
        })));
    }

    private string BatchTarget(string name)
    {
        string root = Path.GetFullPath(batchDir);
        string prefix = root.EndsWith(Sep) ? root : root + Sep;
        // Example: batchDir C:\Out and batchSub "a\b" give C:\Out\a\b, while an empty batchSub
        // gives the root itself.
        string sub = Path.GetFullPath(Path.Combine(root, batchSub));
        // A sub-path that resolves outside batchDir, such as "..\x", falls back to the root.
        // Adding the separator lets a sub equal to the root pass the check.
        if (!(sub + Sep).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) sub = root;
        Directory.CreateDirectory(sub);
        string path = Path.Combine(sub, name);
        int n = 2;
        // Existing files are never overwritten; "report.xlsx" becomes "report (2).xlsx", then
        // "report (3).xlsx".
        while (File.Exists(path))
        {
            path = Path.Combine(sub, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
            n++;
        }
        return path;
    }

    private void OpenBatchDir()
    {
        // Does nothing until a batch or scan has chosen a folder.
        if (lastBatchDir == null) return;
        try { Process.Start("explorer.exe", "\"" + lastBatchDir + "\""); }
        catch (Exception) { MessageBox.Show("Không mở được thư mục: " + lastBatchDir, Text); }
    }

    // Tệp tải về có tên gợi ý của phần mềm nhưng thư mục lưu chọn trước — /DEST= nếu sẵn, không thì hộp chọn nơi lưu
    private void OnDownload(object sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // The deferral lets the handler return while the decision, which may show a dialog, runs
        // later through BeginInvoke.
        CoreWebView2Deferral d = e.GetDeferral();
        this.BeginInvoke(new Action(() =>
        {
            // The batch branch takes priority and clears batchNext first, so a failure still uses
            // up the one-shot flag.
            if (batchDir != null && batchNext)
            {
                batchNext = false;
                try
                {
                    // Only the suggested file name is kept; the folder always comes from
                    // BatchTarget.
                    string dl = BatchTarget(Path.GetFileName(e.ResultFilePath));
                    e.ResultFilePath = dl;
                    e.Handled = true;
                    WatchDownload(e.DownloadOperation, dl, "batch-");
                }
                catch (Exception ex) { e.Cancel = true; Post("batch-save-failed:" + ex.Message); }
                d.Complete();
                return;
            }
            if (saveDir != null)
            {
                // The /DEST= folder plus the suggested name; unlike the batch branch, an existing
                // file of that name is replaced.
                string dest = Path.Combine(saveDir, Path.GetFileName(e.ResultFilePath));
                // /DEST= thì cứ ghi luôn, là chỉ thị có chủ đích
                e.ResultFilePath = dest;
                e.Handled = true;
                WatchDownload(e.DownloadOperation, dest);
                d.Complete();
                return;
            }
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                string sugName = Path.GetFileName(e.ResultFilePath);
                string ext = Path.GetExtension(sugName).TrimStart('.');
                dlg.FileName = sugName;
                // The filter is built from the suggested extension; for example, "report.xlsx"
                // gives "xlsx (*.xlsx)|*.xlsx".
                dlg.Filter = ext + " (*." + ext + ")|*." + ext;
                dlg.DefaultExt = ext;
                dlg.OverwritePrompt = true;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    string dest = dlg.FileName;
                    e.ResultFilePath = dest;
                    e.Handled = true;
                    WatchDownload(e.DownloadOperation, dest);
                }
                else
                {
                    e.Cancel = true;
                    // Báo cho trang biết người dùng đã hủy lưu
                    web.CoreWebView2.PostWebMessageAsString("save-cancelled:");
                }
            }
            d.Complete();
        }));
    }

    // Báo cho trang khi tải lưu xong hoặc bị gián đoạn
    private void WatchDownload(CoreWebView2DownloadOperation op, string path, string prefix = "")
    {
        op.StateChanged += (s, e) =>
        {
            // Only the two end states are reported; with the "batch-" prefix the page receives
            // "batch-saved:" or "batch-save-failed:".
            if (op.State == CoreWebView2DownloadState.Completed) web.CoreWebView2.PostWebMessageAsString(prefix + "saved:" + path);
            else if (op.State == CoreWebView2DownloadState.Interrupted) web.CoreWebView2.PostWebMessageAsString(prefix + "save-failed:" + path);
        };
    }

    // Khi phóng to thì bỏ viền ngoài, thu nhỏ lại mới hiện
    private void UpdateEdge()
    {
        // Mouse input over the WebView goes to its own window, so the form gets hit tests only in
        // this padding strip; it is removed when maximized so the page fills the screen.
        int e = WindowState == FormWindowState.Maximized ? 0 : EDGE;
        Padding = new Padding(e);
    }

    private void PostWindowState()
    {
        // Lets the page show the right state; it is skipped before the WebView is ready, and the
        // page asks again with "ready".
        if (web?.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsString(WindowState == FormWindowState.Maximized ? "win:max" : "win:normal");
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateEdge();
        PostWindowState();
        // Invalidate repaints the whole form, so the red band is redrawn at the new width.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Only the top EDGE pixels are red; the other padding edges show the form's BackColor.
        using (SolidBrush b = new SolidBrush(Red))
            e.Graphics.FillRectangle(b, 0, 0, ClientSize.Width, EDGE);
    }

    protected override void WndProc(ref Message m)
    {
        // Answering zero when wParam is nonzero makes the client area cover the whole window,
        // which removes the standard frame and caption.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            // Cửa sổ không viền chuẩn của Win32 sẽ lấn vào vùng ngoài của màn hình khi phóng to — phải tự trừ đi
            if (WindowState == FormWindowState.Maximized)
            {
                RECT r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                // The size frame plus the padded border is the amount a maximized window extends
                // past the monitor on each side, so the rectangle is pulled in by that much.
                int bx = GetSystemMetrics(SM_CXSIZEFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER);
                int by = GetSystemMetrics(SM_CYSIZEFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER);
                r.Left += bx; r.Right -= bx; r.Top += by; r.Bottom -= by;
                Marshal.StructureToPtr(r, m.LParam, false);
            }
            m.Result = IntPtr.Zero;
            return;
        }
        if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
        {
            // Screen coordinates are packed as two signed 16-bit halves; the short casts keep
            // negative values on monitors left of or above the primary one.
            int xy = unchecked((int)m.LParam.ToInt64());
            Point p = PointToClient(new Point((short)(xy & 0xFFFF), (short)((xy >> 16) & 0xFFFF)));
            // Example at width 1000: a point at (998, 5) is right (998 >= 996) and within 12
            // pixels of the top, so it returns HTTOPRIGHT; corners are checked before edges.
            int corner = 12;
            bool left = p.X < EDGE, right = p.X >= ClientSize.Width - EDGE, top = p.Y < EDGE, bottom = p.Y >= ClientSize.Height - EDGE;
            if ((top && p.X < corner) || (left && p.Y < corner)) { m.Result = (IntPtr)HTTOPLEFT; return; }
            if ((top && p.X >= ClientSize.Width - corner) || (right && p.Y < corner)) { m.Result = (IntPtr)HTTOPRIGHT; return; }
            if ((bottom && p.X < corner) || (left && p.Y >= ClientSize.Height - corner)) { m.Result = (IntPtr)HTBOTTOMLEFT; return; }
            if ((bottom && p.X >= ClientSize.Width - corner) || (right && p.Y >= ClientSize.Height - corner)) { m.Result = (IntPtr)HTBOTTOMRIGHT; return; }
            if (left) { m.Result = (IntPtr)HTLEFT; return; }
            if (right) { m.Result = (IntPtr)HTRIGHT; return; }
            if (top) { m.Result = (IntPtr)HTTOP; return; }
            if (bottom) { m.Result = (IntPtr)HTBOTTOM; return; }
        }
        // Points away from the strip, and every message while maximized or minimized, get the
        // default handling.
        base.WndProc(ref m);
    }
}
