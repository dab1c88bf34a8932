/*
 * These tests run the helper Program.exe end to end. Each test starts it under mono through Run
 * and talks to it only through JSON files in a temporary folder and through window titles read
 * with xdotool. A launch that lacks a progress path, a version or a non-blank nonce must exit with
 * code 0 and write nothing. A complete launch must write a ready file echoing the nonce, log
 * stages, show localized messages and a hint, and close only on a receipt matching version and
 * nonce. At its timeout it must write an outcome file. Start or StartWindow must come before any
 * wait or exit query on a Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

public sealed class ProgramTests
{
    private const string Ready = "update-helper-ready-current.json";
    private const string Receipt = "update-helper-receipt-current.json";
    private const string Stages = "update-helper-stages-current.json";
    private const string Outcome = "update-helper-outcome-current.json";
    private const string Progress = "progress.json";
    /// <summary>
    /// Both versions equal the 2.1.0 that StartWindow passes, and n1 is the nonce the tests launch
    /// with, so this receipt is the one that should close the window.
    /// </summary>
    private const string MatchingReceipt = "{\"expectedVersion\":\"2.1.0\",\"actualVersion\":\"2.1.0\",\"nonce\":\"n1\"}";

    [Fact]
    public void EndsAtOnceWithoutACompleteLaunch()
    {
        // Each launch lacks one required piece: no progress, no version, no nonce, a blank nonce,
        // or a trailing --nonce with no value. A null marks where the progress path goes.
        string[][] launches =
        {
            new[] { "--version", "2.1.0", "--nonce", "n1" },
            new[] { "--progress", null, "--nonce", "n1" },
            new[] { "--progress", null, "--version", "2.1.0" },
            new[] { "--progress", null, "--version", "2.1.0", "--nonce", " " },
            new[] { "--progress", null, "--version", "2.1.0", "--nonce" },
        };
        foreach (string[] args in launches)
        {
            using (Run run = new Run(null))
            {
                // The nulls are filled here because the progress path exists only once Run has
                // made its folder.
                run.Start(Array.ConvertAll(args, arg => arg ?? run.Progress));
                Assert.True(run.WaitForExit(), "no exit for " + string.Join(" ", args));
                Assert.Equal(0, run.ExitCode);
                // An empty folder shows the program wrote no ready, stage or outcome file before
                // it exited.
                Assert.Empty(Directory.GetFileSystemEntries(run.Folder));
            }
        }
    }

    [Fact]
    public void WritesTheReadySignalAndLogsEachNewKnownStageOnce()
    {
        using (Run run = new Run(null).StartWindow("--nonce", "n\"1", "--diagnostic-id", "REF-1"))
        {
            // The quote in n"1 must come back escaped, so the ready file reads {"nonce":"n\"1"}.
            Assert.Equal("{\"nonce\":\"n\\\"1\"}", run.Read(Ready));
            run.Write(Progress, "{\"stage\":\"closing_app\"}");
            Assert.True(run.WaitFor(() => run.Read(Stages).Contains("closing_app")), "closing_app not logged");
            // Writing closing_app again checks it is not logged twice; the sleeps give the program
            // time to read each write before the next replaces it.
            run.Write(Progress, "{\"stage\":\"closing_app\"}");
            Thread.Sleep(1000);
            run.Write(Progress, "{\"stage\":\"rebooting\"}");
            Thread.Sleep(1000);
            run.Write(Progress, "{\"stage\":\"installing\"}");
            Assert.True(run.WaitFor(() => run.Read(Stages).Contains("installing")), "installing not logged");
            using (JsonDocument stages = JsonDocument.Parse(run.Read(Stages)))
            {
                JsonElement root = stages.RootElement;
                Assert.Equal("2.1.0", root.GetProperty("expectedVersion").GetString());
                Assert.Equal("REF-1", root.GetProperty("diagnosticId").GetString());
                Assert.Equal("n\"1", root.GetProperty("nonce").GetString());
                string[] names = root.GetProperty("stages").EnumerateArray().Select(stage => stage.GetProperty("stage").GetString()).ToArray();
                // preparing comes first although no test wrote it, and rebooting is missing, so a
                // repeated or unlisted stage adds no entry.
                Assert.Equal(new[] { "preparing", "closing_app", "installing" }, names);
            }
        }
    }

    [Fact]
    public void ShowsTheCurrentStageMessageAndThenTheHintOnce()
    {
        // The 6000 ms delay holds the hint back while the stage messages are checked.
        using (Run run = new Run(null).StartWindow("--nonce", "n1", "--delayed-after-ms", "6000"))
        {
            Assert.True(run.Shows("Oneport is updating"), "no title");
            Assert.True(run.Shows("Preparing the update…"), "no preparing message");
            run.Write(Progress, "{\"stage\":\"installing\"}");
            Assert.True(run.Shows("Installing update files…"), "no installing message");
            run.Write(Progress, "{\"stage\":\"rebooting\"}");
            Thread.Sleep(1000);
            // rebooting left the installing message in place.
            Assert.Contains("Installing update files…", run.WindowNames());
            // A progress file with no stage leaves the message as it is, and the hint still
            // stands in it once.
            run.Write(Progress, "");
            Assert.True(run.Shows("Installing update files… Oneport will start when installation finishes."), "no hint");
            Thread.Sleep(1000);
            // After another second the hint still stands once, not repeated.
            Assert.Contains("Installing update files… Oneport will start when installation finishes.", run.WindowNames());
        }
    }

    [Fact]
    public void ClosesOnlyOnTheMatchingReceipt()
    {
        using (Run run = new Run(null).StartWindow("--nonce", "n1"))
        {
            Assert.Equal("{\"nonce\":\"n1\"}", run.Read(Ready));
            // Each receipt differs from MatchingReceipt in one field: another nonce, another
            // actual version, or 2.1.0 with its dot changed to x in the expected or actual
            // version.
            string[] others =
            {
                "{\"expectedVersion\":\"2.1.0\",\"actualVersion\":\"2.1.0\",\"nonce\":\"n0\"}",
                "{\"expectedVersion\":\"2.1.0\",\"actualVersion\":\"2.0.0\",\"nonce\":\"n1\"}",
                "{\"expectedVersion\":\"2.1x0\",\"actualVersion\":\"2.1.0\",\"nonce\":\"n1\"}",
                "{\"expectedVersion\":\"2.1.0\",\"actualVersion\":\"2.1x0\",\"nonce\":\"n1\"}",
            };
            foreach (string other in others)
            {
                run.Write(Receipt, other);
                // Still running after 1200 ms means the program read this receipt and stayed open.
                Assert.False(run.WaitForExit(1200), "closed on " + other);
            }
            run.Write(Receipt, MatchingReceipt);
            Assert.True(run.WaitForExit(), "the window stayed open after the matching receipt");
        }
    }

    [Fact]
    public void ShowsTheReferenceAndWritesTheOutcomeAtTheTimeout()
    {
        // The run is made with and without the two link flags, since the link buttons must appear
        // exactly when those flags are given.
        foreach (bool withLinks in new[] { true, false })
        {
            using (Run run = new Run(null))
            {
                // The stage is written before the start, so it is the last one at the timeout.
                run.Write(Progress, "{\"stage\":\"installing\"}");
                string[] links = withLinks ? new[] { "--manual-installer-url", "https://example.test/setup", "--website-url", "https://example.test" } : new string[0];
                run.StartWindow(new[] { "--nonce", "n1", "--diagnostic-id", "REF-1", "--timeout-after-ms", "2000" }.Concat(links).ToArray());
                Assert.True(run.WaitFor(() => File.Exists(Path.Combine(run.Folder, Outcome))), "no outcome file");
                // A 2000 ms timeout is reported as waitedMinutes 1 and, below, as about 1
                // minute(s).
                Assert.Equal("{\"outcome\":\"launch-unconfirmed\",\"expectedVersion\":\"2.1.0\",\"stage\":\"installing\",\"waitedMinutes\":1,\"diagnosticId\":\"REF-1\",\"nonce\":\"n1\"}", run.Read(Outcome));
                Assert.True(run.Shows("Version 2.1.0 has not been confirmed. Last step: Installing update files…; waited about 1 minute(s). Reference: REF-1"), "no timeout message");
                string[] names = run.WindowNames();
                Assert.Contains("Close", names);
                Assert.Contains("Copy ID", names);
                Assert.Equal(withLinks, names.Contains("Download installer"));
                Assert.Equal(withLinks, names.Contains("Official site"));
                // After the timeout the program still watches for the receipt and closes on it.
                run.Write(Receipt, MatchingReceipt);
                Assert.True(run.WaitForExit(), "a late matching receipt left the window open");
            }
        }
    }

    [Fact]
    public void ShowsChineseTextUnderAChineseCulture()
    {
        // LC_ALL is set only for this run's process, and the titles must then come out in Chinese.
        using (Run run = new Run("zh_CN.UTF-8").StartWindow("--nonce", "n1"))
        {
            Assert.True(run.Shows("Oneport 正在更新"), "no Chinese title");
            Assert.True(run.Shows("正在准备更新…"), "no Chinese stage message");
        }
    }

    // Starts the built Program.exe with mono, as the updater starts it, with its files in a fresh
    // temporary folder, and polls those files.
    private sealed class Run : IDisposable
    {
        /// <summary>
        /// Climbs four levels from the test output folder to the src project's Debug net48 build,
        /// so that project must be built before the tests run.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Program.exe"));
        /// <summary>
        /// Created when the Run is constructed and removed with all its contents in Dispose.
        /// </summary>
        internal readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string culture;
        /// <summary>
        /// Stays null until Start; ExitCode and WaitForExit need a started process.
        /// </summary>
        private Process process;

        internal Run(string culture)
        {
            this.culture = culture;
        }

        internal string Progress { get { return Path.Combine(Folder, ProgramTests.Progress); } }
        internal int ExitCode { get { return process.ExitCode; } }

        // Starts a window with --progress and --version 2.1.0, then the given flags, and waits
        // for the ready file.
        internal Run StartWindow(params string[] flags)
        {
            Start(new[] { "--progress", Progress, "--version", "2.1.0" }.Concat(flags).ToArray());
            Assert.True(WaitFor(() => File.Exists(Path.Combine(Folder, Ready))), "no ready file");
            return this;
        }

        internal void Start(params string[] args)
        {
            // The program is run as an argument of mono, and ArgumentList passes each flag as its
            // own argument without quoting.
            ProcessStartInfo start = new ProcessStartInfo("mono") { UseShellExecute = false };
            start.ArgumentList.Add(Exe);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            // With no culture the child inherits the test's own environment.
            if (culture != null) start.Environment["LC_ALL"] = culture;
            process = Process.Start(start);
        }

        /// <summary>
        /// The condition is checked before any sleep, so a true one returns at once; otherwise it
        /// is polled every 100 ms until more than the limit, 15 s by default, has passed.
        /// </summary>
        internal bool WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        internal bool WaitForExit(int milliseconds = 15000)
        {
            return process.WaitForExit(milliseconds);
        }

        // The names of the X windows on the display: Mono names each control's window after its
        // text. Only the top window carries the process id, but the tests run one at a time, so
        // every window there is this run's.
        internal string[] WindowNames()
        {
            ProcessStartInfo start = new ProcessStartInfo("xdotool") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // The name pattern "." matches any window with a non-empty name, and %@ prints the
            // name of every match, one per line.
            foreach (string arg in new[] { "search", "--name", ".", "getwindowname", "%@" }) start.ArgumentList.Add(arg);
            using (Process xdotool = Process.Start(start))
            {
                string names = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                // The output ends with a newline, so the last element is an empty string.
                return names.Split('\n');
            }
        }

        internal bool Shows(string text)
        {
            // Matches a whole window name, not part of one, so the hint test tells the message
            // with the hint from the one without.
            return WaitFor(() => Array.IndexOf(WindowNames(), text) >= 0);
        }

        internal string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Folder, name));
        }

        internal void Write(string name, string content)
        {
            // Each write replaces the whole file, so the program sees only the latest content.
            File.WriteAllText(Path.Combine(Folder, name), content);
        }

        public void Dispose()
        {
            // Kills a process still running and then waits for it to end before its folder is
            // deleted.
            if (process != null && !process.HasExited) process.Kill();
            process?.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
