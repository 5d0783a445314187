using System;
using System.IO;
using Xunit;

// Folders and files, jobs 8 and 12 to 20 (shared/jobs.md).
public class FolderTests : IDisposable
{
    private readonly string dest = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vtvl-dest-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() { Directory.Delete(dest, true); }

    [Fact]
    public void Dest_switch_takes_the_batch_destination_and_downloads_without_a_dialog()
    {
        int size = ((byte[])ProgramTests.Call(typeof(Program), "LoadPage")).Length;
        using (var app = new Running("\"/DEST=" + dest + "\""))
        {
            Assert.Equal("batch-dest:" + dest, app.Ask("batch-dest", "batch-dest"));
            string saved = Path.Combine(dest, "out.html");
            Assert.Equal("saved:" + saved, app.Ask("download file:///vtvl-app/x out.html", "saved:"));
            Assert.Equal(size, new FileInfo(saved).Length);
        }
    }
}
