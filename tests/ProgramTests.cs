using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built program as a user does, with stubs/ first on PATH and a fresh HOME
public class ProgramRun : IDisposable
{
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    public readonly string Home = Directory.CreateTempSubdirectory().FullName;
    public readonly List<string> Output = new();
    readonly List<Process> emulators = new();

    public ProgramRun() => Directory.CreateDirectory(Path.Combine(Home, "Desktop"));

    public string CheckCode => Path.Combine(Home, "Desktop", "Check_Code");

    public string Folder(int port) => Path.Combine(Home, $"emulator_{port}");

    Process Start(string dll, string arguments)
    {
        var start = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, dll)} {arguments}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        start.Environment["HOME"] = Home;
        return Process.Start(start)!;
    }

    public void Emulator(int port, params string[] packages)
    {
        Process emulator = Start("Emulator.dll", $"{port} {Folder(port)} {string.Join(' ', packages)}");
        emulators.Add(emulator);
        emulator.StandardOutput.ReadLine();
    }

    public void Run(string input, Action<string> onLine = null)
    {
        using Process program = Start("Program.dll", "");
        program.StandardInput.WriteLine(input);
        program.StandardInput.Close();
        for (string line; (line = program.StandardOutput.ReadLine()) != null;)
        {
            Output.Add(line);
            onLine?.Invoke(line);
        }
        program.WaitForExit();
    }

    public void Dispose()
    {
        foreach (Process emulator in emulators)
        {
            emulator.Kill();
            emulator.WaitForExit();
        }
        Process.Start("adb", "kill-server").WaitForExit();
        Directory.Delete(Home, true);
    }
}

// One run for the jobs: 5503 starts only once the first round has skipped it
public class JobsRun : ProgramRun
{
    public JobsRun()
    {
        Emulator(5501, "com.dts.freefireth");
        Emulator(5502);
        Run("1-3 2 99", line => { if (line == "[SKIP] Port 5503 (Screen 3) failed to connect. Skipping...") Emulator(5503, "com.dts.freefireth"); });
    }
}

public class Jobs(JobsRun run) : IClassFixture<JobsRun>
{
    List<string> FirstRound => run.Output.TakeWhile(line => line != "[RETRY] Retrying failed screens...").ToList();
    List<string> Retry => run.Output.SkipWhile(line => line != "[RETRY] Retrying failed screens...").ToList();
    string Events(int port) => File.ReadAllText(Path.Combine(run.Folder(port), "events.log"));

    [Fact]
    public void ScreenListTriesEachScreenOnce()
    {
        Assert.Single(FirstRound, "[CONNECTED] Port 5502 (Screen 2) is ready");
        Assert.Single(FirstRound, "[RETRY] Port 5503 not ready (Attempt 1/3)");
        Assert.DoesNotContain(run.Output, line => line.Contains("5599"));
    }

    [Fact]
    public void ConnectSkipsScreenAfterThreeAttempts()
    {
        Assert.Contains("[CONNECTED] Port 5501 (Screen 1) is ready", FirstRound);
        Assert.Contains("[RETRY] Port 5503 not ready (Attempt 3/3)", FirstRound);
    }

    [Fact]
    public void LaunchStartsFreeFireWhereInstalled()
    {
        Assert.Contains("[LAUNCH] Launched Free Fire on port 5501", FirstRound);
        Assert.Contains("[ERROR] Failed to launch on port 5502 (Screen 2)", FirstRound);
    }

    [Fact]
    public void CaptureCopiesEachScreensOwnScreenshot()
    {
        foreach (int port in new[] { 5501, 5502, 5503 })
        {
            string sdcard = Path.Combine(run.Folder(port), "sdcard");
            Assert.Equal(File.ReadAllBytes(Path.Combine(sdcard, $"screen_{port}.png")), File.ReadAllBytes(Path.Combine(run.CheckCode, $"screen_{port}.png")));
            Assert.Single(Directory.GetFiles(sdcard));
        }
    }

    [Fact]
    public void SwitchTaskFollowsTheLaunch()
    {
        Assert.Equal("start com.dts.freefireth\nkeyevent KEYCODE_APP_SWITCH\n", Events(5501));
        Assert.Equal("keyevent KEYCODE_APP_SWITCH\nkeyevent KEYCODE_APP_SWITCH\n", Events(5502));
        Assert.Equal("start com.dts.freefireth\nkeyevent KEYCODE_APP_SWITCH\n", Events(5503));
    }

    [Fact]
    public void RetryReachesFailedScreensAfterRestartingAdb()
    {
        Assert.Contains("[CONNECTED] Port 5503 (Screen 3) is ready", Retry);
        Assert.Contains("[CAPTURE] Screenshot captured from port 5503", Retry);
        Assert.Contains("[CONNECTED] Port 5502 (Screen 2) is ready", Retry);
        Assert.DoesNotContain("[CONNECTED] Port 5501 (Screen 1) is ready", Retry);
    }

    [Fact]
    public void OpenShowsFirstScreenshotAndFolder()
    {
        Assert.Contains($"explorer.exe: {Path.Combine(run.CheckCode, "screen_5501.png")}", run.Output);
        Assert.Contains($"explorer.exe: {run.CheckCode}", run.Output);
    }
}

public class ErrorPaths
{
    [Fact]
    public void NoValidScreenStopsBeforeAdb()
    {
        using var run = new ProgramRun();
        run.Run("0 61 abc 3-x");
        Assert.Equal("[ERROR] No valid screens detected!", run.Output[^1]);
        Assert.DoesNotContain("[INFO] Starting ADB...", run.Output);
        Assert.Empty(Directory.GetFiles(run.CheckCode));
    }

    [Fact]
    public void NoScreenshotLeavesNothingToOpen()
    {
        using var run = new ProgramRun();
        run.Run("4");
        Assert.Equal("[INFO] No screenshot found to open.", run.Output[^2]);
    }
}
