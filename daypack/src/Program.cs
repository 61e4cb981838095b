/*
 * Runs a single-window desktop app that hosts a local web page in WebView2 and answers its JSON
 * requests from C#. The page posts each request to a fixed native address. The handler passes the
 * body through Message and Dispatch, which read and write a Database, make and prune backups,
 * stage restores, export text and keep device preferences in a JSON file. Every load, save or
 * restore passes the stored payload to ScheduleSounds. That method arms two WinForms timers that
 * play chimes for due task reminders and pomodoro phases. A `--storage-check` argument runs a
 * self-test of the storage paths instead of opening the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Linq;

internal sealed class Daypack : Form {
    private const string Origin = "https://daypack.local/";
    /// <summary>
    /// How long, in milliseconds, a task reminder can be overdue and still sound: 5 × 60000 =
    /// 300000, or five minutes.
    /// </summary>
    private const long ReminderGrace = 5 * 60000;
    /// <summary>
    /// Writes no byte-order mark and throws on invalid bytes. That error is an ArgumentException,
    /// so an unreadable prefs file falls into the constructor's catch and loads nothing.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private readonly string home, dbPath, prefPath;
    private readonly WebView2 web = new WebView2();
    private readonly System.Web.Script.Serialization.JavaScriptSerializer json =
        new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 128 };
    private readonly System.Windows.Forms.Timer taskSound = new System.Windows.Forms.Timer();
    /// <summary>
    /// Reminder times in Unix milliseconds that the task timer still has to reach. It is replaced
    /// as a whole on each reschedule.
    /// </summary>
    private HashSet<long> taskSoundTimes = new HashSet<long>();
    private readonly System.Windows.Forms.Timer pomodoroSound = new System.Windows.Forms.Timer();
    private readonly System.Media.SoundPlayer focusChime, restChime;
    /// <summary>
    /// The two `*SoundAt` fields hold chime targets still to fire, with 0 meaning none. The two
    /// `scheduled*` fields hold the pomodoro times last read from a payload, so that an unchanged
    /// timer is not re-armed.
    /// </summary>
    private long focusSoundAt, endSoundAt, scheduledFocus, scheduledEnd;
    private Database db;
    private Dictionary<string, object> prefs = new Dictionary<string, object>();
    /// <summary>
    /// The backup chosen by "inspect", waiting for a "restore" call that carries the matching
    /// token.
    /// </summary>
    private Database.Entry pending;
    private string token;
    /// <summary>
    /// Set while a file or folder dialog is open, so a second request that wants a dialog returns
    /// null instead of opening another.
    /// </summary>
    private bool picking;

    [STAThread]
    private static void Main(string[] args) {
        // The self-test needs a root folder and takes an optional fixture file. Its 0 or 1 result
        // becomes the process exit code.
        if (args.Length >= 2 && args[0] == "--storage-check") {
            Environment.ExitCode = StorageCheck(args[1], args.Length > 2 ? args[2] : null);
            return;
        }
        // `--data-dir` is honoured only when it is the sole pair of arguments. Any other form uses
        // the per-user LocalApplicationData folder.
        var location = args.Length == 2 && args[0] == "--data-dir"
            ? Path.GetFullPath(args[1])
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daypack", "Data");
        // The mutex name comes from a case-insensitive hash of the data folder. Only one window
        // per data folder can run, but windows on different folders can run side by side.
        var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(location);
        using (var mutex = new Mutex(false, "Local\\daypack-" + hash)) {
            bool owns;
            // An abandoned mutex means the last owner exited without releasing it, so this process
            // takes ownership and starts normally.
            try { owns = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns) { MessageBox.Show("daypack باز است.", "daypack"); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                using (var app = new Daypack(location)) Application.Run(app);
            } catch (Exception error) {
                RecordStartupError(location, error);
                MessageBox.Show(error.Message, "daypack", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            } finally { mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Best effort: an IOException while writing the log is swallowed, so the caller's message box
    /// still shows.
    /// </summary>
    private static void RecordStartupError(string home, Exception error) {
        try { File.WriteAllText(Path.Combine(home, "startup-error.log"), error.ToString(), Utf8); }
        catch (IOException) { }
    }

    private Daypack(string directory) {
        home = directory;
        Directory.CreateDirectory(home);
        dbPath = Path.Combine(home, "daypack.sqlite3");
        prefPath = Path.Combine(home, "device.json");
        // The database is opened before the window exists, so a failure here reaches Main's catch
        // and is written to startup-error.log.
        db = new Database(dbPath, true, "live");
        if (File.Exists(prefPath)) {
            // A missing, unreadable or malformed prefs file leaves the empty dictionary in place.
            // A JSON `null` body also keeps it through the `??`.
            try { prefs = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(prefPath, Utf8)) ?? prefs; }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is InvalidOperationException) { }
        }
        Text = "daypack";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Size = new System.Drawing.Size(1170, 820);
        MinimumSize = new System.Drawing.Size(420, 530);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.White;
        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);
        focusChime = LoadChime("focus-end.wav");
        restChime = LoadChime("rest-end.wav");
        pomodoroSound.Tick += PlayPomodoroSound;
        taskSound.Tick += PlayTaskSound;
        // The timers and sound players are disposed when the form closes. The database is disposed
        // separately in Dispose.
        FormClosed += delegate { taskSound.Dispose(); pomodoroSound.Dispose(); focusChime.Dispose(); restChime.Dispose(); };
        Shown += Open;
        // Each time the window is activated, the page's `DaypackReply` is called with
        // `{focus:true}`, if the page has defined it. Before WebView2 is ready, nothing is sent.
        Activated += delegate { if (web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync("window.DaypackReply && window.DaypackReply({focus:true})"); };
    }

    private async void Open(object sender, EventArgs e) {
        try {
            var runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime");
            // A `runtime` folder next to the executable is used as the browser runtime. When that
            // folder is absent, null makes WebView2 use the installed runtime.
            var browser = Directory.Exists(runtime) ? runtime : null;
            var environment = await CoreWebView2Environment.CreateAsync(browser, Path.Combine(home, "WebView"));
            await web.EnsureCoreWebView2Async(environment);
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs a) {
                // Any navigation outside the local origin is cancelled, and a new-window request
                // is marked handled, so the page never leaves the app's own content.
                if (!a.Uri.StartsWith(Origin, StringComparison.Ordinal)) a.Cancel = true;
            };
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; };
            // The "*" filter routes every request the page makes through the handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs a) {
                // Native calls must be a POST to this exact address. A deferral holds the response
                // until the body has been read and dispatched.
                if (a.Request.Uri == "https://daypack.local/native" && a.Request.Method == "POST") {
                    using (var deferral = a.GetDeferral()) {
                        string output;
                        try {
                            // A request without the `X-Daypack: native` header throws. The catch
                            // then sends an error object, still with status 200.
                            if (a.Request.Headers.GetHeader("X-Daypack") != "native") throw new InvalidOperationException();
                            using (var reader = new StreamReader(a.Request.Content, Utf8)) output = Message(reader.ReadToEnd());
                        } catch (Exception error) { output = json.Serialize(new { error = error.Message }); }
                        a.Response = environment.CreateWebResourceResponse(
                            new MemoryStream(Utf8.GetBytes(output)), 200, "OK",
                            "Content-Type: application/json; charset=utf-8\r\nCache-Control: no-store");
                        deferral.Complete();
                    }
                    return;
                }
                // Other GETs on the origin serve only the listed asset names from the `app`
                // folder. Unlisted names get 404, and anything off-origin or not a GET gets 403.
                if (a.Request.Uri.StartsWith(Origin, StringComparison.Ordinal) && a.Request.Method == "GET") {
                    var name = a.Request.Uri.Substring(Origin.Length);
                    if (Regex.IsMatch(name, @"\A(index\.html|style\.css|daypack\.svg|(app|bridge|features|language|model|views|forms)\.js|font/Peyda-(Regular|Medium|SemiBold|Bold|ExtraBold)\.ttf)\z")) {
                        // The content type is chosen by extension. For example,
                        // `font/Peyda-Bold.ttf` gets `font/ttf`, and `index.html` falls through to
                        // HTML.
                        var content = name.EndsWith(".svg") ? "image/svg+xml" : name.EndsWith(".ttf") ? "font/ttf" :
                            name.EndsWith(".js") ? "application/javascript; charset=utf-8" : name.EndsWith(".css") ? "text/css; charset=utf-8" : "text/html; charset=utf-8";
                        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", name);
                        a.Response = environment.CreateWebResourceResponse(
                            new MemoryStream(File.ReadAllBytes(file)), 200, "OK", "Content-Type: " + content);
                    } else a.Response = environment.CreateWebResourceResponse(null, 404, "Not found", "");
                } else a.Response = environment.CreateWebResourceResponse(null, 403, "Blocked", "");
            };
            core.Navigate(Origin + "index.html");
        } catch (Exception error) {
            RecordStartupError(home, error);
            Environment.ExitCode = 1;
            MessageBox.Show("اجرای daypack ممکن نشد. وجود WebView2 Runtime را بررسی کنید.\n\n" + error.Message, "daypack", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// Wraps every result as `{id, data, error}`. A missing `id` or `op`, a bad op or a thrown
    /// error becomes the error text, with `id` left null if it was never read. The page can still
    /// match the reply to its request id whenever that id was parsed.
    /// </summary>
    private string Message(string message) {
        object id = null, data = null;
        string error = null;
        try {
            var request = json.Deserialize<Dictionary<string, object>>(message);
            id = request["id"];
            data = Dispatch((string)request["op"], request);
        } catch (Exception e) { error = e.Message; }
        return json.Serialize(new { id, data, error });
    }

    private static string Get(Dictionary<string, object> data, string key) {
        object value;
        // Returns null when the key is missing or the value is not a string.
        return data.TryGetValue(key, out value) ? value as string : null;
    }

    private static object Info(Database.Entry entry) {
        return new { payload = entry.Payload, revision = entry.Revision, created = entry.Created, schema = entry.Schema };
    }

    /// <summary>
    /// Writes to a temp file first, then replaces or moves it over device.json, so the file is
    /// swapped in whole.
    /// </summary>
    private void SavePrefs() {
        var temp = prefPath + ".tmp";
        File.WriteAllText(temp, json.Serialize(prefs), Utf8);
        if (File.Exists(prefPath)) File.Replace(temp, prefPath, null);
        else File.Move(temp, prefPath);
    }

    private object Settings() {
        return new { database = dbPath, folder = CurrentFolder(), last = Get(prefs, "last"), lastPath = Get(prefs, "lastPath"), safety = Path.Combine(home, "Safety") };
    }

    private string CurrentFolder() { return Get(prefs, "folder") ?? Path.Combine(home, "Backups"); }

    /// <summary>
    /// Returns the chosen path, or null when the user cancels or another dialog is already open.
    /// </summary>
    private string SelectFolder(string initial) {
        if (picking) return null;
        picking = true;
        try {
            using (var dialog = new FolderBrowserDialog { Description = "پوشهٔ مقصد را انتخاب کنید", SelectedPath = initial, ShowNewFolderButton = true }) {
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        } finally { picking = false; }
    }

    private string Backup(string folder, string kind) {
        var entry = db.Read();
        // Nothing has been saved yet, so there is nothing to back up.
        if (entry.Payload == null) throw new InvalidOperationException("هنوز داده\u200Cای برای بکاپ وجود ندارد.");
        string owner = null;
        if (kind == "auto") {
            // Auto backups carry an 8-hex-character id kept in prefs, so pruning only touches this
            // device's files in a shared folder.
            owner = Get(prefs, "autoOwner") ?? Guid.NewGuid().ToString("N").Substring(0, 8);
            prefs["autoOwner"] = owner;
        }
        var path = Database.Backup(folder, entry, kind, owner);
        // Safety copies made before a restore do not count as the user's last backup.
        if (kind != "safety") {
            prefs["last"] = DateTime.UtcNow.ToString("o");
            prefs["lastPath"] = path;
            if (kind == "auto") prefs["lastAuto"] = DateTime.UtcNow.ToString("o");
            SavePrefs();
        }
        if (kind == "auto") {
            // Keeps this owner's auto files that match the exact name pattern, other than the new
            // one. Names sort descending by ordinal, so the six highest-sorting stay and the rest
            // are deleted. With nine such files, three go, leaving seven counting the new one.
            // Locked or protected files are skipped.
            foreach (var old in Directory.GetFiles(folder, "daypack-auto-" + owner + "-*.daypack")
                .Where(x => !string.Equals(x, path, StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(Path.GetFileName(x), @"^daypack-auto-[a-f0-9]{8}-\d{8}-\d{6}-\d{3}-[a-f0-9]{8}\.daypack$"))
                .OrderByDescending(x => x, StringComparer.Ordinal).Skip(6)) {
                if (!string.Equals(old, path, StringComparison.OrdinalIgnoreCase)) {
                    try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
        return path;
    }

    private static long Timestamp(Dictionary<string, object> timer, string key) {
        object value;
        long time;
        // Accepts any value whose text parses as a long, such as a number or a numeric string.
        // Missing, null or unparsable values give 0.
        return timer.TryGetValue(key, out value) && value != null && long.TryParse(value.ToString(), out time) ? time : 0L;
    }

    private void ScheduleSounds(string payload) {
        long focusAt = 0, endAt = 0;
        try {
            var data = payload == null ? null : json.Deserialize<Dictionary<string, object>>(payload);
            ScheduleTaskSound(data);
            object value;
            // The pattern match also rejects a `pomodoro` value that is not a JSON object, leaving
            // both times at 0.
            if (data != null && data.TryGetValue("pomodoro", out value) && value is Dictionary<string, object> timer) {
                focusAt = Timestamp(timer, "focusEndsAt");
                endAt = Timestamp(timer, "endsAt");
            }
            // Saves that leave the pomodoro times unchanged return here without restarting the
            // timer.
            if (focusAt == scheduledFocus && endAt == scheduledEnd) return;
            scheduledFocus = focusAt;
            scheduledEnd = endAt;
            pomodoroSound.Stop();
            focusSoundAt = endSoundAt = 0;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Arms nothing when the end has passed or is more than four hours ahead. For example,
            // with now = 1,000,000, endAt = 1,600,000 and focusAt = 1,300,000, both chimes are set
            // and the timer waits 300,000 ms for the focus one.
            if (endAt <= now || endAt - now > 4 * 60 * 60000L) return;
            endSoundAt = endAt;
            if (focusAt > now && focusAt < endAt) focusSoundAt = focusAt;
            ArmPomodoroSound(now);
        } catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { }
    }

    private void ArmPomodoroSound(long now) {
        long target = focusSoundAt != 0 ? focusSoundAt : endSoundAt;
        if (target == 0) return;
        // Interval is clamped to at least 1 ms and at most int.MaxValue, since Timer takes an int.
        pomodoroSound.Interval = (int)Math.Max(1, Math.Min(target - now, int.MaxValue));
        pomodoroSound.Start();
    }

    private static System.Media.SoundPlayer LoadChime(string file) {
        return new System.Media.SoundPlayer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", file));
    }

    /// <summary>
    /// The timer is stopped on each tick and re-armed for any chime that is still pending.
    /// </summary>
    private void PlayPomodoroSound(object sender, EventArgs e) {
        pomodoroSound.Stop();
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The end chime wins and also clears the focus one. It uses the focus sound when the focus
        // and end times were the same, and the rest sound otherwise.
        if (endSoundAt != 0 && now >= endSoundAt) {
            endSoundAt = focusSoundAt = 0;
            (scheduledFocus == scheduledEnd ? focusChime : restChime).Play();
        } else if (focusSoundAt != 0 && now >= focusSoundAt) {
            focusSoundAt = 0;
            focusChime.Play();
        }
        ArmPomodoroSound(now);
    }

    private void ScheduleTaskSound(Dictionary<string, object> data) {
        object value;
        var nodes = data != null && data.TryGetValue("nodes", out value) ? value as System.Collections.IEnumerable : null;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var times = new HashSet<long>();
        if (nodes != null) foreach (var node in nodes.OfType<Dictionary<string, object>>()) {
            // Only open tasks count, and only when they have a `trash` key whose value is null.
            if (Get(node, "kind") != "task" || Get(node, "status") != "open") continue;
            object trash;
            if (!node.TryGetValue("trash", out trash) || trash != null) continue;
            long at = Timestamp(node, "scheduledAt");
            // Future times are always kept. A past time is kept only if it was already pending and
            // is within the five-minute grace. This way a save does not drop a reminder about to
            // ring, while a reopened payload does not ring for old tasks.
            if (at > now || at >= now - ReminderGrace && taskSoundTimes.Contains(at)) times.Add(at);
        }
        taskSoundTimes = times;
        ArmTaskSound(now);
    }

    private void ArmTaskSound(long now) {
        taskSound.Stop();
        if (taskSoundTimes.Count == 0) return;
        taskSound.Interval = (int)Math.Max(1, Math.Min(taskSoundTimes.Min() - now, int.MaxValue));
        taskSound.Start();
    }

    private void PlayTaskSound(object sender, EventArgs e) {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Example: with pending times {1000, 2000} and now = 1500, 1000 is due, so it is removed,
        // the timer is re-armed for 500 ms and one chime plays.
        bool due = taskSoundTimes.Any(at => at <= now && at >= now - ReminderGrace);
        taskSoundTimes.RemoveWhere(at => at <= now);
        ArmTaskSound(now);
        if (due) focusChime.Play();
    }

    private object Dispatch(string op, Dictionary<string, object> request) {
        switch (op) {
            // Every load, save and restore reschedules sounds from the payload, so reminders
            // follow the stored data.
            case "load": { var e = db.Read(); ScheduleSounds(e.Payload); return Info(e); }
            case "settings": return Settings();
            case "save": {
                var payload = Get(request, "payload");
                // The page's revision number goes to Write, which returns the revision that is
                // sent back to the page.
                var revision = db.Write(payload, Convert.ToInt64(request["revision"]), "live", null);
                ScheduleSounds(payload);
                return new { revision = revision };
            }
            case "folder": {
                var folder = SelectFolder(CurrentFolder());
                if (folder == null) return null;
                prefs["folder"] = folder;
                // Clearing `lastAuto` makes the next "auto" request back up at once into the new
                // folder.
                prefs.Remove("lastAuto");
                SavePrefs();
                return Settings();
            }
            case "backup": {
                var folder = SelectFolder(CurrentFolder());
                return folder == null ? null : Backup(folder, "manual");
            }
            case "auto": {
                DateTimeOffset last;
                // An auto backup is made when `lastAuto` is missing, unparsable, in the future, or
                // at least 24 hours old, and only if data exists. Otherwise null is returned.
                if (!DateTimeOffset.TryParse(Get(prefs, "lastAuto"), out last) || last > DateTimeOffset.UtcNow || last.AddHours(24) <= DateTimeOffset.UtcNow)
                    if (db.Read().Payload != null) return Backup(CurrentFolder(), "auto");
                return null;
            }
            case "inspect": {
                // Clears any earlier staged backup first, so a cancelled or failed pick cannot
                // leave an old one restorable.
                pending = null;
                if (picking) return null;
                picking = true;
                try {
                    using (var dialog = new OpenFileDialog { Filter = "daypack (*.daypack)|*.daypack|SQLite (*.*)|*.*", CheckFileExists = true }) {
                        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                        pending = Database.Inspect(dialog.FileName);
                        // A fresh token for each inspection ties the later restore to this exact
                        // pick.
                        token = Guid.NewGuid().ToString("N");
                        return new { token = token, name = Path.GetFileName(dialog.FileName), backup = Info(pending) };
                    }
                } finally { picking = false; }
            }
            case "cancelRestore": token = null; pending = null; return null;
            case "restore": {
                // A restore needs the backup and token from the latest inspect, and the revision
                // the page last saw. If another save happened, it stops before changing anything.
                if (pending == null || token != Get(request, "token")) throw new InvalidOperationException("بکاپ را دوباره انتخاب کنید.");
                var current = db.Read();
                if (current.Revision != Convert.ToInt64(request["revision"])) throw new IOException("داده تغییر کرده است. بازیابی را دوباره آغاز کنید.");
                // The current data is copied to the Safety folder before being overwritten. When
                // there is no payload, no copy is made and `safety` is null.
                var safety = current.Payload == null ? null : Backup(Path.Combine(home, "Safety"), "safety");
                db.Write(pending.Payload, current.Revision, "live", null);
                ScheduleSounds(pending.Payload);
                token = null; pending = null;
                return new { revision = db.Read().Revision, safety = safety };
            }
            case "copyText": Clipboard.SetText(Get(request, "text")); return true;
            case "export": {
                if (picking) return null;
                picking = true;
                try {
                    var name = Get(request, "name");
                    using (var dialog = new SaveFileDialog {
                        FileName = name,
                        Filter = name.EndsWith(".csv") ? "CSV (*.csv)|*.csv" : name.EndsWith(".txt") ? "Text (*.txt)|*.txt" : "Markdown (*.md)|*.md",
                        OverwritePrompt = true
                    }) {
                        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                        var target = dialog.FileName;
                        // Refuses targets inside the data folder, so an export cannot overwrite
                        // the app's own files.
                        if (target.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("برای خروجی پوشه\u200Cای خارج از مسیر دادهٔ برنامه انتخاب کنید.");
                        // The text goes to a uniquely named temp file and is then swapped over the
                        // target. The finally block removes the temp file if the write or swap
                        // failed.
                        var temp = target + "." + Guid.NewGuid().ToString("N") + ".partial";
                        try {
                            File.WriteAllText(temp, Get(request, "text"), Utf8);
                            if (File.Exists(target)) File.Replace(temp, target, null);
                            else File.Move(temp, target);
                            return target;
                        } finally { if (File.Exists(temp)) File.Delete(temp); }
                    }
                } finally { picking = false; }
            }
        }
        // Reached for any op name not handled above, including a null op.
        throw new InvalidOperationException("عملیات ناشناخته است.");
    }

    protected override void Dispose(bool disposing) {
        if (disposing && db != null) db.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Exercises write, backup, inspect, corrupt-file rejection, safety copy and reopen against a
    /// scratch folder. Without a fixture it uses a long Persian note with an emoji. Any failed
    /// check throws, and the exception text goes to result.txt with return code 1.
    /// </summary>
    private static int StorageCheck(string root, string fixture) {
        Directory.CreateDirectory(root);
        try {
            var livePath = Path.Combine(root, "live.sqlite3");
            using (var first = new Database(livePath, true, "live")) {
                var payload = fixture == null ? "{\"note\":\"" + new string('ن', 32759) + " 🎒 درآمد فارسی\"}" : File.ReadAllText(fixture, Utf8);
                var revision = first.Write(payload, 0, "live", null);
                var snapshot = Database.Backup(root, first.Read(), "manual", null);
                var snapshotInfo = Database.Inspect(snapshot);
                // The backup must read back as schema 3 with the identical payload.
                if (snapshotInfo.Schema != 3 || snapshotInfo.Payload != payload) throw new Exception("snapshot mismatch");
                first.Write("{\"note\":\"changed\"}", revision, "live", null);
                var badPath = Path.Combine(root, "broken.daypack");
                File.WriteAllText(badPath, "not sqlite");
                bool rejected = false;
                try { Database.Inspect(badPath); } catch (IOException) { rejected = true; }
                // The corrupt file must be rejected with an IOException, and the live database
                // must still hold the changed note.
                if (!rejected || !first.Read().Payload.Contains("changed")) throw new Exception("damaged file modified live database");
                var safety = Database.Backup(root, first.Read(), "safety", null);
                if (!Database.Inspect(safety).Payload.Contains("changed")) throw new Exception("safety copy mismatch");
                var restoredPath = Path.Combine(root, "fresh.sqlite3");
                using (var fresh = new Database(restoredPath, true, "live")) fresh.Write(snapshotInfo.Payload, 0, "live", null);
                // Reopening a new Database on the same file checks that the written payload
                // survives being closed and reopened.
                using (var restored = new Database(restoredPath, true, "live"))
                    if (restored.Read().Payload != snapshotInfo.Payload) throw new Exception("restore mismatch");
            }
            File.WriteAllText(Path.Combine(root, "result.txt"), "SQLite WAL, checked backup, corrupt file rejection, safety copy, fresh restore and reopen OK");
            return 0;
        } catch (Exception e) {
            File.WriteAllText(Path.Combine(root, "result.txt"), e.ToString());
            return 1;
        }
    }
}
