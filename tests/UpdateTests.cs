/*
 * Drives the start-scene update flow end to end against TestGame's HTTP server. Serve builds
 * Version.txt and MD5File.csv on the server, hashing either written content or the packaged file.
 * Tests then Load the scene, watch StartDlg and NotificationDlg, press dialog buttons, and check
 * the persistent Resources/Android folder, the rewritten MD5File.csv and PathMgr.GetResPath.
 * AssertUpdated holds the expected end state for version "2": the changed and new group-1 files
 * are downloaded, while the group-2 file and the unchanged file stay with the package. The other
 * tests follow failure paths: no server, a version too old, a bad download, and mobile data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// The server's version, and beside the packaged files: lua/main.lua (group 1) changed,
    /// ui/new.txt (group 1) new, map/map2.txt (group 2, not in the default list) changed.
    /// </summary>
    private static void Serve(string version)
    {
        // Started before the tree is rebuilt; when the server is already running this call does
        // nothing.
        TestGame.ServeResources(true);
        // Clears what an earlier test served, including any file a test rewrote.
        if (Directory.Exists(TestGame.ServerRoot))
            Directory.Delete(TestGame.ServerRoot, true);
        Directory.CreateDirectory(TestGame.ServerRes);
        File.WriteAllText(Path.Combine(TestGame.ServerRes, "Version.txt"), version);
        StringBuilder csv = new StringBuilder();
        foreach (string line in new[] { "lua/main.lua,1,print(2)", "ui/start.txt,3,", "ui/new.txt,1,new", "map/map2.txt,2,map 2" })
        {
            string[] cols = line.Split(',');
            // No content: the packaged file, unchanged.
            string file = Path.Combine(TestGame.ServerRes, cols[0]);
            // The md5 comes from the packaged copy and nothing is written to the server, so the
            // row matches the package.
            if (cols[2].Length == 0)
                file = Path.Combine(TestGame.Streaming, "Resources/Android", cols[0]);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, cols[2]);
            }
            // Lowercase hex MD5 of the file bytes, the form AssertUpdated looks for.
            string md5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
            // Rows are path, md5, group, in a different column order from the input lines, which
            // are path, group, content.
            csv.Append(cols[0] + "," + md5 + "," + cols[1] + "\n");
        }
        File.WriteAllText(Path.Combine(TestGame.ServerRes, "MD5File.csv"), csv.ToString());
    }

    private static GameObject Dialog()
    {
        GameObject dialog = GameObject.Find("NotificationDlg");
        // An inactive dialog counts as absent, so a hidden dialog is not taken as shown.
        return dialog != null && dialog.activeInHierarchy ? dialog : null;
    }

    private static string DialogText()
    {
        Assert.True(TestGame.RunUntil(() => Dialog() != null));
        // Waits for the dialog before reading it, so callers may ask right after a click.
        return Dialog().transform.Find("Notification").GetComponent<Text>().text;
    }

    private static void Click(string button)
    {
        Dialog().transform.Find(button).GetComponent<Button>().onClick.Invoke();
    }

    private static bool StartDlgClosed()
    {
        // Absence under this name is what the tests treat as the start dialog being closed.
        return GameObject.Find("StartDlg") == null;
    }

    private static void AssertUpdated()
    {
        string writeable = Path.Combine(TestGame.Persistent, "Resources/Android/");
        Assert.Equal("print(2)", File.ReadAllText(writeable + "lua/main.lua"));
        Assert.Equal("new", File.ReadAllText(writeable + "ui/new.txt"));
        // The group-2 file and the unchanged packaged file must not be written.
        Assert.False(File.Exists(writeable + "map/map2.txt"));
        Assert.False(File.Exists(writeable + "ui/start.txt"));
        Assert.Equal("2", File.ReadAllText(writeable + "Version.txt"));
        Assert.Contains("lua/main.lua,", File.ReadAllText(writeable + "MD5File.csv"));
        // The new file's row carries its full persistent path after a comma.
        Assert.Contains("," + writeable + "ui/new.txt", File.ReadAllText(writeable + "MD5File.csv"));
        // The closed group's file keeps the packaged md5, so it is downloaded once the group opens.
        Assert.Contains("map/map2.txt,218a68201e0ef2bd9d436fc9f5bd091d,2\n", File.ReadAllText(writeable + "MD5File.csv"));
        Assert.Equal("file://" + writeable + "lua/main.lua", PathMgr.Inst.GetResPath("lua/main.lua"));
        Assert.Equal("file://" + writeable + "ui/new.txt", PathMgr.Inst.GetResPath("ui/new.txt"));
        Assert.Equal(PathMgr.Inst.PkgPath + "map/map2.txt", PathMgr.Inst.GetResPath("map/map2.txt"));
        Assert.Equal(PathMgr.Inst.PkgPath + "ui/start.txt", PathMgr.Inst.GetResPath("ui/start.txt"));
    }

    [Fact]
    public void UpdateRunDownloadsTheChangedFilesOfTheOpenGroupsAndClosesTheStartDialog()
    {
        Serve("2");
        TestGame.Load();
        Text progressText = GameObject.Find("StartDlg/ProgressText").GetComponent<Text>();
        // Update pressed again while the first run is still checking.
        EngineLoop.Frame(0.02f);
        // Pressed after one frame, while the first run is still checking. The dialog must stay
        // open, and the run must still finish at 100%.
        GameObject.Find("StartDlg").GetComponent<UpdateView>().updateBtn.onClick.Invoke();
        Assert.False(StartDlgClosed());
        Assert.True(TestGame.RunUntil(StartDlgClosed));
        Assert.Equal("100.00%", progressText.text);
        Assert.Null(Dialog());
        AssertUpdated();
    }

    [Fact]
    public void SkipCompletesWithNoDownloadAndTheViewTakesProgressAndOrder()
    {
        Serve("2");
        TestGame.Load();
        UpdateView view = GameObject.Find("StartDlg").GetComponent<UpdateView>();
        // 0.5 is shown with two decimals as "50.00%".
        view.ctrl.SetProgressBarRate(0.5f);
        Assert.Equal("50.00%", view.progressText.text);
        new GameObject("Other").transform.SetParent(GameObject.Find("Canvas").transform, false);
        view.ctrl.SetTransform();
        // After one extra child is added under Canvas, SetTransform puts the view at sibling index
        // 2.
        Assert.Equal(2, view.transform.GetSiblingIndex());

        view.skipBtn.onClick.Invoke();
        // Skip closes the dialog synchronously, without running a frame.
        Assert.True(StartDlgClosed());
        // 300 ms of frames give any late download time to appear; the Resources folder must still
        // not exist.
        TestGame.RunUntil(() => false, 300);
        Assert.False(Directory.Exists(Path.Combine(TestGame.Persistent, "Resources")));
    }

    [Fact]
    public void NoServerAsksToTryAgainTwiceThenToLeave()
    {
        TestGame.ServeResources(false);
        TestGame.Load();
        // The first two failures offer a retry and count up. Confirm on the third dialog sets
        // EngineLoop.quit.
        Assert.Contains("连接网络失败1次", DialogText());
        Click("Confirm");
        Assert.Contains("连接网络失败2次", DialogText());
        Click("Confirm");
        Assert.Equal("陛下，奴婢实在是做不到啊", DialogText());
        Click("Confirm");
        Assert.True(EngineLoop.quit);
    }

    [Fact]
    public void HigherUpperVersionSaysTheVersionIsTooOldAndConfirmQuits()
    {
        // The version file gets a second comma-separated field, which the test name calls a higher
        // upper version.
        Serve("2,1");
        TestGame.Load();
        Assert.Contains("版本太老了", DialogText());
        // Frames run while the dialog is up, and nothing may download or close meanwhile.
        TestGame.RunUntil(() => false, 500);
        Assert.False(StartDlgClosed());
        Assert.False(File.Exists(Path.Combine(TestGame.Persistent, "Resources/Android/ui/new.txt")));
        Click("Confirm");
        Assert.True(EngineLoop.quit);
    }

    [Fact]
    public void AFailedOrWrongDownloadAsksToTryAgainAndTheRetryCompletes()
    {
        Serve("2");
        string served = Path.Combine(TestGame.ServerRes, "ui/new.txt");
        // With the file gone, the server answers 404 and the download fails.
        File.Delete(served);
        TestGame.Load();
        Assert.Contains("连接网络失败1次", DialogText());
        // Not what the server's MD5File lists.
        File.WriteAllText(served, "changed");
        Click("Confirm");
        Assert.Contains("连接网络失败2次", DialogText());
        Assert.False(File.Exists(Path.Combine(TestGame.Persistent, "Resources/Android/ui/new.txt")));
        // Restoring the listed content lets the third try succeed.
        File.WriteAllText(served, "new");
        Click("Confirm");
        Assert.True(TestGame.RunUntil(StartDlgClosed));
        AssertUpdated();
    }

    [Fact]
    public void OnMobileDataConfirmDownloadsAndRefuseQuits()
    {
        // The first check fails, the retry asks about mobile data: Confirm runs only that dialog's answer.
        Serve("2");
        TestGame.ServeResources(false);
        TestGame.Load();
        // Set after Load and before the first check fails, so the mobile-data question comes on
        // the retry.
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        Assert.Contains("连接网络失败1次", DialogText());
        TestGame.ServeResources(true);
        Click("Confirm");
        Assert.Contains("流量", DialogText());
        Click("Confirm");
        Assert.True(TestGame.RunUntil(StartDlgClosed));
        Assert.Null(Dialog());
        AssertUpdated();

        // The second Load clears the persistent folder, so the check at the end only sees what
        // this half downloads.
        TestGame.Load();
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        DialogText();
        Click("Refuse");
        Assert.True(EngineLoop.quit);
        Assert.False(File.Exists(Path.Combine(TestGame.Persistent, "Resources/Android/ui/new.txt")));
    }
}
