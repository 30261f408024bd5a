using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The shortcut sandbox is set for the whole test process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own temporary folder, with the shortcut locations sent into Shell.
public abstract class Sandbox : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly string Shell;

    protected Sandbox()
    {
        Shell = Path.Combine(Root, "shell");
        Directory.CreateDirectory(Shell);
        Environment.SetEnvironmentVariable("L2AGENT_SETUP_TEST_SHELL", Shell);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("L2AGENT_SETUP_TEST_SHELL", null);
        try { Directory.Delete(Root, true); } catch { }
    }

    // Runs Setup.exe as a user does, with --log, and returns its exit code and the log. It runs from
    // the test folder, not xunit's shadow copy, which lacks WScript.dll.
    protected int Run(out string log, params string[] args)
    {
        string file = Path.Combine(Root, "setup.log");
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"),
            string.Join(" ", args.Concat(new[] { "--log", file }).Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        start.EnvironmentVariables["L2AGENT_SETUP_TEST_SHELL"] = Shell;
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            log = File.Exists(file) ? File.ReadAllText(file) : "";
            return process.ExitCode;
        }
    }

    protected static void Link(string file, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        var shortcut = new WScript.Shell().CreateShortcut(file);
        shortcut.TargetPath = target;
        shortcut.Save();
    }
}
