using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public sealed class ProgramTests
{
    private const string Ready = "update-helper-ready-current.json";
    private const string Receipt = "update-helper-receipt-current.json";

    [Fact]
    public void WritesTheReadySignalAndClosesOnTheMatchingReceipt()
    {
        using (Run run = Run.Window("--nonce", "n1"))
        {
            Assert.Equal("{\"nonce\":\"n1\"}", run.Read(Ready));
            run.Write(Receipt, "{\"expectedVersion\":\"2.1.0\",\"actualVersion\":\"2.1.0\",\"nonce\":\"n1\"}");
            Assert.True(run.WaitForExit(), "the window stayed open after the matching receipt");
        }
    }

    // Starts the built Program.exe with mono, as the updater starts it, with its files in a fresh
    // temporary folder, and polls those files.
    private sealed class Run : IDisposable
    {
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Program.exe"));
        internal readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private Process process;

        internal string Progress { get { return Path.Combine(Folder, "progress.json"); } }

        // Starts a window with --progress and --version 2.1.0, then the given flags, and waits
        // for the ready file.
        internal static Run Window(params string[] flags)
        {
            Run run = new Run();
            string[] args = new string[flags.Length + 4];
            new[] { "--progress", run.Progress, "--version", "2.1.0" }.CopyTo(args, 0);
            flags.CopyTo(args, 4);
            run.Start(null, args);
            Assert.True(run.WaitFor(() => File.Exists(Path.Combine(run.Folder, Ready))), "no ready file");
            return run;
        }

        internal void Start(string culture, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono") { UseShellExecute = false };
            start.ArgumentList.Add(Exe);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            if (culture != null) start.Environment["LC_ALL"] = culture;
            process = Process.Start(start);
        }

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

        internal string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Folder, name));
        }

        internal void Write(string name, string content)
        {
            File.WriteAllText(Path.Combine(Folder, name), content);
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited) process.Kill();
            process?.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
