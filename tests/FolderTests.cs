using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Folders and files: batch destinations, scans, serving and downloads.
public class FolderTests : IDisposable
{
    private readonly string dest = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vtvl-dest-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() { Directory.Delete(dest, true); }

    [Fact]
    public void Batch_destination_and_downloads_go_to_the_dest_switch_else_to_the_dialog()
    {
        int size = ((byte[])ProgramTests.Call(typeof(Program), "LoadPage")).Length;
        using (var app = new Running("\"/DEST=" + dest + "\""))
        {
            Assert.Equal("batch-dest:" + dest, app.Ask("batch-dest", "batch-dest"));
            string saved = Path.Combine(dest, "out.html");
            Assert.Equal("saved:" + saved, app.Ask("download file:///vtvl-app/x out.html", "saved:"));
            Assert.Equal(size, new FileInfo(saved).Length);
        }
        using (var app = new Running())
        {
            app.Send("batch-dest");
            app.ChooseHomeFolder();
            Assert.Equal("batch-dest:" + app.Home, app.Expect("batch-dest"));
        }
    }

    // The folder the tests pick: the home folder of the running program, which the dialog shows as "Personal".
    private void Workbooks(string home)
    {
        Directory.CreateDirectory(Path.Combine(home, "sub"));
        Directory.CreateDirectory(Path.Combine(home, "Da_sua_tu_dong"));
        File.WriteAllBytes(Path.Combine(home, "a.xlsx"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(home, "sub", "b.xlsx"), Enumerable.Repeat((byte)7, 2345).ToArray());
        // Beside the two real workbooks come files the listing must leave out: a ~$ lock file, a
        // text file, a workbook inside Da_sua_tu_dong, and c.xlsx, which lies outside home and is
        // reached only through the link.
        File.WriteAllText(Path.Combine(home, "~$a.xlsx"), "lock");
        File.WriteAllText(Path.Combine(home, "notes.txt"), "notes");
        File.WriteAllText(Path.Combine(home, "Da_sua_tu_dong", "old.xlsx"), "old");
        File.WriteAllText(Path.Combine(dest, "c.xlsx"), "elsewhere");
        Process.Start("ln", "-s \"" + dest + "\" \"" + Path.Combine(home, "link") + "\"").WaitForExit();
    }

    [Fact]
    public void Picked_folder_lists_and_serves_its_workbooks_only()
    {
        using (var app = new Running())
        {
            Workbooks(app.Home);
            app.Send("auto-pick");
            app.ChooseHomeFolder();
            Assert.Equal("auto-list:" + app.Home, app.Expect("auto-list:"));
            // Workbooks already made Da_sua_tu_dong, so the output folder is expected under the
            // next free name with " (2)"; for the QC pick below, Kiem_tra_loi is free and keeps
            // its plain name.
            Assert.Equal(Path.Combine(app.Home, "Da_sua_tu_dong (2)"), app.Expect("/"));
            Assert.Equal("a.xlsx\t1000", app.Expect("a.xlsx"));
            Assert.Equal("sub/b.xlsx\t2345", app.Expect("sub/"));
            Assert.Equal("200 1000", app.Ask("fetch http://vtvl-nguon.invalid/0", "2"));
            // Only indexes 0 and 1 are served, so index 2 gets 404 with an empty body; serve-add
            // then gives b.xlsx index 2, while c.xlsx, outside the picked folder, gets -1.
            Assert.Equal("404 0", app.Ask("fetch http://vtvl-nguon.invalid/2", "4"));
            Assert.Equal("serve-added:2", app.Ask("serve-add:" + Path.Combine(app.Home, "sub", "b.xlsx"), "serve-added:"));
            Assert.Equal("serve-added:-1", app.Ask("serve-add:" + Path.Combine(dest, "c.xlsx"), "serve-added:"));
            Assert.Equal("200 2345", app.Ask("fetch http://vtvl-nguon.invalid/2", "2"));

            app.Send("qc-pick");
            app.ChooseHomeFolder();
            Assert.Equal("qc-list:" + app.Home, app.Expect("qc-list:"));
            Assert.Equal(Path.Combine(app.Home, "Kiem_tra_loi"), app.Expect("/"));
        }
    }

    [Fact]
    public void Batch_saves_into_its_sub_folders_never_over_a_file_until_it_ends()
    {
        using (var app = new Running())
        {
            Workbooks(app.Home);
            app.Send("auto-pick");
            app.ChooseHomeFolder();
            app.Expect("auto-list:");
            string output = Path.Combine(app.Home, "Da_sua_tu_dong (2)");
            app.Send("batch-sub:sub");
            Assert.Equal("batch-saved:" + Path.Combine(output, "sub", "b.xlsx"), app.Ask("download http://vtvl-nguon.invalid/1 b.xlsx", "batch-"));
            app.Send("batch-sub:sub");
            // The same name saved twice into sub keeps the first file and writes the second as b
            // (2).xlsx, 2345 bytes as served at index 1.
            Assert.Equal("batch-saved:" + Path.Combine(output, "sub", "b (2).xlsx"), app.Ask("download http://vtvl-nguon.invalid/1 b.xlsx", "batch-"));
            Assert.Equal(2345, new FileInfo(Path.Combine(output, "sub", "b (2).xlsx")).Length);
            app.Send("batch-sub:../x");
            // A sub-folder that climbs out with .. is dropped, so the file lands at the top of the
            // output folder.
            Assert.Equal("batch-saved:" + Path.Combine(output, "a.xlsx"), app.Ask("download http://vtvl-nguon.invalid/0 a.xlsx", "batch-"));

            Assert.Equal("batch-dir:" + Path.Combine(app.Home, "Ket qua"), app.Ask("batch-newdir:Ket qua", "batch-dir:"));
            // A folder name holding a slash gives an empty batch-dir answer.
            Assert.Equal("batch-dir:", app.Ask("batch-newdir:a/b", "batch-dir:"));
            app.Send("batch-end");
            // After batch-end the picked files are no longer served.
            Assert.Equal("404 0", app.Ask("fetch http://vtvl-nguon.invalid/0", "4"));
        }
    }
}
