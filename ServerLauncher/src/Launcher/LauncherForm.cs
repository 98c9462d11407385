/*
 * A Windows Forms window collects launch settings, starts and stops one game server process, and
 * shows its connection addresses and a running log. The form moves through four states. Start
 * moves it from Idle to Starting, then to Running once the server reports ready. Stop, a detected
 * exit or closing the window moves it through Stopping back to Idle. SetState is the one place
 * that enables and disables the controls for each state. Log lines from any thread go into a
 * concurrent queue, and a 100 ms UI timer moves them into the output box. Settings that started
 * successfully are saved to launcher.local.json under the root folder and reloaded on the next
 * launch.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace ServerLauncher;

internal sealed class LauncherForm : Form
{
    private readonly string root;
    private readonly TextBox serverIp = new() { Text = "127.0.0.1", Dock = DockStyle.Fill, AccessibleName = "服务地址" };
    private readonly NumericUpDown channel = Port(23100, "频道端口");
    private readonly NumericUpDown game = Port(23101, "游戏端口");
    private readonly CheckBox enableGm = new() { Text = "启用 GM 工具（仅本机）", AutoSize = true, AccessibleName = "启用 GM 工具" };
    private readonly NumericUpDown gmPort = Port(23102, "GM 命令端口");
    private readonly NumericUpDown gmWebPort = Port(23103, "GM 网页端口");
    private readonly TextBox pvf = new() { Dock = DockStyle.Fill, AccessibleName = "PVF 文件" };
    private readonly TextBox data = new() { Dock = DockStyle.Fill, AccessibleName = "存档目录" };
    private readonly Button choosePvf = Button("选择文件…"), chooseData = Button("选择目录…");
    private readonly Button start = Button("启动服务"), stop = Button("停止服务"), copy = Button("复制地址"), logs = Button("打开日志目录");
    private readonly Button openGm = Button("打开 GM 网页");
    private readonly Label status = new() { Text = "未启动", AutoSize = true, ForeColor = Color.DimGray, Anchor = AnchorStyles.Right };
    private readonly GroupBox settings = new() { Text = "启动设置", Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(16) };
    private readonly TextBox addresses = new() { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, BackColor = Color.White, ScrollBars = ScrollBars.Vertical, Text = "启动后显示实际连接地址。", AccessibleName = "连接地址" };
    private readonly RichTextBox output = new() { ReadOnly = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(245, 247, 250), DetectUrls = false, AccessibleName = "运行日志" };
    /// <summary>
    /// Log lines wait here until the timer moves them to the output box. Only this queue is touched
    /// by WriteLog, so WriteLog can be called off the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<string> pendingLogs = new();
    /// <summary>
    /// A WinForms timer whose ticks run on the UI thread; each tick flushes logs and checks whether
    /// the server has exited.
    /// </summary>
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 100 };
    /// <summary>
    /// Holds the process started by the current launch; it is null whenever no launch owns a
    /// server.
    /// </summary>
    private ServerProcess? server;
    /// <summary>
    /// Set only after a launch with GM enabled, and cleared in ReleaseServerAsync; it decides
    /// whether the GM button can be enabled.
    /// </summary>
    private string? gmWebUrl;
    /// <summary>
    /// Exists only while StartAsync is running, so Cancel on it reaches only a launch that is still
    /// in progress.
    /// </summary>
    private CancellationTokenSource? starting;
    /// <summary>
    /// The last start or stop task; closing the window awaits it before shutting down.
    /// </summary>
    private Task? transition;
    private State state = State.Idle;
    /// <summary>
    /// A close request first cancels the close and shuts the server down; allowClose then lets the
    /// second Close call go through.
    /// </summary>
    private bool closeRequested, allowClose;

    private enum State { Idle, Starting, Running, Stopping }

    [StructLayout(LayoutKind.Sequential)]
    private struct ScrollPosition { public int X, Y; }
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern nint SendMessage(nint window, uint message, nint argument, ref ScrollPosition point);

    public LauncherForm(string root)
    {
        this.root = root;
        start.FlatStyle = FlatStyle.Flat;
        start.FlatAppearance.BorderSize = 0;
        start.BackColor = Color.FromArgb(36, 95, 185);
        start.ForeColor = Color.White;
        start.UseVisualStyleBackColor = false;
        Text = "FENVERIA 服务启动器";
        Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.White;
        // The height is the screen working area minus 64, clamped to 660–760; for example 768
        // gives 704 and 1080 gives 760.
        ClientSize = new Size(960, Math.Max(660, Math.Min(760, (Screen.PrimaryScreen?.WorkingArea.Height ?? 768) - 64)));
        MinimumSize = new Size(900, 700);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 7 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The fixed rows are the header, settings, actions, addresses and output label; row 5
        // (output) takes the remaining space and row 6 is the footer.
        foreach (var height in new[] { 56F, 292F, 48F, 124, 24F }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.Controls.Add(new Label { Text = "FENVERIA 服务启动器", Font = new Font(Font.FontFamily, 20F, FontStyle.Bold), AutoSize = true });
        top.Controls.Add(status, 1, 0);
        layout.Controls.Add(top, 0, 0);

        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 7 };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (var row = 0; row < 6; row++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        form.Controls.Add(FieldLabel("服务地址"), 0, 0); form.Controls.Add(serverIp, 1, 0); form.SetColumnSpan(serverIp, 3);
        form.Controls.Add(FieldLabel("频道端口"), 0, 1); form.Controls.Add(channel, 1, 1);
        form.Controls.Add(FieldLabel("游戏端口"), 2, 1); form.Controls.Add(game, 3, 1);
        // PathField returns a new panel, so the span is set by looking the control up at its cell.
        form.Controls.Add(FieldLabel("PVF 文件"), 0, 2); form.Controls.Add(PathField(pvf, choosePvf), 1, 2); form.SetColumnSpan(form.GetControlFromPosition(1, 2), 3);
        form.Controls.Add(FieldLabel("存档目录"), 0, 3); form.Controls.Add(PathField(data, chooseData), 1, 3); form.SetColumnSpan(form.GetControlFromPosition(1, 3), 3);
        form.Controls.Add(enableGm, 0, 4); form.SetColumnSpan(enableGm, 4);
        form.Controls.Add(FieldLabel("GM 端口"), 0, 5); form.Controls.Add(gmPort, 1, 5);
        form.Controls.Add(FieldLabel("网页端口"), 2, 5); form.Controls.Add(gmWebPort, 3, 5);
        var note = new Label { Text = "空存档目录会新建 game.db。GM 仅供本机管理；勾选后启动服务，再点击“打开 GM 网页”，GM 网页内嵌在服务端中，无需安装 Python。", Dock = DockStyle.Fill, ForeColor = Color.DimGray, AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        form.Controls.Add(note, 0, 6); form.SetColumnSpan(note, 4);
        settings.Controls.Add(form);
        layout.Controls.Add(settings, 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
        actions.Controls.AddRange(new Control[] { start, stop, openGm, copy, logs });
        layout.Controls.Add(actions, 0, 2);
        var addressGroup = new GroupBox { Text = "连接地址", Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 12) };
        addressGroup.Controls.Add(addresses); layout.Controls.Add(addressGroup, 0, 3);
        layout.Controls.Add(new Label { Text = "运行输出", AutoSize = true, Margin = new Padding(0, 7, 0, 0) }, 0, 4);
        layout.Controls.Add(output, 0, 5);
        layout.Controls.Add(new Label { Text = "关闭窗口会先停止本次启动的服务。存档使用所选目录；日志保存在程序目录的 Logs。", AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 6, 0, 0) }, 0, 6);
        Controls.Add(layout);

        // The defaults go in first, so any setting LoadSettings cannot read keeps its default
        // value.
        pvf.Text = "Data/Pvf/Script.pvf"; data.Text = "Data";
        LoadSettings();
        enableGm.CheckedChanged += (_, _) => gmPort.Enabled = gmWebPort.Enabled = enableGm.Checked;
        // LoadSettings runs before the handler is attached, so the enabled state of the port boxes
        // is synced once by hand.
        gmPort.Enabled = gmWebPort.Enabled = enableGm.Checked;
        // BeginInvoke postpones the dialog until after the click handler has returned.
        choosePvf.Click += (_, _) => BeginInvoke(() =>
        {
            using var dialog = new OpenFileDialog { Title = "选择 PVF 资源", Filter = "PVF 文件 (*.pvf)|*.pvf|所有文件 (*.*)|*.*", CheckFileExists = true };
            var current = BrowsePath(pvf.Text);
            if (File.Exists(current)) { dialog.InitialDirectory = Path.GetDirectoryName(current); dialog.FileName = Path.GetFileName(current); }
            // A chosen path under the root folder is stored relative to it.
            if (dialog.ShowDialog(this) == DialogResult.OK) pvf.Text = PortablePath(dialog.FileName);
        });
        chooseData.Click += (_, _) => BeginInvoke(() =>
        {
            var current = BrowsePath(data.Text);
            using var dialog = new FolderBrowserDialog { Description = "选择存档目录（服务使用其中的 game.db）", SelectedPath = Directory.Exists(current) ? current : root, UseDescriptionForTitle = true };
            if (dialog.ShowDialog(this) == DialogResult.OK) data.Text = PortablePath(dialog.SelectedPath);
        });
        // The task is kept so that closing the window can wait for it; StartAsync returns at once
        // unless the state is Idle.
        start.Click += (_, _) => transition = StartAsync();
        // During Starting, Stop cancels the launch token and lets StartAsync clean up; the button
        // is disabled so it cannot cancel twice.
        stop.Click += (_, _) => { if (state == State.Starting) { stop.Enabled = false; status.Text = "正在取消启动…"; starting?.Cancel(); } else if (state == State.Running) transition = StopAsync(); };
        copy.Click += (_, _) => { try { Clipboard.SetText(addresses.Text); WriteLog("连接地址已复制。"); } catch (ExternalException) { WriteLog("剪贴板正被占用，请稍后再试。"); } };
        openGm.Click += (_, _) =>
        {
            // These guards stop a browser from opening for a stale URL once the server is stopping
            // or the window is closing.
            if (state != State.Running || gmWebUrl is null || closeRequested) return;
            try
            {
                Process.Start(new ProcessStartInfo(gmWebUrl) { UseShellExecute = true });
                WriteLog("GM 网页：" + gmWebUrl);
            }
            catch (System.ComponentModel.Win32Exception error) { WriteLog("无法打开浏览器，请使用连接地址中的 GM 网页地址：" + error.Message); }
        };
        logs.Click += (_, _) =>
        {
            var directory = Path.Combine(root, "Logs");
            if (!Directory.Exists(directory)) { WriteLog("尚未生成日志；启动服务后可打开日志目录。"); return; }
            try { Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true }); } catch (System.ComponentModel.Win32Exception error) { WriteLog("无法打开日志目录：" + error.Message); }
        };
        refresh.Tick += (_, _) =>
        {
            FlushLogs();
            // StopAsync sets the state to Stopping synchronously, so later ticks do not start a
            // second stop.
            if (state == State.Running && server?.HasExited == true) transition = StopAsync("游戏服务已退出。");
        };
        refresh.Start();
        FormClosing += ClosingAsync;
        FormClosed += (_, _) => { refresh.Stop(); refresh.Dispose(); };
        SetState(State.Idle);
    }

    private async Task StartAsync()
    {
        // Repeated clicks, and clicks while a close is pending, are ignored.
        if (state != State.Idle || closeRequested) return;
        // The options are read before SetState disables the settings group, so later edits cannot
        // affect this launch.
        var options = new LaunchSettings(serverIp.Text.Trim(), (int)channel.Value, (int)game.Value, pvf.Text.Trim(), data.Text.Trim()) { GmEnabled = enableGm.Checked, GmPort = (int)gmPort.Value, GmWebPort = (int)gmWebPort.Value };
        SetState(State.Starting);
        addresses.Text = "正在启动，等待服务确认就绪…";
        starting = new CancellationTokenSource();
        server = new ServerProcess(root, WriteLog);
        try
        {
            // The server and token are captured into locals so the background task keeps the same
            // instance even if the field changes.
            var ownedServer = server;
            var token = starting.Token;
            // The launch runs on a thread-pool thread; the await resumes on the UI thread, so the
            // code after it can update controls.
            var ready = await Task.Run(() => ownedServer.StartAsync(options, token));
            if (options.GmEnabled)
            {
                gmWebUrl = $"http://127.0.0.1:{options.GmWebPort}/";
                WriteLog("GM 网页（服务端内嵌）：" + gmWebUrl);
            }
            // The address the server reports is preferred; the typed server IP is used only when
            // it reports none.
            var publicHost = ready.AdvertisedAddress ?? options.ServerIp;
            addresses.Text = $"频道：{publicHost}:{ready.ChannelPort}{Environment.NewLine}游戏：{publicHost}:{ready.GamePort}{Environment.NewLine}存档：{ready.DataDirectory ?? Path.GetFullPath(options.DataDirectory, root)}";
            if (gmWebUrl is not null) addresses.Text += Environment.NewLine + "GM 网页：" + gmWebUrl;
            // Settings are saved only after the server is ready. Paths are made relative to the
            // root where possible, so a failed launch never overwrites the last good file.
            try { await File.WriteAllTextAsync(Path.Combine(root, "launcher.local.json"), JsonSerializer.Serialize(options with { PvfPath = PortablePath(options.PvfPath), DataDirectory = PortablePath(options.DataDirectory) }, new JsonSerializerOptions { WriteIndented = true }), token); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { WriteLog("服务已启动，但本次设置无法保存：" + error.Message); }
            // A cancel that arrives after the server became ready still counts, and goes through
            // the catch block, which releases the server.
            starting.Token.ThrowIfCancellationRequested();
            WriteLog("游戏服务已就绪。");
            SetState(State.Running);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException or System.ComponentModel.Win32Exception or ArgumentException or NotSupportedException)
        {
            // A cancellation caused by this token is reported as cancelled. Any other
            // OperationCanceledException, which ServerProcess may raise on its own, is reported as
            // a wait of more than 45 seconds.
            var message = error is OperationCanceledException ? starting.IsCancellationRequested ? "已取消启动。" : "启动等待超过 45 秒，请检查资源和日志。" : "启动失败：" + error.Message;
            WriteLog(message);
            await ReleaseServerAsync();
            addresses.Text = message;
            // A cancelled launch returns to the plain idle text, while other errors show the
            // failure text, which SetState colours red.
            SetState(State.Idle, error is OperationCanceledException ? "未启动" : "启动失败");
        }
        finally { starting.Dispose(); starting = null; }
    }

    private async Task StopAsync(string message = "服务已停止。")
    {
        SetState(State.Stopping);
        WriteLog("正在停止服务，等待连接和存档收尾…");
        await ReleaseServerAsync();
        addresses.Text = "服务已停止；可修改设置后再次启动。";
        WriteLog(message);
        SetState(State.Idle);
    }

    /// <summary>
    /// Clears the GM URL and disposes the server, logging a listed error instead of throwing, so
    /// callers always reach their Idle transition.
    /// </summary>
    private async Task ReleaseServerAsync()
    {
        gmWebUrl = null;
        if (server is null) return;
        try { await server.DisposeAsync(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { WriteLog("停止服务发生错误：" + error.Message); }
        server = null;
    }

    /// <summary>
    /// The first close cancels the event, waits for any start or stop, and stops a running server.
    /// It then closes again with allowClose set, which lets the close complete.
    /// </summary>
    private async void ClosingAsync(object? sender, FormClosingEventArgs args)
    {
        if (allowClose) return;
        args.Cancel = true;
        if (closeRequested) return;
        closeRequested = true;
        stop.Enabled = openGm.Enabled = start.Enabled = false;
        // This cancels a launch in progress, so the awaited transition finishes quickly through
        // its cancel path.
        starting?.Cancel();
        if (transition is not null) await transition;
        if (server is not null) await StopAsync("服务已停止。");
        allowClose = true;
        Close();
    }

    private void SetState(State value, string? text = null)
    {
        state = value;
        // While a close is pending, the settings group and Start stay disabled even after the
        // state returns to Idle.
        settings.Enabled = value == State.Idle && !closeRequested;
        start.Enabled = value == State.Idle && !closeRequested;
        stop.Enabled = value is State.Starting or State.Running && !closeRequested;
        stop.Text = value == State.Starting ? "取消启动" : "停止服务";
        copy.Enabled = value == State.Running;
        openGm.Enabled = value == State.Running && gmWebUrl is not null && !closeRequested;
        status.Text = text ?? value switch { State.Idle => "未启动", State.Starting => "正在启动…", State.Running => "运行中", _ => "正在停止…" };
        // The red colour depends on the exact failure text passed by StartAsync; any other text
        // gets the state's normal colour.
        status.ForeColor = text == "启动失败" ? Color.Firebrick : value switch { State.Running => Color.FromArgb(20, 115, 80), State.Starting or State.Stopping => Color.FromArgb(170, 100, 20), _ => Color.DimGray };
    }

    private void WriteLog(string message)
    {
        while (pendingLogs.Count >= 500) pendingLogs.TryDequeue(out _);
        pendingLogs.Enqueue($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
    }

    private void LoadSettings()
    {
        var path = Path.Combine(root, "launcher.local.json");
        if (!File.Exists(path)) return;
        try
        {
            // A JSON null literal deserializes to null and is treated as invalid data.
            var loaded = JsonSerializer.Deserialize<LaunchSettings>(File.ReadAllText(path)) ?? throw new InvalidDataException("设置为空");
            loaded.Validate();
            serverIp.Text = loaded.ServerIp; channel.Value = loaded.ChannelPort; game.Value = loaded.GamePort;
            enableGm.Checked = loaded.GmEnabled; gmPort.Value = loaded.GmPort; gmWebPort.Value = loaded.GmWebPort;
            pvf.Text = loaded.PvfPath; data.Text = loaded.DataDirectory;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException) { WriteLog("已恢复默认设置；上次设置无法读取：" + error.Message); }
    }

    /// <summary>
    /// Rooted paths inside the root become relative, for example root C:\App and C:\App\Data\x.pvf
    /// give Data\x.pvf. Paths outside the root, such as C:\Other, which gives ..\Other, or D:\x on
    /// another drive, stay full. Relative input is returned unchanged.
    /// </summary>
    private string PortablePath(string path)
    {
        if (!Path.IsPathRooted(path)) return path;
        var full = Path.GetFullPath(path, root);
        var relative = Path.GetRelativePath(root, full);
        return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !Path.IsPathRooted(relative) ? relative : full;
    }

    /// <summary>
    /// Resolves a typed path against the root for the browse dialogs, falling back to the root
    /// itself when the text cannot form a path.
    /// </summary>
    private string BrowsePath(string path)
    {
        try { return Path.GetFullPath(path, root); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { WriteLog("当前路径无效，请重新选择文件或目录。"); return root; }
    }

    private void FlushLogs()
    {
        var builder = new System.Text.StringBuilder();
        // At most 30 lines are moved per tick, which is 300 lines a second at the 100 ms interval;
        // the rest wait for later ticks.
        for (var count = 0; count < 30 && pendingLogs.TryDequeue(out var line); count++) builder.Append(line);
        if (builder.Length == 0) return;
        // The caret counts as being at the end only when the selection reaches the last character.
        // Otherwise the selection and the scroll struct are saved, so the view the user is reading
        // can be restored after the append.
        var atEnd = output.SelectionStart + output.SelectionLength == output.TextLength; var start = output.SelectionStart; var length = output.SelectionLength; var scroll = new ScrollPosition(); if (!atEnd) SendMessage(output.Handle, 0x04DD, 0, ref scroll);
        output.AppendText(builder.ToString());
        var removed = 0;
        // Above 64000 characters the box keeps about the last 48000. The cut moves forward to just
        // after the next newline so no partial line is left; for example 64100 characters give a
        // cut at 16100 plus the rest of that line.
        if (output.TextLength > 64000)
        {
            var before = output.TextLength;
            var text = output.Text;
            var cut = Math.Max(0, text.Length - 48000);
            var line = text.IndexOf('\n', cut);
            if (line >= 0 && line + 1 < text.Length) cut = line + 1;
            output.Text = text[cut..];
            // removed is how far the saved selection must shift left after the trim.
            removed = Math.Max(0, before - output.TextLength);
        }
        // A user at the end keeps following new output.
        if (atEnd) { output.Select(output.TextLength, 0); output.ScrollToCaret(); return; }
        // The saved selection is shifted by the trimmed amount and clamped. A selection that lay
        // inside the removed text collapses to the start.
        var safeStart = Math.Clamp(start - removed, 0, output.TextLength);
        output.Select(safeStart, Math.Min(length, output.TextLength - safeStart));
        SendMessage(output.Handle, 0x04DE, 0, ref scroll);
    }

    /// <summary>
    /// Every port box allows 1–65535, matching the TCP port range.
    /// </summary>
    private static NumericUpDown Port(int value, string name) => new() { Minimum = 1, Maximum = 65535, Value = value, Dock = DockStyle.Fill, AccessibleName = name };
    private static Label FieldLabel(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
    private static Button Button(string text) => new() { Text = text, AutoSize = true, MinimumSize = new Size(112, 34), Margin = new Padding(0, 0, 12, 0) };
    /// <summary>
    /// Puts the text box and its browse button in one panel, with the button docked to the right at
    /// a fixed 105×28 size so the text box takes the remaining width.
    /// </summary>
    private static Panel PathField(TextBox field, Button browse)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), Height = 30 };
        browse.AutoSize = false;
        browse.MinimumSize = new Size(100, 28);
        browse.Margin = new Padding(8, 0, 0, 0);
        browse.Size = new Size(105, 28);
        browse.Dock = DockStyle.Right;
        panel.Controls.Add(field);
        panel.Controls.Add(browse);
        return panel;
    }
}
