/*
 * Starts a single-instance WinForms host for a WebView2 page. Main first hooks assembly resolution
 * so the two managed WebView2 DLLs load from embedded resources, then calls Run, which is kept as
 * a separate method. Run takes a named mutex, extracts the native loader under the app-data VTVL
 * folder, starts creating the WebView2 environment, copies old IndexedDB data once, and decrypts
 * the embedded page on a worker thread. Both tasks reach MainForm unawaited. Mark records
 * elapsed-time checkpoints that FlushMarks writes to marks.txt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program
{
    // tieu de cua so
    public const string Title = "Kê khai VTVL 2.8.2";

    /// <summary>
    /// Each entry is the checkpoint name, a tab, then whole milliseconds since process start.
    /// Entries stay in memory until FlushMarks writes them.
    /// </summary>
    private static readonly List<string> marks = new List<string>();
    public static void Mark(string name) { marks.Add(name + "\t" + (int)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds + " ms"); }
    public static void FlushMarks(string dataRoot) { File.WriteAllLines(Path.Combine(dataRoot, "marks.txt"), marks); }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);

    [STAThread]
    static void Main(string[] args)
    {
        Mark("main");
        // Nap DLL WebView2 da nhung trong tai nguyen
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
        {
            string n = new AssemblyName(e.Name).Name;
            // Returning null for any other name leaves normal resolution in place, so only these
            // two assemblies are loaded from resources.
            if (n != "Microsoft.Web.WebView2.Core" && n != "Microsoft.Web.WebView2.WinForms") return null;
            return Assembly.Load(ReadResource(n + ".dll"));
        };
        Run(args);
    }

    /// <summary>
    /// NoInlining keeps Run's WebView2 references out of Main, so those assemblies are not needed
    /// before the AssemblyResolve handler is registered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run(string[] args)
    {

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VTVL");

        string saveDir = null;
        // If several /DEST= arguments are given, the last one wins. The text after the
        // six-character prefix is taken as is, so "/dest=D:\Out" gives "D:\Out". saveDir stays
        // null when the argument is absent.
        foreach (string a in args) if (a.StartsWith("/DEST=", StringComparison.OrdinalIgnoreCase)) saveDir = a.Substring(6);

        // Clearing these variables stops inherited WebView2 settings from overriding the loader
        // folder and user data folder chosen below.
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", null);
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", null);
        Environment.SetEnvironmentVariable("WEBVIEW2_RELEASE_CHANNEL_PREFERENCE", null);
        bool createdNew;
        // The mutex is held for the whole message loop and released after Application.Run returns.
        // A second launch finds it already exists, brings the first window forward and exits.
        Mutex mutex = new Mutex(true, "VTVL_VKS_MotPhienBan", out createdNew);
        if (!createdNew)
        {
            FocusOther();
            return;
        }

        Task<CoreWebView2Environment> envTask;
        try
        {
            var webPath = Path.Combine(dataRoot, "WebView2");
            // The loader folder must be set before CreateAsync. A throw from either call is
            // reported as a missing runtime, while errors inside the returned task surface only
            // where the task is awaited.
            CoreWebView2Environment.SetLoaderDllFolderPath(ExtractLoader(dataRoot));
            envTask = CoreWebView2Environment.CreateAsync(null, webPath);
            Mark("tao-env");
        }
        catch (Exception)
        {
            RuntimeMissing();
            return;
        }
        // This runs synchronously before the form exists. The files therefore land under the same
        // WebView2 user data folder passed to CreateAsync.
        MigrateOldData(dataRoot);
        // Decryption runs off the UI thread. Any exception, such as InvalidDataException for a bad
        // tag, stays inside pageTask for MainForm to observe.
        var pageTask = Task.Run(() => LoadPage());

        Mark("truoc-form");
        Application.Run(new MainForm(dataRoot, saveDir, pageTask, envTask, Title));
        mutex.ReleaseMutex();
    }

    public static void RuntimeMissing()
    {
        MessageBox.Show(
            "Máy này chưa có Microsoft Edge WebView2 Runtime hoặc có bản quá cũ, đây là thành phần cần để chạy phần mềm.\n\n" +
            "Hãy chạy lại bộ cài khi máy có mạng. Máy không có mạng: chép bộ cài \"Evergreen Standalone Installer\" của Microsoft vào máy rồi chạy.",
            Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Reads a whole manifest resource into memory. The name must match the embedded resource name
    /// exactly.
    /// </summary>
    private static byte[] ReadResource(string name)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
    }
    private static byte[] Sha(string s) { using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(s)); }

    /// <summary>
    /// Blob layout: bytes 0 to 31 are an HMAC-SHA256 tag over everything from offset 32, bytes 32
    /// to 47 are the CBC IV, and the rest is AES ciphertext of gzip data. Both keys are SHA-256
    /// hashes of fixed strings. For example, a 1,048-byte blob gives 1,016 bytes of MAC input and
    /// 1,000 bytes of ciphertext.
    /// </summary>
    private static byte[] LoadPage()
    {
        byte[] blob = ReadResource("app.bin");
        // Xac thuc roi moi giai
        byte[] mac;
        using (HMACSHA256 h = new HMACSHA256(Sha("VTVL|V15|xac-thuc")))
            mac = h.ComputeHash(blob, 32, blob.Length - 32);
        // The tag is compared before any decryption, so altered bytes throw here rather than
        // reaching the decryptor or the gzip reader.
        for (int i = 0; i < 32; i++)
            if (mac[i] != blob[i]) throw new InvalidDataException();
        using (Aes aes = Aes.Create())
        {
            aes.Mode = CipherMode.CBC; aes.Key = Sha("VTVL|V15|noi-dung");
            byte[] iv = new byte[16]; Array.Copy(blob, 32, iv, 0, 16); aes.IV = iv;
            using (ICryptoTransform d = aes.CreateDecryptor())
            using (MemoryStream mem = new MemoryStream(blob, 48, blob.Length - 48))
            using (CryptoStream cs = new CryptoStream(mem, d, CryptoStreamMode.Read))
            using (GZipStream gz = new GZipStream(cs, CompressionMode.Decompress))
            using (MemoryStream outs = new MemoryStream())
            { gz.CopyTo(outs); return outs.ToArray(); }
        }
    }

    /// <summary>
    /// The loader is rewritten only when it is missing or its length differs from the embedded
    /// copy; a file of equal length is kept. The method returns the folder, not the file path,
    /// because SetLoaderDllFolderPath takes a folder.
    /// </summary>
    static string ExtractLoader(string dataRoot)
    {
        string dir = Path.Combine(dataRoot, "runtime");
        string dest = Path.Combine(dir, "WebView2Loader.dll");
        byte[] bytes = ReadResource("WebView2Loader.dll");
        if (!File.Exists(dest) || new FileInfo(dest).Length != bytes.Length)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(dest, bytes);
        }
        return dir;
    }

    static void FocusOther()
    {
        Process cur = Process.GetCurrentProcess();
        foreach (Process p in Process.GetProcessesByName(cur.ProcessName))
        {
            // This skips the current process and any process without a main window. The first
            // remaining match is restored if minimized, then brought to the front, and the loop
            // stops.
            if (p.Id == cur.Id || p.MainWindowHandle == IntPtr.Zero) continue;
            if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, 9);
            SetForegroundWindow(p.MainWindowHandle);
            break;
        }
    }

    /* Chep du lieu IndexedDB cu sang thu muc WebView2 mot lan, bo qua file LOCK */
    static void MigrateOldData(string dataRoot)
    {
        // Copying is skipped when there is no old data or the new folder already exists, so a
        // completed copy happens only once. On IOException the partial folder is deleted so the
        // next start tries again.
        string old = Path.Combine(dataRoot, "IndexedDB", "file__0.indexeddb.leveldb");
        string newPath = Path.Combine(dataRoot, "WebView2", "EBWebView", "Default", "IndexedDB", "file__0.indexeddb.leveldb");
        if (!Directory.Exists(old) || Directory.Exists(newPath)) return;
        try
        {
            Directory.CreateDirectory(newPath);
            foreach (string f in Directory.GetFiles(old))
                if (Path.GetFileName(f) != "LOCK") File.Copy(f, Path.Combine(newPath, Path.GetFileName(f)));
        }
        catch (IOException)
        {
            try { Directory.Delete(newPath, true); } catch (IOException) { }
        }
    }
}
