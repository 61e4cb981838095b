/*
 * Runs the built daypack.exe and Setup.exe from the test output folder with command-line switches,
 * then checks their exit codes and the files they write into a fresh temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class Jobs {
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    internal static string NewFolder() {
        // Only names a folder and creates nothing, so the job under test meets a path that does
        // not exist yet.
        return Path.Combine(Path.GetTempPath(), "daypack-test-" + Path.GetRandomFileName());
    }

    // Mono runs a managed .exe started this way itself, as Windows does.
    static int Run(string exe, string args) {
        using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Bin, exe), args) { UseShellExecute = false })) {
            Assert.True(process.WaitForExit(120000));
            return process.ExitCode;
        }
    }

    [Fact]
    public void StorageCheckPasses() {
        var folder = NewFolder();
        Assert.Equal(0, Run("daypack.exe", "--storage-check \"" + folder + "\""));
        Assert.EndsWith("reopen OK", File.ReadAllText(Path.Combine(folder, "result.txt")));
    }

    [Fact]
    public void ExtractTestUnpacksThePayloadOnlyIntoANewFolder() {
        var folder = NewFolder();
        Assert.Equal(0, Run("Setup.exe", "--extract-test \"" + folder + "\""));
        Assert.True(File.Exists(Path.Combine(folder, "daypack.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "daypack.exe.config")));
        // A second run into the same folder exits with 1 and writes its error beside the folder,
        // in folder + ".error.txt".
        Assert.Equal(1, Run("Setup.exe", "--extract-test \"" + folder + "\""));
        Assert.Contains("must be new", File.ReadAllText(folder + ".error.txt"));
    }
}
