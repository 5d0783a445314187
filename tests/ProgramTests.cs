/*
 * Calls private static methods of Program through reflection to check page decoding, loader
 * extraction and data migration, each against a fresh temporary root that Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

public class ProgramTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "vtvl-data-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    internal static object Call(Type type, string name, params object[] args)
    {
        try { return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    [Fact]
    public void LoadPage_opens_the_shipped_page_and_refuses_a_changed_one()
    {
        Assert.StartsWith("<!doctype html>", Encoding.UTF8.GetString((byte[])Call(typeof(Program), "LoadPage")));

        byte[] blob;
        using (var s = typeof(Program).Assembly.GetManifestResourceStream("app.bin"))
        using (var ms = new MemoryStream()) { s.CopyTo(ms); blob = ms.ToArray(); }
        byte[] exe = File.ReadAllBytes(typeof(Program).Assembly.Location);
        Encoding bytewise = Encoding.GetEncoding("iso-8859-1");
        // ISO-8859-1 maps each byte to one character, so the index where the embedded app.bin blob
        // is found equals its byte offset in the assembly file.
        int at = bytewise.GetString(exe).IndexOf(bytewise.GetString(blob), StringComparison.Ordinal);
        // Flipping one bit inside the embedded blob and loading the changed assembly must make
        // LoadPage throw InvalidDataException.
        exe[at + 60] ^= 1;
        Assert.Throws<InvalidDataException>(() => Call(Assembly.Load(exe).GetType("Program"), "LoadPage"));
    }

    [Fact]
    public void ExtractLoader_writes_the_loader_when_missing_or_of_another_size()
    {
        string dll = Path.Combine(root, "runtime", "WebView2Loader.dll");
        Assert.Equal(Path.GetDirectoryName(dll), Call(typeof(Program), "ExtractLoader", root));
        long size = new FileInfo(dll).Length;
        File.WriteAllBytes(dll, new byte[3]);
        Call(typeof(Program), "ExtractLoader", root);
        Assert.Equal(size, new FileInfo(dll).Length);
        // A same-sized file of zeros is kept: only a missing file or a different length makes the
        // loader be written again.
        File.WriteAllBytes(dll, new byte[size]);
        Call(typeof(Program), "ExtractLoader", root);
        Assert.All(File.ReadAllBytes(dll), b => Assert.Equal(0, b));
    }

    [Fact]
    public void MigrateOldData_copies_the_old_store_once_without_LOCK()
    {
        string old = Path.Combine(root, "IndexedDB", "file__0.indexeddb.leveldb");
        string now = Path.Combine(root, "WebView2", "EBWebView", "Default", "IndexedDB", "file__0.indexeddb.leveldb");
        Directory.CreateDirectory(old);
        foreach (string f in new[] { "000003.log", "CURRENT", "LOCK" }) File.WriteAllText(Path.Combine(old, f), f);
        Call(typeof(Program), "MigrateOldData", root);
        // LOCK is left behind; the other files are copied with their contents.
        Assert.Equal(new[] { "000003.log", "CURRENT" }, Directory.GetFiles(now).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal("CURRENT", File.ReadAllText(Path.Combine(now, "CURRENT")));

        File.WriteAllText(Path.Combine(old, "MANIFEST-000001"), "later");
        // A second call copies nothing, not even a file that is new in the old store.
        Call(typeof(Program), "MigrateOldData", root);
        Assert.False(File.Exists(Path.Combine(now, "MANIFEST-000001")));
    }
}
