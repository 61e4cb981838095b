/*
 * Installs, updates or removes a per-user application from a zip archive embedded in this
 * executable, and the command-line arguments choose the mode. A normal run extracts into a fresh
 * staging folder and swaps it in for the program folder, keeping the old folder so it can be
 * restored. It then copies itself in as the uninstaller, creates shortcuts and writes an uninstall
 * registry entry. Uninstall removes those pieces, then starts a temporary copy of itself to delete
 * the uninstaller once this process has exited. A test mode only extracts into a new folder.
 */
using Microsoft.Win32;

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

internal sealed class Setup
{
	/// <summary>
	/// The same key is written on install and deleted on uninstall, so both paths depend on this
	/// one value.
	/// </summary>
	private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\daypack";
	private static readonly string DefaultHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daypack");
	private static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "daypack.lnk");
	private static readonly string DesktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "daypack.lnk");

	[STAThread]
	private static int Main(string[] args)
	{
		Application.EnableVisualStyles();
		// This is set before the try so the catch block can report errors to a file instead of a
		// message box.
		var extractTest = args.Length == 2 && args[0] == "--extract-test";
		try
		{
			if (extractTest)
			{
				var folder = Path.GetFullPath(args[1]);
				// Test extraction requires a path that does not exist yet, so the result holds
				// only payload files.
				if (Directory.Exists(folder) || File.Exists(folder))
					throw new IOException("Test folder must be new.");
				Extract(folder);
				return 0;
			}
			if (args.Length == 2 && args[0] == "--finish-uninstall")
			{
				try
				{
					// Waits up to five seconds for the uninstalling process, whose id is in
					// args[1], to exit. If that process has already ended, GetProcessById throws
					// ArgumentException, which is ignored.
					using (var parent = Process.GetProcessById(int.Parse(args[1])))
						parent.WaitForExit(5000);
				}
				catch (ArgumentException)
				{
				}
				// This deletes the uninstaller copy, which the exited process could not delete
				// while it was running.
				var selfCopy = Path.Combine(DefaultHome, "Uninstall.exe");
				if (File.Exists(selfCopy))
					File.Delete(selfCopy);
				return 0;
			}
			if (args.Length == 1 && args[0] == "--uninstall")
			{
				if (MessageBox.Show("برنامهٔ daypack حذف شود؟ SQLite و بکاپ‌ها در پوشهٔ داده باقی می‌مانند.", "daypack", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
					return 0;
				// No files are touched while an instance runs in this session.
				RequireClosed();
				var install = Path.Combine(DefaultHome, "Program");
				if (Directory.Exists(install))
					Directory.Delete(install, true);
				if (File.Exists(Shortcut))
					File.Delete(Shortcut);
				if (File.Exists(DesktopShortcut))
					File.Delete(DesktopShortcut);
				// Passing false means a missing key does not throw.
				Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
				// A uniquely named copy in the temp folder finishes the removal after this process
				// exits.
				var selfCopy = Path.Combine(Path.GetTempPath(), "daypack-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
				File.Copy(Application.ExecutablePath, selfCopy);
				var startInfo = new ProcessStartInfo(selfCopy, "--finish-uninstall " + Process.GetCurrentProcess().Id)
				{
					UseShellExecute = false,
					CreateNoWindow = true,
				};
				Process.Start(startInfo);
				return 0;
			}

			RequireClosed();
			if (MessageBox.Show("daypack برای حساب کاربری فعلی نصب یا به‌روزرسانی شود؟", "نصب daypack", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
				return 0;
			Directory.CreateDirectory(DefaultHome);
			var programFolder = Path.Combine(DefaultHome, "Program");
			// Random suffixes keep these folders from colliding with leftovers from earlier failed
			// runs.
			var staged = Path.Combine(DefaultHome, "Install-" + Guid.NewGuid().ToString("N"));
			var previous = Path.Combine(DefaultHome, "Previous-" + Guid.NewGuid().ToString("N"));
			var executable = Path.Combine(programFolder, "daypack.exe");
			try
			{
				Extract(staged);
				if (Directory.Exists(programFolder))
					Directory.Move(programFolder, previous);
				try
				{
					Directory.Move(staged, programFolder);
				}
				catch
				{
					if (Directory.Exists(previous))
						Directory.Move(previous, programFolder);
					throw;
				}
			}
			finally
			{
				// This also runs on success, but after a successful move the staged folder no
				// longer exists.
				if (Directory.Exists(staged))
					Directory.Delete(staged, true);
			}
			// Removing the old version is best effort, and the install still counts as done if the
			// folder remains.
			if (Directory.Exists(previous))
			{
				try
				{
					Directory.Delete(previous, true);
				}
				catch (IOException)
				{
					// Windows may briefly retain the old executable handle after shutdown.
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
			var installed = Path.Combine(DefaultHome, "Uninstall.exe");
			// This overwrites the existing copy so the uninstall string runs the newest setup.
			File.Copy(Application.ExecutablePath, installed, true);
			try
			{
				// The shortcuts come from the WScript.Shell COM object through late binding. Any
				// failure is swallowed, so the install finishes without shortcuts.
				var shellType = Type.GetTypeFromProgID("WScript.Shell");
				dynamic shell = Activator.CreateInstance(shellType);
				foreach (var shortcutPath in new[] { Shortcut, DesktopShortcut })
				{
					dynamic link = shell.CreateShortcut(shortcutPath);
					link.TargetPath = executable;
					link.WorkingDirectory = programFolder;
					link.IconLocation = executable + ",0";
					link.Save();
				}
			}
			catch (Exception) {}
			using (var registry = Registry.CurrentUser.CreateSubKey(RegistryPath))
			{
				registry.SetValue("DisplayName", "daypack");
				registry.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
				registry.SetValue("Publisher", "daypack");
				registry.SetValue("DisplayIcon", executable);
				registry.SetValue("InstallLocation", programFolder);
				registry.SetValue("UninstallString", "\"" + installed + "\" --uninstall");
				registry.SetValue("NoModify", 1, RegistryValueKind.DWord);
				registry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
			}
			Process.Start(executable);
			return 0;
		}
		catch (Exception ex)
		{
			// In test mode the full exception goes to the folder path plus ".error.txt", for
			// example out.error.txt next to out.
			if (extractTest)
				File.WriteAllText(Path.GetFullPath(args[1]) + ".error.txt", ex.ToString());
			else
				MessageBox.Show(ex.Message, "daypack", MessageBoxButtons.OK, MessageBoxIcon.Error);
			return 1;
		}
	}

	/// <summary>
	/// Reads the "daypack.payload" resource as a zip archive and unpacks it into folder, creating
	/// the folder as needed.
	/// </summary>
	private static void Extract(string folder)
	{
		using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("daypack.payload"))
		using (var payload = new ZipArchive(stream, ZipArchiveMode.Read))
			payload.ExtractToDirectory(folder);
	}

	/// <summary>
	/// Throws if any process named daypack runs in this process's session; instances in other
	/// sessions are ignored, and each Process object is disposed.
	/// </summary>
	private static void RequireClosed()
	{
		foreach (var candidate in Process.GetProcessesByName("daypack"))
		using (candidate)
		{
			if (candidate.SessionId == Process.GetCurrentProcess().SessionId)
				throw new IOException("ابتدا daypack را ببندید.");
		}
	}
}
