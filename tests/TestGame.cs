/*
 * Sets up the host that all test classes share. The static constructor finds the repo by walking
 * up to Game.csproj, copies StreamingAssets into a unique temp folder, points the second field of
 * the server config at a loopback port, and sets Unity's paths before any test reads them. Load
 * resets per-test state, and RunUntil drives EngineLoop frames. ServeResources runs an
 * HttpListener that serves ServerRoot on the port written into the config. The assembly attribute
 * makes tests run one at a time, because they share these paths, this server and NetMgr.Inst.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host for the tests: one copy of StreamingAssets, one persistent folder and one resource
/// server (a loopback HTTP server over ServerRoot) for the process, as PathMgr reads them once.
/// </summary>
static class TestGame
{
    /// <summary>
    /// Copy of the repo's StreamingAssets, with ServerCfg.txt patched.
    /// </summary>
    public static readonly string Streaming;
    public static readonly string Persistent;
    /// <summary>
    /// Root of the HTTP server; URL paths map directly below it.
    /// </summary>
    public static readonly string ServerRoot;
    public static readonly int ServerPort;
    private static HttpListener listener;

    static TestGame()
    {
        string repo = AppContext.BaseDirectory;
        // Stops at the first ancestor of the test binaries that holds Game.csproj.
        while (!File.Exists(Path.Combine(repo, "Game.csproj")))
            repo = Path.GetDirectoryName(repo);
        // The random folder name keeps concurrent or repeated runs from sharing files.
        string temp = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Streaming = Path.Combine(temp, "StreamingAssets");
        Persistent = Path.Combine(temp, "persistent");
        ServerRoot = Path.Combine(temp, "server");
        foreach (string file in Directory.GetFiles(Path.Combine(repo, "StreamingAssets"), "*", SearchOption.AllDirectories))
        {
            // Slices off the source root and keeps its leading separator. For example,
            // repo/StreamingAssets/Config/ServerCfg.txt becomes Streaming/Config/ServerCfg.txt.
            string target = Streaming + file.Substring(Path.Combine(repo, "StreamingAssets").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        // The port is unbound once FreeTcpPort returns, so the HttpListener can bind it later.
        ServerPort = FreeTcpPort();
        string cfg = File.ReadAllText(Path.Combine(Streaming, "Config/ServerCfg.txt"));
        string[] fields = cfg.Split('|');
        // Only the second '|'-separated field changes; every other field is written back as it
        // was.
        fields[1] = "127.0.0.1:" + ServerPort;
        File.WriteAllText(Path.Combine(Streaming, "Config/ServerCfg.txt"), string.Join("|", fields));
        // Set after the config copy is patched, so whatever reads these paths sees the patched
        // files.
        Application.streamingAssetsPath = Streaming;
        Application.persistentDataPath = Persistent;
    }

    /// <summary>The resource folder that the server gives out as ResPath/Android/.</summary>
    public static string ServerRes
    {
        // TrimStart stops Path.Combine from treating ResPath as rooted and dropping ServerRoot.
        get { return Path.Combine(ServerRoot, PathMgr.Inst.ResPath.TrimStart('/'), "Android"); }
    }

    /// <summary>A fresh persistent folder, empty prefs and Wi-Fi, then the start scene.</summary>
    public static void Load()
    {
        if (Directory.Exists(Persistent))
            Directory.Delete(Persistent, true);
        Directory.CreateDirectory(Persistent);
        PlayerPrefs.DeleteAll();
        // LAN reachability keeps the update flow off its mobile-data question, which UpdateTests
        // reach by switching to carrier data after Load.
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        StartScene.Load();
    }

    /// <summary>Runs frames until the condition holds; false after the timeout.</summary>
    public static bool RunUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        // The condition is checked before the deadline, so it returns true without running a frame
        // if it already holds. Each pass runs one 0.02 s frame, then sleeps 5 ms so socket and
        // HTTP threads can make progress.
        DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.Now > end)
                return false;
            EngineLoop.Frame(0.02f);
            Thread.Sleep(5);
        }
        return true;
    }

    /// <summary>A PackStream holding the bytes, as the scripts fill one.</summary>
    public static PackStream Stream(params byte[] bytes)
    {
        PackStream ps = new PackStream();
        ps.Write(bytes, 0, bytes.Length);
        return ps;
    }

    public static int FreeTcpPort()
    {
        // Port 0 makes the OS choose. The listener is stopped again, so the port has nothing
        // listening on it, which ConnectFailsWhereNothingListens relies on.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Starts or stops the resource server.</summary>
    public static void ServeResources(bool on)
    {
        if (!on)
        {
            if (listener != null)
                listener.Close();
            listener = null;
            return;
        }
        // A repeated start is a no-op, so tests can call this freely.
        if (listener != null)
            return;
        listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + ServerPort + "/");
        listener.Start();
        // Each thread keeps its own listener. Close makes GetContext throw, which ends that thread
        // even if a new listener has started since.
        HttpListener current = listener;
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = current.GetContext(); }
                catch (Exception) { return; }
                // Missing files get 404 with an empty body. Found files are sent as raw bytes with
                // no content type.
                string file = Path.Combine(ServerRoot, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                    ctx.Response.StatusCode = 404;
                // Closing the response sends it. Without this the client would wait.
                ctx.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }
}
