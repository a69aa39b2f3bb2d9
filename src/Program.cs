/*
 * Reads screen numbers from the console, connects to one local ADB endpoint per screen, launches
 * an app package on each connected device and saves a screenshot from each into a Check_Code
 * folder on the desktop. Main parses the input and restarts the ADB server. It then passes the
 * list to RunCustomBatch, which returns the screens that failed to connect or launch, and those
 * get one more batch after a second server restart. ExecuteCommand blocks until each command's
 * output ends, and fixed sleeps add the remaining waits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

class Program
{
    static void Main()
    {
        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string folderPath = Path.Combine(desktopPath, "Check_Code");
        if (!Directory.Exists(folderPath))
            Directory.CreateDirectory(folderPath);

        ExecuteCommand("adb kill-server");

        Console.WriteLine("[INPUT] Enter screen numbers (e.g. 1-5 8 10-12):");
        string input = Console.ReadLine();
        List<int> screenNumbers = ParseScreenInput(input);

        // Wholly invalid input such as "0 abc 61" leaves the list empty and ends the run before
        // ADB is started.
        if (screenNumbers.Count == 0)
        {
            Console.WriteLine("[ERROR] No valid screens detected!");
            return;
        }

        Console.WriteLine("[INFO] Starting ADB...");
        ExecuteCommand("adb start-server");
        Thread.Sleep(3000);

        List<int> failedScreens = RunCustomBatch(screenNumbers, folderPath);

        // Retry for failed screens
        if (failedScreens.Count > 0)
        {
            // Only screens returned by the first batch run again; failures from this second batch
            // are not retried.
            Console.WriteLine("[RETRY] Retrying failed screens...");
            ExecuteCommand("adb kill-server");
            Thread.Sleep(2000);
            ExecuteCommand("adb start-server");
            Thread.Sleep(3000);
            RunCustomBatch(failedScreens, folderPath);
        }

        Console.WriteLine("[DONE] All screenshots captured. Opening first image...");
        OpenFirstImage(folderPath);
        Process.Start("explorer.exe", folderPath);
    }

    /// <summary>
    /// Works in passes over one port list: connect every screen, launch on each connected port,
    /// wait once for 10 seconds, capture each screen, then send an app-switch key. Returns failed
    /// screen numbers with repeats removed.
    /// </summary>
    static List<int> RunCustomBatch(List<int> screenNumbers, string folderPath)
    {
        List<int> connectedPorts = new List<int>();
        List<int> failedScreens = new List<int>();

        foreach (int num in screenNumbers)
        {
            int adbPort = 5500 + num;
            string target = $"127.0.0.1:{adbPort}";

            // Disconnect first (clears any stale state)
            ExecuteCommand($"adb disconnect {target}");
            Thread.Sleep(200);

            bool connected = false;
            // Up to three connect attempts, each checked against the device listing. A screen that
            // never shows as ready is marked failed and gets no launch or capture.
            for (int retry = 1; retry <= 3; retry++)
            {
                ExecuteCommand($"adb connect {target}");
                Thread.Sleep(500);

                if (IsDeviceConnected(adbPort))
                {
                    connected = true;
                    connectedPorts.Add(adbPort);
                    Console.WriteLine($"[CONNECTED] Port {adbPort} (Screen {num}) is ready");
                    break;
                }
                else
                {
                    Console.WriteLine($"[RETRY] Port {adbPort} not ready (Attempt {retry}/3)");
                    Thread.Sleep(1000);
                }
            }

            if (!connected)
            {
                Console.WriteLine($"[SKIP] Port {adbPort} (Screen {num}) failed to connect. Skipping...");
                failedScreens.Add(num);
            }
        }

        // Launch Free Fire on all connected ports
        foreach (int port in connectedPorts)
        {
            string res = RunADBCommand($"-s 127.0.0.1:{port} shell monkey -p com.dts.freefireth -c android.intent.category.LAUNCHER 1");
            // The launch counts as failed only if the output contains "monkey aborted"; empty
            // output counts as launched.
            if (!string.IsNullOrEmpty(res) && res.Contains("monkey aborted"))
            {
                // Reverses the port offset, e.g. 5507 - 5500 = 7.
                int screenNum = port - 5500;
                Console.WriteLine($"[ERROR] Failed to launch on port {port} (Screen {screenNum})");
                failedScreens.Add(screenNum);
            }
            else
            {
                Console.WriteLine($"[LAUNCH] Launched Free Fire on port {port}");
            }
        }

        Console.WriteLine("[WAIT] Waiting 10 seconds for game to load...");
        Thread.Sleep(10000);

        // Capture screenshots one by one
        foreach (int port in connectedPorts)
        {
            // The capture is written on the device, then pulled; naming both files by port keeps
            // devices apart.
            string devicePath = $"/sdcard/screen_{port}.png";
            string localPath = Path.Combine(folderPath, $"screen_{port}.png");

            ExecuteCommand($"adb -s 127.0.0.1:{port} shell screencap -p {devicePath}");
            ExecuteCommand($"adb -s 127.0.0.1:{port} pull {devicePath} \"{localPath}\"");
            Console.WriteLine($"[CAPTURE] Screenshot captured from port {port}");

            Thread.Sleep(10);
        }

        Thread.Sleep(1000);

        // Instant Task Switching
        foreach (int port in connectedPorts)
        {
            RunADBCommand($"-s 127.0.0.1:{port} shell input keyevent KEYCODE_APP_SWITCH");
            Console.WriteLine($"[SWITCH] Switched task on port {port}");
        }

        return failedScreens.Distinct().ToList();
    }

    /// <summary>
    /// Splits on spaces into single numbers or start-end ranges, e.g. "1-3 8 70" gives 1, 2, 3, 8.
    /// Values outside 1 to 60 are dropped, a reversed range like "5-3" adds nothing, and unparsable
    /// tokens are skipped.
    /// </summary>
    static List<int> ParseScreenInput(string input)
    {
        List<int> numbers = new List<int>();
        string[] parts = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (string part in parts)
        {
            if (part.Contains("-"))
            {
                string[] range = part.Split('-');
                // Only the first two pieces are read, so "1-2-3" gives 1 and 2.
                if (int.TryParse(range[0], out int start) && int.TryParse(range[1], out int end))
                {
                    for (int i = start; i <= end; i++)
                    {
                        if (i >= 1 && i <= 60) numbers.Add(i);
                    }
                }
            }
            else
            {
                if (int.TryParse(part, out int num))
                {
                    if (num >= 1 && num <= 60) numbers.Add(num);
                }
            }
        }

        return numbers.Distinct().OrderBy(i => i).ToList();
    }

    static void OpenFirstImage(string folderPath)
    {
        // Names sort as strings, but ports 5501 to 5560 all have four digits, so screen_5501.png
        // still precedes screen_5510.png. Files from earlier runs are included.
        var files = Directory.GetFiles(folderPath, "screen_*.png").OrderBy(f => f);
        string firstFile = files.FirstOrDefault();

        if (!string.IsNullOrEmpty(firstFile))
        {
            Process.Start("explorer.exe", firstFile);
        }
        else
        {
            Console.WriteLine("[INFO] No screenshot found to open.");
        }
    }

    static bool IsDeviceConnected(int port)
    {
        string target = $"127.0.0.1:{port}";
        string output = ExecuteCommand("adb devices");
        string[] lines = output.Split('\n');

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Trimming also drops the carriage return left by splitting on \n. The state must be
            // device, so offline or unauthorized lines do not count.
            if (trimmed.StartsWith(target) && trimmed.EndsWith("device"))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs the text through cmd.exe /c. ReadToEnd waits until the process closes standard output,
    /// and standard error is not captured in the returned string.
    /// </summary>
    static string ExecuteCommand(string command)
    {
        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + command)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using (Process proc = new Process())
        {
            proc.StartInfo = psi;
            proc.Start();
            return proc.StandardOutput.ReadToEnd();
        }
    }

    static string RunADBCommand(string command)
    {
        return ExecuteCommand("adb " + command);
    }
}
