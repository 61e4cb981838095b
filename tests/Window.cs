/*
 * Starts daypack.exe as a child process with its own data folder and a free loopback address, then
 * drives it the way its page would. Calls are posted as JSON to /native, dialogs they open are
 * answered with xdotool, and the served page is rendered by headless Chromium. Each test holds one
 * Window, whose Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

// daypack.exe under the X display the tests run in, reached over HTTP through the WebView2 stand-in.
public sealed class Window : IDisposable {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Home is only a name here; daypack gets it both as --data-dir and as HOME.
    /// </summary>
    internal readonly string Home = Jobs.NewFolder(), Url;
    readonly Process process;

    public Window() {
        // Binding port 0 lets the system pick a free port, which is released at once so daypack
        // can listen on it through DAYPACK_LISTEN.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        var start = new ProcessStartInfo(Path.Combine(Jobs.Bin, "daypack.exe"), "--data-dir \"" + Home + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["DAYPACK_LISTEN"] = Url;
        // The folder dialog offers the home folder as "Personal".
        start.EnvironmentVariables["HOME"] = Home;
        process = Process.Start(start);
        // Polls every 500 ms. Any HTTP answer, even an error status, means the listener is up. A
        // failed connection is retried until 60 sleeps (about 30 s) have passed, and after that
        // the exception escapes.
        for (var tries = 0; ; tries++) {
            try { new WebClient().DownloadString(Url + "index.html"); return; }
            catch (WebException e) when (e.Response != null) { return; }
            catch (WebException) when (tries < 60) { Thread.Sleep(500); }
        }
    }

    internal string Raw(string body, bool header = true) {
        var client = new WebClient { Encoding = System.Text.Encoding.UTF8 };
        // Tests pass header as false to check that a request without this header gets an error.
        if (header) client.Headers["X-Daypack"] = "native";
        return client.UploadString(Url + "native", body);
    }

    internal Dictionary<string, object> Call(string op, object args = null) {
        // Serializing and reading back turns an anonymous object into a dictionary; for example,
        // new { token = "x", revision = 0 } with op "restore" is sent as token, revision, id 1 and
        // op.
        var request = args == null ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(Json.Serialize(args));
        request["id"] = 1;
        request["op"] = op;
        return Json.Deserialize<Dictionary<string, object>>(Raw(Json.Serialize(request)));
    }

    internal static object Data(Dictionary<string, object> reply) {
        // The reply must carry an error key and it must be null before its data is used.
        Assert.Null(reply["error"]);
        return reply["data"];
    }

    internal const string Return = "key --window {0} Return";

    // Answers a dialog the call opens: waits for its window, then runs each xdotool step on it. Keys
    // sent to a window carry no shift, so typed text is lower case only.
    internal Dictionary<string, object> Dialog(string title, string op, object args, params string[] steps) {
        // The call blocks until the dialog closes, so it runs on another thread. Meanwhile xdotool
        // waits for a visible window whose whole name is the title and takes the first id, and
        // after a pause of one second that id fills {0} in each step. The call must then end
        // within 30 s.
        var call = Task.Run(() => Call(op, args));
        var dialog = Xdotool("search --sync --onlyvisible --name \"^" + title + "$\"").Split('\n')[0];
        Thread.Sleep(1000);
        foreach (var step in steps) Xdotool(string.Format(step, dialog));
        Assert.True(call.Wait(30000));
        return call.Result;
    }

    static string Xdotool(string args) {
        using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
            // Standard error is drained in the background, so a full error pipe cannot stall the
            // tool while standard output is read to its end.
            xdotool.StandardError.ReadToEndAsync();
            var output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output;
        }
    }

    public void Dispose() {
        // Waiting after Kill makes sure the process is gone before the next test starts.
        process.Kill();
        process.WaitForExit();
    }
}

public class WindowJobs {
    static Dictionary<string, object> Map(object data) { return (Dictionary<string, object>)data; }

    static string Type(string text) { return "type --window {0} \"" + text + "\""; }

    [Fact]
    public void RequestsOutsideTheRulesAreRefused() {
        using (var window = new Window()) {
            var missing = Assert.Throws<WebException>(() => new WebClient().DownloadString(window.Url + "secret.txt"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            // Without the X-Daypack header, the same load request is answered with an error.
            Assert.Contains("\"error\"", window.Raw("{\"id\":1,\"op\":\"load\"}", false));
            Assert.NotNull(window.Call("restore", new { token = "x", revision = 0 })["error"]);
            Assert.NotNull(window.Call("nothing")["error"]);
        }
    }

    [Fact]
    public void SaveKeepsARevisionAndRefusesAStaleOne() {
        using (var window = new Window()) {
            var empty = Map(Window.Data(window.Call("load")));
            Assert.Null(empty["payload"]);
            Assert.Equal(0, empty["revision"]);
            Assert.Equal(1, Map(Window.Data(window.Call("save", new { payload = "{\"nodes\":[]}", revision = 0 })))["revision"]);
            Assert.Equal("{\"nodes\":[]}", Map(Window.Data(window.Call("load")))["payload"]);
            Assert.NotNull(window.Call("save", new { payload = "{}", revision = 0 })["error"]);
        }
    }

    [Fact]
    public void AutoBacksUpOnceADayAndNeverEmptyData() {
        using (var window = new Window()) {
            Assert.Equal(Path.Combine(window.Home, "daypack.sqlite3"), Map(Window.Data(window.Call("settings")))["database"]);
            // Before any save there is nothing to back up, so auto returns null. After a save it
            // writes one file under Home/Backups, and a call made right after returns null again.
            Assert.Null(Window.Data(window.Call("auto")));
            Window.Data(window.Call("save", new { payload = "{}", revision = 0 }));
            var path = (string)Window.Data(window.Call("auto"));
            Assert.StartsWith(Path.Combine(window.Home, "Backups", "daypack-auto-"), path);
            Assert.True(File.Exists(path));
            Assert.Null(Window.Data(window.Call("auto")));
        }
    }

    [Fact]
    public void APickedFolderIsKeptAndBackedUpIntoAtOnce() {
        using (var window = new Window()) {
            Window.Data(window.Call("save", new { payload = "{}", revision = 0 }));
            Assert.NotNull(Window.Data(window.Call("auto")));
            // Clicks "Personal" (the home folder), then OK.
            var settings = Map(Window.Data(window.Dialog("Browse For Folder", "folder", null, "mousemove --window {0} 100 87 click 1", "mousemove --window {0} 175 296 click 1")));
            // The picked folder comes back in the settings and is recorded in device.json. The
            // next auto call writes straight into it, although a backup was already made.
            Assert.Equal(window.Home, settings["folder"]);
            Assert.Contains("folder", File.ReadAllText(Path.Combine(window.Home, "device.json")));
            Assert.StartsWith(Path.Combine(window.Home, "daypack-auto-"), (string)Window.Data(window.Call("auto")));
        }
    }

    [Fact]
    public void BackupInspectAndRestoreThroughTheirDialogs() {
        using (var window = new Window()) {
            Window.Data(window.Call("save", new { payload = "{\"v\":1}", revision = 0 }));
            // Return accepts the dialog as it opens, and the call gives the path of the backup it
            // wrote.
            var backup = (string)Window.Data(window.Dialog("Browse For Folder", "backup", null, Window.Return));
            Assert.Equal("{\"v\":1}", Database.Inspect(backup).Payload);
            var picked = window.Home + "/picked.daypack";
            File.Copy(backup, picked);
            // The revisions run like this: the first save takes 0 to 1, this one 1 to 2, and the
            // save after inspect 2 to 3. Restore with 2 is therefore stale, and only 3 is
            // accepted.
            Window.Data(window.Call("save", new { payload = "{\"v\":2}", revision = 1 }));
            var token = Map(Window.Data(window.Dialog("Open", "inspect", null, Type(picked), Window.Return)))["token"];
            Window.Data(window.Call("save", new { payload = "{\"v\":3}", revision = 2 }));
            Assert.NotNull(window.Call("restore", new { token, revision = 2 })["error"]);
            var restored = Map(Window.Data(window.Call("restore", new { token, revision = 3 })));
            // Restore keeps the data it replaces, v3, in the safety file and makes the picked
            // backup's v1 live.
            Assert.Equal("{\"v\":3}", Database.Inspect((string)restored["safety"]).Payload);
            Assert.Equal("{\"v\":1}", Map(Window.Data(window.Call("load")))["payload"]);
        }
    }

    [Fact]
    public void ExportWritesOutsideTheDataFolderOnly() {
        using (var window = new Window()) {
            // Home plus a suffix names a sibling of the data folder, so it lies outside it. The
            // second export, into a file inside Home, must give an error.
            var target = window.Home + "-export.md";
            Assert.Equal(target, Window.Data(window.Dialog("Save As", "export", new { name = "daypack.md", text = "# روز" }, Type(target), Window.Return)));
            Assert.Equal("# روز", File.ReadAllText(target));
            Assert.NotNull(window.Dialog("Save As", "export", new { name = "daypack.md", text = "-" }, Type(window.Home + "/x.md"), Window.Return)["error"]);
        }
    }

    [Fact]
    public void ThePageShowsTheLiveTasks() {
        using (var window = new Window()) {
            Window.Data(window.Call("save", new { revision = 0, payload = "{\"nodes\":["
                + "{\"kind\":\"task\",\"id\":\"a\",\"title\":\"خرید نان\",\"status\":\"open\",\"trash\":null},"
                + "{\"kind\":\"task\",\"id\":\"b\",\"title\":\"ورزش\",\"status\":\"done\",\"trash\":null},"
                + "{\"kind\":\"task\",\"id\":\"c\",\"title\":\"دورریخته\",\"status\":\"open\",\"trash\":1}]}" }));
            // Headless Chromium runs the page's scripts within a 10 s virtual time budget and
            // prints the resulting DOM, and a fresh profile folder keeps runs apart.
            var start = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking"
                + " --disable-component-update --disable-sync --user-data-dir=" + Jobs.NewFolder() + " --virtual-time-budget=10000 --dump-dom " + window.Url + "index.html") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            using (var chromium = Process.Start(start)) {
                chromium.StandardError.ReadToEndAsync();
                var dom = chromium.StandardOutput.ReadToEnd();
                // Each task becomes an li whose class is its status, and a task whose trash is set
                // is not shown.
                Assert.Contains("<li class=\"open\"><input type=\"checkbox\"><span> خرید نان </span>", dom);
                Assert.Contains("<li class=\"done\"><input type=\"checkbox\"><span> ورزش </span>", dom);
                Assert.DoesNotContain("دورریخته", dom);
            }
        }
    }
}
