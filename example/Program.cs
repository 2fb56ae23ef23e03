// The host's part: sets Application's paths and network, loads the start scene and runs frames.
// Usage: dotnet run --project example [streamingAssetsPath [persistentDataPath]] [--mobile]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs the start scene in a console loop and answers its notification dialog from standard input.
/// </summary>
public static class Program
{
    /// <summary>
    /// Non-flag arguments are paths, in order: the first sets streamingAssetsPath and the second
    /// persistentDataPath. Returns 0 both when the start dialog is gone and when the engine loop
    /// quits.
    /// </summary>
    public static int Main(string[] args)
    {
        List<string> paths = new List<string>();
        foreach (string arg in args)
        {
            if (arg == "--mobile")
                Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
            else
                paths.Add(Path.GetFullPath(arg));
        }
        Application.streamingAssetsPath = paths.Count > 0 ? paths[0] : Path.GetFullPath("StreamingAssets");
        Application.persistentDataPath = paths.Count > 1 ? paths[1]
            : Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"))).FullName;
        Console.WriteLine("streamingAssetsPath " + Application.streamingAssetsPath);
        Console.WriteLine("persistentDataPath " + Application.persistentDataPath);

        StartScene.Load();
        Stopwatch clock = Stopwatch.StartNew();
        while (!EngineLoop.quit)
        {
            // The delta is the real time since the previous frame, including the 16 ms sleep and
            // any time spent waiting for console input.
            float deltaTime = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            EngineLoop.Frame(deltaTime);
            GameObject dialog = GameObject.Find("NotificationDlg");
            bool shown = dialog != null && dialog.activeInHierarchy;
            if (shown)
            {
                Console.WriteLine("[" + dialog.transform.Find("Title").GetComponent<Text>().text + "] "
                    + dialog.transform.Find("Notification").GetComponent<Text>().text);
                Console.Write("y = Confirm, else Refuse > ");
                string answer = Console.ReadLine();
                // Any answer other than a trimmed "y", including end of input (null), presses
                // Refuse.
                dialog.transform.Find(answer != null && answer.Trim() == "y" ? "Confirm" : "Refuse").GetComponent<Button>().onClick.Invoke();
            }
            else if (GameObject.Find("StartDlg") == null)
            {
                // Reached only when no notification is showing and StartDlg is no longer in the
                // scene.
                Console.WriteLine("start dialog closed");
                return 0;
            }
            Thread.Sleep(16);
        }
        Console.WriteLine("quit");
        return 0;
    }
}
