using System.IO;
using System.Linq;
using Xunit;

// Start, page serving and blocking, and the window, through the program as Program.Main joins it.
public class PageTests
{
    [Fact]
    public void Start_loads_the_page_answers_it_and_records_its_marks()
    {
        using (var app = new Running())
        {
            Assert.Equal("win:normal", app.Ask("ready", "win:"));
            Assert.True(File.Exists(Path.Combine(app.Data, "runtime", "WebView2Loader.dll")));
            string[] marks = File.ReadAllLines(Path.Combine(app.Data, "marks.txt"));
            // Each mark line is a name, a tab and a number of milliseconds, and the names must
            // come in start-up order, ending at the first completed navigation.
            Assert.All(marks, l => Assert.Matches(@"^[a-z-]+\t\d+ ms$", l));
            Assert.Equal(new[] { "main", "tao-env", "truoc-form", "load", "giai-ma", "env", "controller", "nav-completed" },
                marks.Select(l => l.Split('\t')[0]));
        }
    }

    [Fact]
    public void Only_the_page_is_served_and_the_browser_is_fenced()
    {
        int size = ((byte[])ProgramTests.Call(typeof(Program), "LoadPage")).Length;
        using (var app = new Running())
        {
            Assert.Equal("200 " + size, app.Ask("fetch file:///vtvl-app/a.js", "2"));
            // A 403 rather than "not served" shows the program's filter catches these addresses
            // and answers them with an empty body.
            Assert.Equal("403 0", app.Ask("fetch https://example.org/", "4"));
            Assert.Equal("403 0", app.Ask("fetch http://example.org/x", "4"));
            Assert.Equal("navigation cancelled: https://example.org/", app.Ask("navigate https://example.org/", "navigat"));
            Assert.StartsWith("new window handled", app.Ask("open https://example.org/", "new window"));
            Assert.Equal("permission MultipleAutomaticDownloads: Allow", app.Ask("permission MultipleAutomaticDownloads", "permission"));
            Assert.Equal("permission Camera: Deny", app.Ask("permission Camera", "permission"));
            Assert.Equal("menu: cut copy paste selectAll", app.Ask("menu", "menu"));
        }
    }

    [Fact]
    public void Window_follows_the_page()
    {
        using (var app = new Running())
        {
            Assert.Equal("win:max", app.Ask("max", "win:"));
            Assert.Equal("win:max", app.Ask("ready", "win:"));
            app.Send("drag");
            // With the window already maximised, max here brings it back to normal.
            Assert.Equal("win:normal", app.Ask("max", "win:"));
            app.Send("min");
            Assert.Equal("win:normal", app.Expect("win:"));
            app.Send("close");
            Assert.True(app.Exited());
        }
    }
}
