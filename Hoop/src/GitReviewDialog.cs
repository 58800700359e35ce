/*
 * Opens a modal window that lists the files Git reports as changed in the local workspace folder
 * and shows the diff for the selected file. Show builds the layout, then Load runs `git status`
 * through Read and fills the entries list and the ListBox in the same order, so a selection index
 * maps straight to an entry. Selecting a file runs two `git diff` calls through Read, or reads the
 * file directly if it is untracked. A shared generation counter is bumped by each selection, each
 * reload and closing the window, so a late result is dropped instead of overwriting newer text.
 * Read launches git with fixed config options, caps its output at 1 MB and gives up after 20
 * seconds.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace Hoop;

internal static partial class GitReviewDialog
{
    public static void Show(IHoopShell shell)
    {
        // Nothing opens in preview mode or when the shell has no host window to own the dialog.
        if (shell.Preview || shell.Host is not { } owner) return;
        var folder = shell.Model.WorkspacePath;
        // Only a local target whose folder exists can be read; otherwise a notice is shown and the
        // dialog never opens.
        if (shell.Model.Target != "local" || !Directory.Exists(folder))
        { HoopDialog.Choose(owner, "查看本地更改",
            "请先在对话设置中选择“这台电脑”和本地 Git 项目目录。", ["关闭"]); return; }
        var window = new Window { Owner = owner, Title = "本地更改", Width = 960, Height = 640,
            MinWidth = 600, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.SetResourceReference(Control.BackgroundProperty, "Hoop.Canvas");
        var layout = new Grid { Margin = new(18) };
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new());
        var header = new DockPanel { Margin = new(0, 0, 0, 12) };
        var label = PageLayout.Line("正在读取 Git 状态…", 14, 500, "Hoop.Label");
        // Filled in below once the list it fills exists.
        Func<Task> Load = () => Task.CompletedTask;
        var refresh = new ActionButton("刷新", () => _ = Load()) { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(refresh, Dock.Right); header.Children.Add(refresh); header.Children.Add(label);
        layout.Children.Add(header);
        var content = new Grid();
        content.ColumnDefinitions.Add(new() { Width = new(260) });
        content.ColumnDefinitions.Add(new());
        var files = new ListBox { FontFamily = HoopAppearance.Text, FontSize = 13, Margin = new(0, 0, 12, 0) };
        var diff = new TextBox { IsReadOnly = true, AcceptsReturn = true, FontFamily = HoopAppearance.Mono,
            FontSize = 12, TextWrapping = TextWrapping.NoWrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(12) };
        diff.SetResourceReference(Control.ForegroundProperty, "Hoop.Label"); diff.SetResourceReference(Control.BackgroundProperty, "Hoop.Canvas");
        Grid.SetColumn(diff, 1); content.Children.Add(files); content.Children.Add(diff); Grid.SetRow(content, 1);
        layout.Children.Add(content);
        window.Content = layout;
        // Holds the entries index for index with files.Items, which is how the selection handler
        // finds the status and path of the clicked row.
        var entries = new List<(string Status, string Path)>();
        // Each async reader takes a stamp from this counter and writes to the window only if the
        // stamp still equals it when the reader finishes.
        int generation = 0;
        files.SelectionChanged += async (_, _) =>
        {
            // Clearing the list during a reload raises SelectionChanged with index -1, which
            // returns here.
            if (files.SelectedIndex < 0 || files.SelectedIndex >= entries.Count) return;
            var selected = entries[files.SelectedIndex];
            var stamp = ++generation;
            try
            {
                string body;
                // Porcelain status "??" marks an untracked file, for which git diff prints
                // nothing, so its text is read from disk instead.
                if (selected.Status == "??")
                {
                    var full = Path.GetFullPath(Path.Combine(folder, selected.Path));
                    // The resolved path must lie under the folder plus a separator, compared
                    // case-insensitively; a path that resolves outside the folder raises an
                    // IOException, whose message is then shown in the diff box.
                    if (!full.StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) +
                            Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("文件不在项目中。");
                    // Files over 1,048,576 bytes are not read at all.
                    body = new FileInfo(full).Length > 1024 * 1024
                        ? "未跟踪文件超过 1 MB，请在编辑器中查看。"
                        : await File.ReadAllTextAsync(full);
                    // A NUL character is taken as the sign of a binary file.
                    if (body.Contains('\0')) body = "二进制文件，请在对应应用中查看。";
                }
                else
                {
                    // The two flags keep git from running a configured external diff tool or text
                    // converter, and "--" makes a path that begins with a dash count as a path.
                    var unstaged = await Read(folder, ["diff", "--no-ext-diff", "--no-textconv", "--", selected.Path]);
                    var staged = await Read(folder, ["diff", "--cached", "--no-ext-diff", "--no-textconv", "--", selected.Path]);
                    body = "未暂存\n" + unstaged + "\n\n已暂存\n" + staged;
                }
                if (stamp == generation) diff.Text = body;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
            { if (stamp == generation) diff.Text = error.Message; }
        };
        // Reads the project's changes into the list. A reload also ends any diff still being
        // read, since the list it belongs to is replaced.
        Load = async () =>
        {
            // Raising the counter makes any diff reader started before this reload discard its
            // result.
            generation++;
            label.Text = "正在读取 Git 状态…";
            try
            {
                // -z keeps paths unquoted and NUL-separated; a rename or copy is followed by its
                // old path, which is skipped. Untracked folders are listed file by file.
                var fields = (await Read(folder, ["status", "--porcelain=v1", "-z", "--untracked-files=all"]))
                    .Split('\0', StringSplitOptions.RemoveEmptyEntries);
                // The old list is cleared only after git status succeeds, so on failure it stays
                // and the label shows the error.
                entries.Clear(); files.Items.Clear(); diff.Text = string.Empty;
                for (int index = 0; index < fields.Length; index++)
                {
                    // A v1 entry is two status characters, a space, then the path, so " M
                    // src/a.cs" gives status " M" and path "src/a.cs"; a field shorter than four
                    // characters cannot hold a path.
                    if (fields[index].Length < 4) continue;
                    entries.Add((fields[index][..2], fields[index][3..]));
                    files.Items.Add(fields[index]);
                    // In a rename "R  new.cs\0old.cs", the next field is the old path, and
                    // incrementing the index here skips it.
                    if (fields[index][0] is 'R' or 'C' || fields[index][1] is 'R' or 'C') index++;
                }
                label.Text = entries.Count == 0 ? "没有本地更改。" : $"{entries.Count} 个文件有更改";
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
            { label.Text = error.Message; }
        };
        refresh.Invoke = () => _ = Load();
        window.Loaded += async (_, _) => await Load();
        // Closing raises the counter so reads still running do not write to the closed window.
        window.Closed += (_, _) => generation++;
        window.ShowDialog();
    }

    /// <summary>
    /// Runs git in the folder and returns its standard output; it throws an IOException if git
    /// cannot start, if it times out, or if it exits with a nonzero code, using standard error as
    /// the message, unless the output was truncated.
    /// </summary>
    internal static async Task<string> Read(string folder, IReadOnlyList<string> arguments)
    {
        var start = new ProcessStartInfo("git") { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        // core.fsmonitor=false keeps git from calling a filesystem monitor, core.quotepath=false
        // leaves non-ASCII paths unescaped, and -C runs git as if started in the folder;
        // ArgumentList passes each argument separately, so no quoting is needed.
        foreach (var argument in new[] { "-c", "core.fsmonitor=false", "-c", "core.quotepath=false", "-C", folder }.Concat(arguments))
            start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("无法启动 Git。");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Standard error is drained alongside standard output, so git cannot stall on a full error
        // pipe while output is being read.
        var errors = process.StandardError.ReadToEndAsync();
        var text = new StringBuilder(); var buffer = new char[4096]; bool truncated = false;
        try
        {
            while (true)
            {
                int count = await process.StandardOutput.ReadAsync(buffer.AsMemory(), timeout.Token);
                if (count == 0) break;
                // When the next chunk would pass 1,048,576 characters, for example 1,046,000
                // already read plus a 4,096 chunk, the chunk is dropped, a notice is appended and
                // git is killed.
                if (text.Length + count > 1024 * 1024)
                {
                    truncated = true;
                    text.Append("\n显示达到 1 MB 上限，请在编辑器中查看完整差异。");
                    process.Kill();
                    break;
                }
                text.Append(buffer, 0, count);
            }
            // The same token covers the wait for exit, so the whole call is bounded by 20 seconds
            // from the token's creation.
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill();
            throw new IOException("读取 Git 超时，请稍后重试。");
        }
        // A killed git exits with a nonzero code, and the truncated flag keeps that from being
        // reported as an error.
        if (process.ExitCode != 0 && !truncated)
            throw new IOException((await errors).Trim());
        return text.ToString();
    }
}
