/*
 * Shows a topmost progress dialog while an update installs. It talks to the installer only through
 * JSON files in the folder that holds the progress file. Main reads flag/value pairs from the
 * command line and opens the form only when the progress path, version and nonce are all present.
 * On first show the form writes a ready file, then polls every 400 ms. Each poll reads the current
 * stage, logs new known stages to a stages file, and closes once a receipt file confirms the
 * expected version and nonce. Past the timeout it writes an outcome file, shows action buttons,
 * and keeps watching for the receipt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // If either the progress path or the version is blank, Main returns before any UI is set
        // up.
        string progressPath = Argument(args, "--progress");
        string expectedVersion = Argument(args, "--version");
        if (string.IsNullOrWhiteSpace(progressPath) || string.IsNullOrWhiteSpace(expectedVersion)) return;
        Application.EnableVisualStyles();
        // Defaults are 90000 ms before the delay notice and 600000 ms before the timeout view.
        // With a blank nonce Main returns without showing a form. The nonce ties the ready,
        // stages, outcome and receipt files to this run.
        string nonce = Argument(args, "--nonce"); int delayedAfterMs = NumberArgument(args, "--delayed-after-ms", 90000); int timeoutAfterMs = NumberArgument(args, "--timeout-after-ms", 600000); if (!string.IsNullOrWhiteSpace(nonce)) Application.Run(new UpdateProgressForm(progressPath, expectedVersion, nonce, Argument(args, "--diagnostic-id"), delayedAfterMs, timeoutAfterMs, Argument(args, "--manual-installer-url"), Argument(args, "--website-url")));
    }


    private static int NumberArgument(string[] args, string name, int fallback)
    {
        // A missing, unparseable, zero or negative value falls back to the default. For example,
        // "--timeout-after-ms 0" yields 600000.
        int value; return int.TryParse(Argument(args, name), out value) && value > 0 ? value : fallback;
    }

    private static string Argument(string[] args, string name)
    {
        // Returns the value after the first matching flag. A flag given as the last argument has
        // no value, so the result is an empty string.
        for (int index = 0; index + 1 < args.Length; index++) if (args[index] == name) return args[index + 1];
        return string.Empty;
    }
}

internal sealed class UpdateProgressForm : Form
{
    private readonly string progressPath;
    private readonly string receiptPath;
    private readonly string readyPath;
    private readonly string stagesPath;
    private readonly string expectedVersion;
    private readonly string nonce;
    private readonly string diagnosticId;
    private readonly int delayedAfterMs;
    private readonly int timeoutAfterMs;
    private readonly string manualInstallerUrl;
    private readonly string websiteUrl;
    /// <summary>
    /// Set once, in ShowTimeoutActions. After that, Tick only checks the receipt.
    /// </summary>
    private bool timedOut;
    /// <summary>
    /// Changes only to a stage accepted by IsKnownStage, so Message and the logs always see one of
    /// the five names.
    /// </summary>
    private string currentStage = "preparing";
    private readonly bool isChinese = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
    private readonly Label detail = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Timer timer = new Timer();
    private readonly DateTime startedAt = DateTime.UtcNow;
    /// <summary>
    /// Holds the stage entries in the order recorded. The whole list is rewritten to the stages
    /// file on each change.
    /// </summary>
    private readonly List<string> stageEntries = new List<string>();

    internal UpdateProgressForm(string progressPath, string version, string nonce, string diagnosticId, int delayedAfterMs, int timeoutAfterMs, string manualInstallerUrl, string websiteUrl)
    {
        this.progressPath = progressPath;
        // The receipt, ready and stages files (and the outcome file) are siblings of the progress
        // file, in the same folder.
        receiptPath = Path.Combine(Path.GetDirectoryName(progressPath), "update-helper-receipt-current.json");
        readyPath = Path.Combine(Path.GetDirectoryName(progressPath), "update-helper-ready-current.json");
        stagesPath = Path.Combine(Path.GetDirectoryName(progressPath), "update-helper-stages-current.json");
        expectedVersion = version;
        this.nonce = nonce;
        this.diagnosticId = diagnosticId;
        this.delayedAfterMs = delayedAfterMs;
        this.timeoutAfterMs = timeoutAfterMs;
        this.manualInstallerUrl = manualInstallerUrl;
        this.websiteUrl = websiteUrl;
        Text = isChinese ? "Oneport 正在更新" : "Oneport is updating";
        ClientSize = new Size(440, 230);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Removes the title-bar buttons. The form closes from Tick or from the Close button added
        // on timeout.
        ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = false;
        Label title = new Label { Text = isChinese ? "正在安装 Oneport 更新" : "Installing the Oneport update", Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold), Location = new Point(24, 22), AutoSize = true };
        detail.Text = Message(currentStage); detail.Location = new Point(24, 57); detail.Size = new Size(390, 42);
        progress.Location = new Point(24, 108); progress.Size = new Size(390, 18); progress.Style = ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed = 25;
        Label hint = new Label { Text = isChinese ? "正在执行当前安装步骤，请勿关闭电脑或重复启动 Oneport。" : "The current install step is running. Do not turn off your PC or start Oneport again.", ForeColor = Color.DimGray, Location = new Point(24, 137), AutoSize = true };
        Controls.AddRange(new Control[] { title, detail, progress, hint });
        timer.Interval = 400;
        timer.Tick += Tick;
        // On first show, the initial stage is logged before the ready file is written, and polling
        // starts only after both.
        Shown += delegate { RecordStage("preparing"); WriteReadySignal(); timer.Start(); };
    }

    private void WriteReadySignal()
    {
        // A failed write is ignored; the dialog keeps running without a ready signal.
        try { AtomicWrite(readyPath, "{\"nonce\":\"" + EscapeJson(nonce) + "\"}"); } catch {}
    }

    private void Tick(object sender, EventArgs args)
    {
        if (timedOut)
        {
            // After the timeout, the progress file is no longer read, but a late receipt still
            // closes the form.
            if (ReceiptMatchesExpectedVersion()) { timer.Stop(); Close(); }
            return;
        }
        string json = string.Empty;
        // A missing or locked progress file leaves json empty, so the match below fails and the
        // text stays as it was.
        try { json = File.ReadAllText(progressPath); } catch {}
        // Picks the first "stage":"value" pair by text, without parsing JSON. An escaped quote
        // inside the value ends the capture early.
        Match match = Regex.Match(json, "\\\"stage\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"");
        if (match.Success)
        {
            string stage = match.Groups[1].Value;
            // An unknown stage name is not recorded. The text is still refreshed from the last
            // known stage.
            if (IsKnownStage(stage) && stage != currentStage)
            {
                currentStage = stage;
                RecordStage(currentStage);
            }
            detail.Text = Message(currentStage);
        }
        if (ReceiptMatchesExpectedVersion())
        { timer.Stop(); Close(); return; }
        double elapsed = (DateTime.UtcNow - startedAt).TotalMilliseconds;
        // With the defaults, ticks after 90 s add the wait notice, and from 600 s the timeout view
        // replaces it.
        if (elapsed >= timeoutAfterMs)
        {
            ShowTimeoutActions();
        }
        else if (elapsed >= delayedAfterMs)
        {
            // This line runs on every tick between the two thresholds, appending to the stage text
            // set just above.
            detail.Text = isChinese ? Message(currentStage) + " Oneport 会在完成后自动启动。" : Message(currentStage) + " Oneport will start when installation finishes.";
        }
    }

    private void ShowTimeoutActions()
    {
        if (timedOut) return;
        timedOut = true;
        progress.Visible = false;
        // Whole minutes, rounded down but at least 1. For example, 0.5 minutes shows as 1 and 10.9
        // as 10.
        int elapsedMinutes = Math.Max(1, (int)(DateTime.UtcNow - startedAt).TotalMinutes);
        detail.Text = isChinese
            ? string.Format("尚未确认版本 {0} 已启动。最后阶段：{1}；已等待约 {2} 分钟。诊断编号：{3}", expectedVersion, Message(currentStage), elapsedMinutes, diagnosticId)
            : string.Format("Version {0} has not been confirmed. Last step: {1}; waited about {2} minute(s). Reference: {3}", expectedVersion, Message(currentStage), elapsedMinutes, diagnosticId);
        // The label is made taller so the longer timeout message fits above the button row at y
        // 190.
        detail.Location = new Point(24, 57); detail.Size = new Size(390, 108);
        WriteTimeoutOutcome(elapsedMinutes);
        Button close = new Button { Text = isChinese ? "关闭" : "Close", Location = new Point(344, 190), Size = new Size(72, 25) };
        close.Click += delegate { timer.Stop(); Close(); };
        Controls.Add(close);
        Button copyReference = new Button { Text = isChinese ? "复制编号" : "Copy ID", Location = new Point(248, 190), Size = new Size(86, 25) };
        copyReference.Click += delegate
        {
            try { Clipboard.SetText(diagnosticId); copyReference.Text = isChinese ? "已复制" : "Copied"; }
            catch { copyReference.Text = isChinese ? "复制失败" : "Copy failed"; }
        };
        Controls.Add(copyReference);
        // The Close and Copy ID buttons are always added. The download and site buttons appear
        // only when their URLs were passed.
        if (!string.IsNullOrWhiteSpace(manualInstallerUrl))
        {
            Button manual = new Button { Text = isChinese ? "下载完整安装包" : "Download installer", Location = new Point(132, 190), Size = new Size(108, 25) };
            // Process.Start with a URL opens it through the shell. Any failure is swallowed.
            manual.Click += delegate { try { Process.Start(manualInstallerUrl); } catch {} };
            Controls.Add(manual);
        }
        if (!string.IsNullOrWhiteSpace(websiteUrl))
        {
            Button site = new Button { Text = isChinese ? "官网下载页" : "Official site", Location = new Point(24, 190), Size = new Size(100, 25) };
            site.Click += delegate { try { Process.Start(websiteUrl); } catch {} };
            Controls.Add(site);
        }
    }

    private bool ReceiptMatchesExpectedVersion()
    {
        try
        {
            string json = File.ReadAllText(receiptPath);
            // All three patterns must match: the expected and actual versions must both equal this
            // helper's version, and the nonce must equal this run's. Regex.Escape makes the dots
            // in a version such as 1.2.3 match literally. A missing or unreadable receipt yields
            // false.
            return Regex.IsMatch(json, "\\\"expectedVersion\\\"\\s*:\\s*\\\"" + Regex.Escape(expectedVersion) + "\\\"")
                && Regex.IsMatch(json, "\\\"actualVersion\\\"\\s*:\\s*\\\"" + Regex.Escape(expectedVersion) + "\\\"")
                && Regex.IsMatch(json, "\\\"nonce\\\"\\s*:\\s*\\\"" + Regex.Escape(nonce) + "\\\"");
        }
        catch { return false; }
    }

    private static string Message(string stage)
    {
        // The method is static, so it reads the UI culture itself, using the same test as
        // isChinese.
        bool chineseUi = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
        if (stage == "closing_app") return chineseUi ? "正在关闭 Oneport…" : "Closing Oneport…";
        if (stage == "installing") return chineseUi ? "正在安装更新文件…" : "Installing update files…";
        if (stage == "finalizing") return chineseUi ? "正在完成安装设置…" : "Finishing installation…";
        if (stage == "launching") return chineseUi ? "安装步骤已完成，正在启动新版 Oneport…" : "Install steps complete; starting the new version…";
        // Covers "preparing" and any other value.
        return chineseUi ? "正在准备更新…" : "Preparing the update…";
    }

    private static void AtomicWrite(string targetPath, string content)
    {
        // The content goes to a ".tmp" sibling first, so the target is never left half-written.
        // File.Replace requires the target to exist; otherwise the temporary file is moved into
        // place.
        string temporaryPath = targetPath + ".tmp";
        File.WriteAllText(temporaryPath, content);
        if (File.Exists(targetPath)) File.Replace(temporaryPath, targetPath, null);
        else File.Move(temporaryPath, targetPath);
    }

    private void WriteTimeoutOutcome(int elapsedMinutes)
    {
        string outcomePath = Path.Combine(Path.GetDirectoryName(progressPath), "update-helper-outcome-current.json");
        string version = EscapeJson(expectedVersion);
        string expectedNonce = EscapeJson(nonce);
        string reference = EscapeJson(diagnosticId);
        string lastStage = EscapeJson(currentStage);
        // Doubled braces are literal braces in string.Format. waitedMinutes is written as a JSON
        // number, not a string.
        string json = string.Format("{{\"outcome\":\"launch-unconfirmed\",\"expectedVersion\":\"{0}\",\"stage\":\"{1}\",\"waitedMinutes\":{2},\"diagnosticId\":\"{3}\",\"nonce\":\"{4}\"}}", version, lastStage, elapsedMinutes, reference, expectedNonce);
        try { AtomicWrite(outcomePath, json); } catch {}
    }

    private static bool IsKnownStage(string stage)
    {
        return stage == "preparing" || stage == "closing_app" || stage == "installing" || stage == "finalizing" || stage == "launching";
    }

    private void RecordStage(string stage)
    {
        string version = EscapeJson(expectedVersion);
        string reference = EscapeJson(diagnosticId);
        string expectedNonce = EscapeJson(nonce);
        // The stage is inserted unescaped; callers pass only "preparing" or names accepted by
        // IsKnownStage. The "o" format gives a round-trip ISO 8601 UTC timestamp.
        string entry = "{\"stage\":\"" + stage + "\",\"at\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
        stageEntries.Add(entry);
        string json = "{\"expectedVersion\":\"" + version + "\",\"diagnosticId\":\"" + reference + "\",\"nonce\":\"" + expectedNonce + "\",\"stages\":[" + string.Join(",", stageEntries.ToArray()) + "]}";
        try { AtomicWrite(stagesPath, json); } catch {}
    }

    private static string EscapeJson(string value)
    {
        // Only backslashes and quotes are escaped, backslashes first so the added escapes are not
        // doubled. A null value becomes an empty string.
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
