/*
 * Installs, connects, updates and checks the local Hoop for Terminal program by running its
 * executable as a child process, and publishes progress through State, Status and the Changed
 * callback. InstallAsync fetches a native manifest from the user's Hoop, downloads the artifact
 * for this machine's architecture, and has that download install itself. ConnectAsync runs its
 * login command and opens the confirmation page it prints. RefreshAsync and UpdateAsync query or
 * update an existing install. Every long operation sets Working first, and all but RefreshAsync
 * refuse to start while Working, so only one of them runs at a time.
 */
namespace Hoop;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json.Nodes;
using HoopCore;

public sealed class LocalTerminal {
	private static readonly string[] NativeFolders = ["/downloads/terminal/native/", "/downloads/hcode/native/"];
	private static string Programs => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Programs");
	public static string Root => Path.Combine(Programs, "hoop-terminal");
	/// <summary>
	/// Prefers bin\hoop.exe under Root, then Programs\hcode\bin\hcode.exe if only that exists; when
	/// neither exists it returns the first path, so File.Exists(Executable) is the install check
	/// used throughout.
	/// </summary>
	public static string Executable {
		get {
			var current = Path.Combine(Root, "bin", "hoop.exe");
			if (File.Exists(current)) return current;
			var old = Path.Combine(Programs, "hcode", "bin", "hcode.exe");
			return File.Exists(old) ? old : current;
		}
	}
	public static string Target => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win32-arm64" : "win32-x64";
	public enum Phase { Missing, Working, NotConnected, Ready, Unavailable }
	/// <summary>
	/// State and Status are set once at construction from whether the executable exists, before any
	/// refresh has run.
	/// </summary>
	public Phase State { get; private set; } = File.Exists(Executable) ? Phase.Ready : Phase.Missing;
	public string Status { get; private set; } = File.Exists(Executable) ? "已安装" : "未安装";
	public string? Version { get; private set; }
	public string? ConfirmedHoop { get; private set; }
	public bool Ready => State == Phase.Ready;
	public Action? Changed { get; set; }

	public async Task<bool> InstallAsync(HoopApi api) {
		if (State == Phase.Working) return false;
		Set(Phase.Working, "正在从你的 Hoop 下载 Hoop for Terminal…");
		// A unique GUID-named staging folder keeps concurrent or leftover runs apart; the finally
		// block deletes it whatever the outcome.
		var stage = Path.Combine(Path.GetTempPath(), "hoop-terminal-" + Guid.NewGuid().ToString("N"));
		try {
			Directory.CreateDirectory(stage);
			var (folder, manifest) = await ManifestAsync(api);
			var release = HoopRelease.Parse(manifest, null);
			var artifact = release.For(Target);
			// Without an artifact for Target, an existing install stays Ready; otherwise the phase
			// becomes Unavailable rather than Missing.
			if (artifact == null) { Set(File.Exists(Executable) ? Phase.Ready : Phase.Unavailable, "你的 Hoop 还没有这台电脑能用的 Hoop for Terminal（" + Target + "）。Hoop 更新后会出现。"); return false; }
			var localManifest = Path.Combine(stage, "native-manifest.json");
			// The exact manifest bytes are saved beside the download so the installer receives the
			// same manifest the artifact was chosen from.
			await File.WriteAllBytesAsync(localManifest, manifest);
			var candidate = Path.Combine(stage, artifact.File);
			await api.DownloadAsync(folder + artifact.File, candidate);
			// A download that fails HoopRelease.Matches against its manifest entry is never run.
			if (!HoopRelease.Matches(candidate, artifact)) { Set(File.Exists(Executable) ? Phase.Ready : Phase.Missing, "下载的 Hoop for Terminal 与你的 Hoop 公布的校验值不一致，没有安装。"); return false; }
			Set(Phase.Working, "正在安装 Hoop for Terminal " + release.Version + "…");
			var arguments = new System.Collections.Generic.List<string> { "_install-native", candidate, localManifest };
			// Only hosted addresses yield a name, so --hoop and --origin are passed only for them.
			var name = HoopName(api.Address); if (name != null) arguments.AddRange(["--hoop", name, "--origin", api.Origin]);
			var installed = await RunAsync(candidate, arguments, TimeSpan.FromMinutes(3));
			// Success needs both a zero exit code and the executable at its expected path
			// afterwards.
			if (installed.Code != 0 || !File.Exists(Executable)) { Set(File.Exists(Executable) ? Phase.Ready : Phase.Missing, "Hoop for Terminal 没有装好：" + FirstLine(installed.Stderr, "安装程序没有说明原因。")); return false; }
			Version = release.Version;
			// Installing is not trust. The user still confirms this device on Hoop.
			Set(Phase.NotConnected, "已安装 " + release.Version + "，还需要在你的 Hoop 上确认这台电脑。");
			return true;
		} catch (Exception ex) when (ex is HoopConnectionException or FormatException or IOException or UnauthorizedAccessException or HttpRequestException) {
			Set(File.Exists(Executable) ? Phase.Ready : Phase.Missing, "下载 Hoop for Terminal 没有完成：" + (ex is HoopConnectionException connection ? connection.Message : "网络或磁盘出错。"));
			return false;
		} finally { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
	}

	// A fresh Hoop serves the present folder; an older one serves the former
	// manifest. The artifact remains bound by that manifest and its digest.
	private static async Task<(string Folder, byte[] Manifest)> ManifestAsync(HoopApi api) {
		// Tries each folder in order. A 404 on any folder but the last moves to the next one; any
		// other error, or a 404 on the last folder, propagates to the caller.
		for (var index = 0; ; index++) {
			try { var folder = NativeFolders[index]; return (folder, await api.DataAsync(folder + "native-manifest.json")); }
			catch (HoopConnectionException connection) when (connection.Status == 404 && index + 1 < NativeFolders.Length) { }
		}
	}

	public async Task<bool> ConnectAsync(HoopAddress hoop, Action<Uri> openOnHoop) {
		if (!File.Exists(Executable) || State == Phase.Working) return false;
		Set(Phase.Working, "请在打开的 Hoop 页面上确认这台电脑…");
		var arguments = new System.Collections.Generic.List<string> { "login" };
		var name = HoopName(hoop); if (name != null) arguments.Add(name);
		arguments.Add("--no-open");
		var opened = false;
		var result = await RunAsync(Executable, arguments, TimeSpan.FromMinutes(10), line => {
			// The opened flag makes openOnHoop run at most once, for the first line
			// TerminalProtocol.Login accepts; later matching lines are ignored.
			if (opened || TerminalProtocol.Login(line, hoop) is not var (destination, _)) return;
			opened = true; openOnHoop(destination);
		});
		// Only a zero exit records ConfirmedHoop.
		if (result.Code == 0) { ConfirmedHoop = hoop.Origin; Set(Phase.Ready, "已连接，这台电脑使用你的 Hoop 的 AI。"); return true; }
		Set(Phase.NotConnected, opened ? "还没有确认。可以再试一次。" : "Hoop for Terminal 没有给出确认页面：" + FirstLine(result.Stderr, "请稍后再试。"));
		return false;
	}

	public async Task RefreshAsync() {
		// A running install or update keeps its Working state even while the executable is absent.
		if (!File.Exists(Executable)) { if (State != Phase.Working) Set(Phase.Missing, "未安装"); return; }
		var version = await RunAsync(Executable, ["--version"], TimeSpan.FromSeconds(20));
		// For output "hoop 1.4.2", the last space-separated part starting with a digit, "1.4.2",
		// becomes Version; with no such part the old Version stays.
		if (version.Code == 0) Version = FirstLine(version.Stdout, string.Empty).Split(' ').LastOrDefault(part => part.Length > 0 && char.IsAsciiDigit(part[0])) ?? Version;
		// Only Missing or Unavailable are promoted to Ready; NotConnected is kept and listeners
		// are just notified.
		if (State is Phase.Missing or Phase.Unavailable) Set(Phase.Ready, "已安装" + (Version == null ? "" : " " + Version));
		else Changed?.Invoke();
	}

	public async Task<bool> UpdateAsync() {
		if (State == Phase.Working) return false;
		// An update changes neither the install nor this computer's confirmation, so every outcome
		// returns to the state it started from.
		var previous = State;
		Set(Phase.Working, "正在从公开更新渠道更新这台电脑的控制程序…");
		try {
			var updated = await RunAsync(Executable, ["update"], TimeSpan.FromMinutes(3));
			// Stderr is preferred for the message, falling back to stdout when stderr is empty.
			if (updated.Code != 0) { Set(previous, "Hoop for Terminal 更新没有完成：" + FirstLine(updated.Stderr.Length > 0 ? updated.Stderr : updated.Stdout, "请稍后重试。")); return false; }
			Set(previous, "已更新，正在确认 Hoop for Terminal…");
			// Refresh may promote previous to Ready and reads the new version.
			await RefreshAsync();
			return true;
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.InvalidOperationException) { Set(previous, "Hoop for Terminal 更新没有完成：" + ex.Message); return false; }
	}

	public void MarkNotConnected() { if (State != Phase.Working) Set(Phase.NotConnected, "这台电脑还没有在你的 Hoop 上确认。"); }
	public void MarkConnected() { if (State != Phase.Working) Set(Phase.Ready, "已连接，这台电脑使用你的 Hoop 的 AI。"); }
	/// <summary>
	/// "demo.hosted.example" has two dots and gives "demo"; "a.demo.hosted.example" has three and
	/// gives null.
	/// </summary>
	public static string? HoopName(HoopAddress address) => address.Host.EndsWith(".hosted.example", StringComparison.OrdinalIgnoreCase) && address.Host.Count(c => c == '.') == 2 ? address.Host[..address.Host.IndexOf('.')] : null;
	/// <summary>
	/// State and Status are both assigned before Changed fires, so listeners see a consistent pair.
	/// </summary>
	private void Set(Phase phase, string status) { State = phase; Status = status; Changed?.Invoke(); }
	/// <summary>
	/// For "\n  error: x\r\n" this returns "error: x", because Trim also removes the carriage
	/// return.
	/// </summary>
	internal static string FirstLine(string text, string fallback) => text.Split('\n').Select(part => part.Trim()).FirstOrDefault(part => part.Length > 0) ?? fallback;
	/// <summary>
	/// Runs a process with its arguments passed as a list, reading stdout line by line and stderr
	/// concurrently. It returns code 1 with a message instead of throwing when start fails or the
	/// time limit passes.
	/// </summary>
	internal static async Task<(int Code, string Stdout, string Stderr)> RunAsync(string executable, IReadOnlyList<string> arguments, TimeSpan limit, Action<string>? onLine = null) {
		var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
		foreach (var argument in arguments) start.ArgumentList.Add(argument);
		try {
			using var process = Process.Start(start);
			if (process == null) return (1, "", "无法启动 Hoop for Terminal。");
			var output = new StringBuilder();
			var dispatcher = System.Windows.Application.Current?.Dispatcher;
			var reading = Task.Run(async () => {
			while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line) {
				output.AppendLine(line);
				if (onLine != null) {
					// With a WPF application, onLine runs on its dispatcher thread; otherwise it
					// runs on the reader's thread.
					if (dispatcher == null) onLine(line);
					else await dispatcher.InvokeAsync(() => onLine(line));
				}
			}
		});
		// Stderr is drained at the same time as stdout so neither pipe can fill and stall the
		// child.
		var errors = process.StandardError.ReadToEndAsync();
			using var deadline = new CancellationTokenSource(limit);
			try {
				await process.WaitForExitAsync(deadline.Token).ConfigureAwait(true);
			} catch (OperationCanceledException) {
				// Killing the whole tree also stops helpers the executable started.
				try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
				// The readers end with the killed process; awaiting them keeps the output whole and
				// the process undisposed while they run.
				await Task.WhenAll(reading, errors).ConfigureAwait(true);
				return (1, output.ToString(), "Hoop for Terminal 没有在时限内完成。");
			}
			// Awaiting the reader first makes sure every stdout line is in output before it is
			// returned.
			await reading.ConfigureAwait(true);
			return (process.ExitCode, output.ToString(), await errors.ConfigureAwait(true));
		} catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) { return (1, "", ex.Message); }
	}
}
