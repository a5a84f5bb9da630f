/*
 * Checks a list of update hosts for a newer portable build and, when asked, downloads and installs
 * it from a separate process. CheckAsync walks FeedBases in order and returns the first descriptor
 * that parses, with its zip link moved onto the host that answered. DownloadAndApplyAsync unpacks
 * the zip into a fresh temp folder and picks the payload layout. It then writes a cmd script from
 * BuildSwapScript, starts it, and only then calls the exit callback. The script waits for this
 * process to end, force-killing it after about twenty checks, before it copies any files.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using CalbeRen.Core.Update;
using CalbeRen.Platform;

namespace CalbeRen.App;

/// <summary>
/// In-app update for the portable / ZIP layout, which the installed build's updater doesn't cover.
///
/// <para>Two payload shapes it understands:</para>
/// <list type="bullet">
///   <item><description><b>Launcher</b>: the payload holds a launcher exe plus an <c>app/</c> folder. The running
///   app folder is refreshed from the payload's <c>app/</c>, and the packaged launcher is copied over the one in
///   the portable root.</description></item>
///   <item><description><b>Legacy</b>: the payload's root <i>is</i> the app folder. We overwrite the running
///   folder in place.</description></item>
/// </list>
///
/// The latest version is read from the feed's <c>version.json</c>.
/// </summary>
public sealed class PortableUpdateService
{
	/// <summary>
	/// Invoked once, as the last step of a successful DownloadAndApplyAsync, after the swap script
	/// has been started.
	/// </summary>
	private readonly Action _requestExit;		// ask the app to close (taskbar window or tray Exit)

	/// <summary>
	/// Update hosts, tried in order: the primary host first, then the legacy one as a fallback.
	/// </summary>
	internal static readonly string[] FeedBases =
	{
		"https://updates.example/download/windows",         // primary
		"https://legacy-updates.example/download/windows"   // legacy — fallback
	};

	/// <summary>
	/// One client is shared by every check and download; the per-call token sources below add their
	/// own time limits on top of this timeout.
	/// </summary>
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

	public PortableUpdateService(Action requestExit) { _requestExit = requestExit; }

	/// <summary>True only for the portable/ZIP layout — an installed build is updated through Velopack.</summary>
	public bool IsSupported => AppPaths.IsPortable;

	public Version CurrentVersion => Normalize(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0));

	/// <summary>
	/// Fetches the published version descriptor. Each known host is tried in turn (with a cache-buster in
	/// the URL) until one returns a descriptor.
	/// </summary>
	public async Task<CheckResult> CheckAsync()
	{
		// Kept so that, when every host fails, the result reports the last host's error rather
		// than the generic message.
		Exception? lastError = null;

		foreach (var feedBase in FeedBases)
		{
			try
			{
				// Each host gets its own 10-second budget, so a hanging primary delays the
				// fallback by at most that long.
				using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
				// TickCount64 differs between calls, so each request has a distinct query string
				// and a cache along the way can't answer with an old descriptor.
				var url = $"{feedBase}/version.json?t={Environment.TickCount64}";
				var body = await Http.GetStringAsync(url, cts.Token).ConfigureAwait(false);

				using var doc = JsonDocument.Parse(body);
				var root = doc.RootElement;
				// A missing version property throws and moves on to the next host; an unparsable
				// version becomes 0.0.0, which is never newer than the running build.
				var latest = Normalize(ParseVersion(root.GetProperty("version").GetString()));
				// portableUrl and notes are optional; each becomes null when absent.
				var rawUrl = root.TryGetProperty("portableUrl", out var u) ? u.GetString() : null;
				var notes = root.TryGetProperty("notes", out var n) ? n.GetString() : null;

				// Repoint the zip link onto the host that served version.json.
				var portableUrl = OnHostOf(feedBase, rawUrl);

				// Available uses a strict greater-than, so an equal or older feed version reports
				// no update but still returns Latest.
				return new CheckResult(latest > CurrentVersion, latest, portableUrl, notes, null);
			}
			catch (Exception ex)
			{
				App.Log($"update check failed via {feedBase}: {ex.Message}");
				lastError = ex;
			}
		}

		// Every host failed: no update, Latest echoes the running version, and Error carries the
		// last exception message.
		return new CheckResult(false, CurrentVersion, null, null, lastError?.Message ?? "no update host reachable");
	}

	/// <summary>
	/// Rewrites <paramref name="url"/> onto the same host as <paramref name="feedBase"/> (the host that
	/// served <c>version.json</c>). Leaves <paramref name="url"/> untouched when it's empty, not absolute,
	/// or already on that host.
	/// </summary>
	private static string? OnHostOf(string feedBase, string? url)
	{
		// Any failed test returns the input unchanged, including null or empty.
		if (string.IsNullOrEmpty(url) ||
		    !Uri.TryCreate(url, UriKind.Absolute, out var zip) ||
		    !Uri.TryCreate(feedBase, UriKind.Absolute, out var feed) ||
		    string.Equals(zip.Host, feed.Host, StringComparison.OrdinalIgnoreCase))
		{
			return url;
		}

		// Path and query are kept, and scheme and host come from the feed. Port = -1 drops any
		// explicit port so the scheme's default applies. For example, a zip on another host at
		// port 8443 comes back on the feed's host with no port and the same path.
		return new UriBuilder(zip) { Scheme = feed.Scheme, Host = feed.Host, Port = -1 }.Uri.ToString();
	}

	/// <summary>Downloads the portable zip, swaps the install folder via the helper, and exits.</summary>
	public async Task DownloadAndApplyAsync(string url, IProgress<string> status)
	{
		// One random id names both the temp folder and the script, so separate runs never share
		// files.
		var id = Guid.NewGuid().ToString("N");
		var root = Path.Combine(Path.GetTempPath(), "CalbeRenUpdate_" + id);
		// The script sits beside, not inside, the temp folder, because its last step deletes that
		// folder while the script is still running.
		var script = Path.Combine(Path.GetTempPath(), "CalbeRenApply_" + id + ".cmd");

		try
		{
			Directory.CreateDirectory(root);
			status.Report("Downloading update…");

			var zipPath = Path.Combine(root, "update.zip");
			using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
			{
				// ResponseHeadersRead lets the body stream straight to disk instead of being
				// buffered whole in memory; the 10-minute token covers both the request and the
				// copy.
				using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
				resp.EnsureSuccessStatusCode();
				await using var fs = File.Create(zipPath);
				await resp.Content.CopyToAsync(fs, cts.Token).ConfigureAwait(false);
			}

			status.Report("Preparing…");
			var extractDir = Path.Combine(root, "extracted");
			// extractDir is created by the extraction itself, so it always starts empty.
			ZipFile.ExtractToDirectory(zipPath, extractDir);

			// Locate the payload root rather than assuming a fixed zip shape.
			var payloadRoot = PortableLayout.ResolvePayloadRoot(extractDir)
			                  ?? throw new InvalidOperationException("The downloaded update looks incomplete (no app files).");

			// The running exe's folder is what the script overwrites and later relaunches from.
			var currentDir = Path.GetDirectoryName(Environment.ProcessPath)
			                 ?? throw new InvalidOperationException("Couldn't locate the app folder.");

			// The launcher pair stays null unless both the packaged launcher and its destination
			// are known; BuildSwapScript adds the launcher copy only when both are set.
			string swapSource, newLauncher = null, launcherTarget = null;

			if (PortableLayout.HasLauncherLayout(payloadRoot))
			{
				// Launcher layout: copy the payload's app/ over the running app folder, and bring along its
				// packaged launcher for the portable root.
				swapSource = Path.Combine(payloadRoot, "app");
				newLauncher = PortableLayout.FindPackagedLauncher(payloadRoot);
				// In the launcher layout the app folder sits under the portable root, so its
				// parent is where the launcher is placed.
				var portableRoot = Directory.GetParent(currentDir)?.FullName;
				if (newLauncher != null && portableRoot != null)
					launcherTarget = PortableLayout.ResolveLauncherTarget(portableRoot, Path.GetFileName(newLauncher));
				else
					newLauncher = null;		// can't locate the target root — skip the replacement rather than guess
			}
			else
			{
				// Legacy layout: the payload root is itself the app folder (overwritten in place).
				swapSource = payloadRoot;
			}

			// The process id lets the script's wait loop tell when this process has exited.
			File.WriteAllText(script, BuildSwapScript(Environment.ProcessId, swapSource, currentDir, newLauncher, launcherTarget, root));

			// The doubled quotes in Arguments survive cmd /c stripping its outer pair, so a script
			// path with spaces stays one argument.
			status.Report("Restarting to finish the update…");
			// Run the swap helper directly via cmd; CreateNoWindow/Hidden keeps the console out of sight.
			Process.Start(new ProcessStartInfo
			{
				FileName = "cmd.exe",
				Arguments = $"/c \"\"{script}\"\"",
				CreateNoWindow = true,
				UseShellExecute = false,
				WindowStyle = ProcessWindowStyle.Hidden
			});
		}
		catch
		{
			// A failed download, extraction or start leaves nothing behind in %TEMP%.
			try { Directory.Delete(root, true); File.Delete(script); } catch { }
			// The exception still reaches the caller and the exit callback is skipped, so the app
			// keeps running after a failed update.
			throw;
		}

		// Reached only once the helper is running; until this process exits, the script keeps
		// polling and the app folder is untouched.
		_requestExit();
	}

	/// <summary>
	/// Builds the swap helper. Waits for this process (by PID) to exit, force-killing it after about 20
	/// tries, clears the Hidden/System/ReadOnly attributes in the app folder, copies the new files over it
	/// with robocopy, optionally replaces the launcher, then relaunches and removes the temp folder.
	/// Everything is logged to <c>%TEMP%\CalbeRen-update.log</c> so a failed update can be diagnosed after the fact.
	/// </summary>
	private static string BuildSwapScript(int pid, string newApp, string appDir, string? newLauncher, string? launcherTarget, string root)
	{
		// ping -n 2 pauses about a second per check, so after 20 misses, roughly 20 seconds,
		// taskkill ends the process. robocopy /e includes subfolders, /is and /it copy files even
		// when they look identical or differ only in attributes, and /r:5 /w:1 retry locked files.
		// With no mirror option, files absent from the payload stay in place.
		var lines = new List<string>
		{
			"@echo off",
			"chcp 65001 >nul",		// the script is written as UTF-8, so non-ASCII paths read right
			@"set LOG=%TEMP%\CalbeRen-update.log",
			$"echo ==== %date% %time% applying update (pid {pid}) ==== >> \"%LOG%\"",
			// Wait for the app to exit.
			"set /a tries=0",
			":waitloop",
			$"tasklist /fi \"PID eq {pid}\" 2>nul | findstr /i \"{pid}\" >nul",
			"if errorlevel 1 goto exited",
			"set /a tries+=1",
			$"if %tries% geq 20 ( echo force-killing {pid} >> \"%LOG%\" & taskkill /f /pid {pid} >nul 2>&1 & goto exited )",
			"ping -n 2 127.0.0.1 >nul",		// ~1s between checks
			"goto waitloop",
			":exited",
			"ping -n 3 127.0.0.1 >nul",		// brief settle for file locks
			// clear attributes so robocopy can overwrite every file (incl. dlls left hidden/read-only)
			$"attrib -h -s -r \"{appDir}\\*\" /s /d >nul 2>&1",
			$"echo robocopy \"{newApp}\" -^> \"{appDir}\" >> \"%LOG%\"",
			$"robocopy \"{newApp}\" \"{appDir}\" /e /is /it /r:5 /w:1 >> \"%LOG%\"",
			"echo robocopy exit=%errorlevel% >> \"%LOG%\""
		};

		// Launcher layout: also replace the launcher exe when the update ships one.
		if (newLauncher != null && launcherTarget != null)
		{
			// The launcher is replaced after the app-folder copy; its attributes are cleared first
			// so copy /y can overwrite it.
			lines.Add($"attrib -h -s -r \"{launcherTarget}\" >nul 2>&1");
			lines.Add($"copy /y \"{newLauncher}\" \"{launcherTarget}\" >nul");
		}

		lines.Add("echo relaunching >> \"%LOG%\"");
		// The empty quoted first argument fills start's window-title slot, so the quoted exe path
		// is taken as the program to run.
		lines.Add($"start \"\" \"{Path.Combine(appDir, "CalbeRen.exe")}\"");
		// Removes the downloaded zip and the extracted payload; the update log in TEMP remains.
		lines.Add($"rmdir /s /q \"{root}\"");

		// The trailing CRLF terminates the last command as well.
		return string.Join("\r\n", lines) + "\r\n";
	}

	/// <summary>
	/// Null or malformed input yields 0.0.0 instead of throwing.
	/// </summary>
	private static Version ParseVersion(string? s) => Version.TryParse(s, out var v) ? v : new Version(0, 0, 0);
	/// <summary>
	/// Version leaves omitted components as -1; clamping makes them 0 and drops the revision, so
	/// 1.2 and 1.2.0 compare equal.
	/// </summary>
	private static Version Normalize(Version v) => new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build));

	/// <summary>
	/// When no host answered, Available is false and Error is set; Url and Notes may be null even
	/// on success.
	/// </summary>
	public sealed record CheckResult(bool Available, Version Latest, string? Url, string? Notes, string? Error);
}
