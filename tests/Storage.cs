/*
 * Tests Database against real SQLite files: writes guarded by a revision, live and backup files
 * kept apart, and the upgrade of schema 1 and 2 files that are built with the sqlite3 tool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class Storage {
    readonly string folder = Jobs.NewFolder();

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    public Storage() { Directory.CreateDirectory(folder); }

    [Fact]
    public void AWriteWithAStaleRevisionIsRefused() {
        using (var db = new Database(Path.Combine(folder, "live.sqlite3"), true, "live")) {
            Assert.Equal(1, db.Write("{\"a\":1}", 0, "live"));
            // The first write took the revision from 0 to 1, so passing 0 again is stale; the
            // write throws and the first payload stays.
            Assert.Throws<IOException>(() => db.Write("{\"a\":2}", 0, "live"));
            Assert.Equal("{\"a\":1}", db.Read().Payload);
        }
    }

    [Fact]
    public void LiveAndBackupFilesAreNotTakenForEachOther() {
        var live = Path.Combine(folder, "live.sqlite3");
        string backup;
        using (var db = new Database(live, true, "live")) {
            db.Write("{}", 0, "live");
            backup = Database.Backup(folder, db.Read(), "manual");
        }
        Assert.Equal("{}", Database.Inspect(backup).Payload);
        // Each kind of file refuses the other's use: a backup will not open as live, and the live
        // file will not be inspected as a backup.
        Assert.Throws<InvalidDataException>(() => new Database(backup, true, "live"));
        Assert.Throws<InvalidDataException>(() => Database.Inspect(live));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void OlderSchemasUpgradeToThreeWithTheirPayload(int schema) {
        var path = Path.Combine(folder, "old.sqlite3");
        var payload = "{\"nodes\":[]}";
        // Lowercase hex SHA-256 of the UTF-8 payload, written into the sha column of the schema 2
        // file.
        var sha = string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(payload)).Select(b => b.ToString("x2")));
        Sqlite(path, "PRAGMA application_id=" + 0x4450414B + "; PRAGMA user_version=" + schema + ";"
            + "CREATE TABLE planner(id INTEGER PRIMARY KEY CHECK(id=1),payload TEXT NOT NULL,revision INTEGER NOT NULL,created TEXT NOT NULL,role TEXT NOT NULL"
            + (schema == 2 ? ",sha TEXT NOT NULL DEFAULT ''" : "") + ");"
            + "INSERT INTO planner(id,payload,revision,created,role) VALUES(1,'" + payload + "',4,'2024-05-01T10:00:00Z','live');"
            + (schema == 2 ? "UPDATE planner SET sha='" + sha + "';" : ""));
        using (var db = new Database(path, true, "live")) {
            Assert.Equal(3, db.Schema);
            Assert.Equal(payload, db.Read().Payload);
            // The old row holds revision 4, so a write based on 4 returns 5, and reopening the
            // file shows that the write was kept.
            Assert.Equal(5, db.Write("{\"nodes\":[1]}", 4, "live"));
        }
        using (var db = new Database(path, true, "live")) Assert.Equal("{\"nodes\":[1]}", db.Read().Payload);
    }

    static void Sqlite(string path, string sql) {
        using (var process = Process.Start(new ProcessStartInfo("sqlite3", "\"" + path + "\" \"" + sql.Replace("\"", "\\\"") + "\"") { UseShellExecute = false })) {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}
