/*
 * Tests the game's device-facing scripts by running them on the engine loop in the stubs folder.
 * Each test sets touches, keyboard text, acceleration or files, advances EngineLoop frames, and
 * then checks what the scripts logged, stored, recorded as Android calls, sent to the native iOS
 * side or handed to Lua. The constructor loads the test game and subscribes to the log event, so
 * tests can assert exact log lines. Dispose unsubscribes and resets the static state the tests
 * change (the Lua callbacks, input, keyboard, recorded Java calls and the quit flag), because that
 * state outlives each test instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using LuaInterface;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The device side: frame ticks, touch pad, keyboard, screenshots, Android and iOS bridges.</summary>
public class DeviceTests : IDisposable
{
    /// <summary>
    /// Reads the latest call made to the native iOS side from a symbol exported by the process
    /// itself. The iOS test compares this text with the call it expects.
    /// </summary>
    [DllImport("__Internal")]
    static extern IntPtr IosLastCall();

    /// <summary>
    /// Each entry is "Type: text", such as "Log: ..." or "Error: ...", which is the form the
    /// assertions match exactly.
    /// </summary>
    readonly List<string> logs = new List<string>();

    public DeviceTests()
    {
        TestGame.Load();
        Application.logMessageReceived += OnLog;
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        foreach (string name in new[] { "xiangCeEditCallBack", "PlatformCallBack", "PlatformTokenBack" })
            LuaScriptMgr.Instance.RegisterFunction(name, null);
        Input.touches = new Touch[0];
        Input.acceleration = Vector3.zero;
        TouchScreenKeyboard.current = null;
        AndroidJavaObject.calls.Clear();
        EngineLoop.quit = false;
    }

    void OnLog(string text, string stack, LogType type) { logs.Add(type + ": " + text); }

    static string LastIosCall() { return Marshal.PtrToStringAnsi(IosLastCall()); }

    /// <summary>
    /// Builds the touch array from (finger, x, y) tuples. With no arguments, touchCount is 0, which
    /// stands for every finger being lifted.
    /// </summary>
    static Touch[] Touches(params (int finger, float x, float y)[] points) =>
        Array.ConvertAll(points, p => new Touch { fingerId = p.finger, position = new Vector2(p.x, p.y) });

    /// <summary>
    /// Advances n frames of a fixed 0.02 seconds each, so each call runs Start, the update phases
    /// and the coroutines n times.
    /// </summary>
    static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Frame(0.02f); }

    /// <summary>
    /// A single object can be registered in any tick list. Each tick appends "name count deltaTime"
    /// so the test can check the order and the arguments.
    /// </summary>
    class Recorder : ITick, IRenderTick
    {
        readonly List<string> log;
        readonly string name;
        public Recorder(List<string> log, string name) { this.log = log; this.name = name; }
        public void Update(int count, float deltaTime) { log.Add(name + " " + count + " " + deltaTime); }
    }

    [Fact]
    public void TickMgr_TicksEachListInItsPhaseOnceAndStopsOnRemove()
    {
        List<string> log = new List<string>();
        Recorder fixedTick = new Recorder(log, "fixed"), renderTick = new Recorder(log, "render"), lateTick = new Recorder(log, "late");
        TickMgr mgr = TickMgr.Inst;
        // Each recorder is added twice, yet each is logged once a frame, so a repeated add does
        // not create a second entry.
        for (int i = 0; i < 2; i++)
        {
            mgr.AddTick(fixedTick);
            mgr.AddRenderTick(renderTick);
            mgr.AddLateUpdate(lateTick);
        }
        EngineLoop.Frame(0.05f);
        // The order fixed, render, late follows FixedUpdate, Update and LateUpdate. The fixed list
        // gets Time.fixedDeltaTime (0.02) instead of the frame's 0.05, the render list gets the
        // frame's own delta, and the late list gets 0.
        Assert.Equal(new[] { "fixed 1 " + 0.02f, "render 2 " + 0.05f, "late 1 0" }, log);
        log.Clear();
        EngineLoop.Frame(0.01f);
        Assert.Equal(new[] { "fixed 1 " + 0.02f, "render 0 " + 0.01f, "late 1 0" }, log);

        log.Clear();
        mgr.RemoveTick(fixedTick);
        mgr.RemoveRenderTick(renderTick);
        // After the removals, only the late list still ticks.
        EngineLoop.Frame(0.05f);
        Assert.Equal(new[] { "late 1 0" }, log);
    }

    [Fact]
    public void StickController_FollowsTheLeftFingerAndResetsOnLift()
    {
        GameObject pad = new GameObject("Pad", typeof(RectTransform));
        pad.transform.SetParent(GameObject.Find("Canvas").transform);
        pad.transform.localPosition = new Vector3(100, 50, 0);
        GameObject area = new GameObject("Stick", typeof(RectTransform), typeof(Image));
        area.transform.SetParent(pad.transform);
        GameObject button = new GameObject("Stick_Button", typeof(RectTransform), typeof(Image));
        button.transform.SetParent(area.transform);
        StickController stick = pad.AddComponent<StickController>();

        // A lone finger at x 1000, on the right of the 1280-wide screen, does not place the pad.
        Input.touches = Touches((4, 1000, 300));
        Frames(1);
        Assert.Equal(Vector3.zero, area.transform.localPosition);

        Input.touches = Touches((3, 300, 250), (4, 1000, 300));
        Frames(1);
        Vector3 first = new Vector3(200, 200, 0);
        // The expected (200, 200) is the touch (300, 250) less the pad's local (100, 50). The
        // image becomes fully opaque while the stick is held.
        Assert.Equal(first, area.transform.localPosition);
        Assert.Equal(1f, area.GetComponent<Image>().color.a);
        Assert.Equal((0f, 0f), (stick.x, stick.y));

        // Within maxbianjie (30): the offset over it; the pad stays.
        Input.touches = Touches((3, 315, 250));
        Frames(1);
        Assert.Equal((0.5f, 0f), (stick.x, stick.y));
        Assert.Equal(new Vector3(15, 0, 0), button.transform.localPosition);
        Assert.Equal(first, area.transform.localPosition);

        // 100 away along (0.8, 0.6): the direction, the button at the rim, the pad 10 (followRange) along.
        Input.touches = Touches((3, 380, 310));
        Frames(1);
        // The touch moved (80, 60) from where it went down, a length of 100. The rim at 30 along
        // (0.8, 0.6) gives (24, 18), and 10 along gives the pad's shift of (8, 6).
        Assert.Equal((0.8, 0.6), (Math.Round(stick.x, 4), Math.Round(stick.y, 4)));
        Assert.Equal(new Vector3(24, 18, 0), button.transform.localPosition);
        Assert.Equal(first + new Vector3(8, 6, 0), area.transform.localPosition);

        // On lift, the output returns to zero, both images drop to alpha 0.5 and both positions
        // reset.
        Input.touches = Touches();
        Frames(1);
        Assert.Equal((0f, 0f), (stick.x, stick.y));
        Assert.Equal((0.5f, 0.5f), (area.GetComponent<Image>().color.a, button.GetComponent<Image>().color.a));
        Assert.Equal((Vector3.zero, Vector3.zero), (area.transform.localPosition, button.transform.localPosition));
    }

    [Fact]
    public void Input_KeyboardTypingIsShownAndSavedWhenDone_AccelerationAndFirstTouchAreRead()
    {
        InputController input = new GameObject("Chat").AddComponent<InputController>();
        input.OnClickDuihua();
        TouchScreenKeyboard keyboard = TouchScreenKeyboard.current;
        Assert.NotNull(keyboard);
        keyboard.text = "你好 hello";
        // The typed text reaches inputStr on the next frame. It is saved to PlayerPrefs only after
        // the keyboard reports done.
        Frames(1);
        Assert.Equal("你好 hello", input.inputStr);
        Assert.Equal(string.Empty, PlayerPrefs.GetString("GameChatInfo"));
        keyboard.done = true;
        Frames(1);
        Assert.Equal("你好 hello", PlayerPrefs.GetString("GameChatInfo"));

        Input.acceleration = new Vector3(0.1f, -0.9f, 0.2f);
        Assert.Equal(new Vector3(0.1f, -0.9f, 0.2f), InputUtil.GravityInduct());
        // With no touches, GetMousePos gives Vector3.back, (0, 0, -1). With touches, it gives the
        // first touch's position with z 0, and the second finger is ignored.
        Assert.Equal(Vector3.back, InputUtil.GetMousePos());
        Input.touches = Touches((1, 12, 34), (2, 56, 78));
        Assert.Equal(new Vector3(12, 34, 0), InputUtil.GetMousePos());
    }

    [Fact]
    public void ScreenshotsMgr_CapturesAJpegAtTheEndOfTheFrame_DeletesAndShares()
    {
        string shot = Path.Combine(TestGame.Persistent, "jietu.png");
        ScreenshotsMgr.Inst.StartCapScreenshot();
        // The capture waits for the end of the frame, so the file exists only after one frame has
        // run. It starts with the JPEG start marker FF D8.
        Assert.False(File.Exists(shot));
        Frames(1);
        byte[] jpg = File.ReadAllBytes(shot);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { jpg[0], jpg[1] });
        int at = 2; // walk the segments to the SOF: FF Cn, length, precision, height, width
        // This skips each segment that is not a SOF0 to SOF3 frame header. A skip is the two
        // marker bytes plus the big-endian length, and that length counts its own two bytes.
        while (jpg[at] == 0xFF && (jpg[at + 1] < 0xC0 || jpg[at + 1] > 0xC3))
            at += 2 + (jpg[at + 2] << 8 | jpg[at + 3]);
        Assert.Equal(0xFF, jpg[at]);
        // In the SOF header, the marker (2 bytes), length (2) and precision (1) come first, so the
        // height is at +5 and +6 and the width at +7 and +8. Both must equal the screen size, 1280
        // by 720 by default.
        Assert.Equal((Screen.width, Screen.height), (jpg[at + 7] << 8 | jpg[at + 8], jpg[at + 5] << 8 | jpg[at + 6]));

        logs.Clear();
        ScreenshotsMgr.Inst.DesShot(shot);
        Assert.False(File.Exists(shot));
        Assert.Empty(logs);
        // A first delete is silent. Deleting the same path again logs exactly one Log-level line.
        ScreenshotsMgr.Inst.DesShot(shot);
        Assert.Equal(new[] { "Log: 删除路径不存在" }, logs);

        // Sharing waits for the file, here the next capture.
        int shared = 0;
        ScreenshotsMgr.Inst.StartShare(shot, () => shared++);
        // With no file, three frames give no callback. After a new capture, three frames deliver
        // it exactly once.
        Frames(3);
        Assert.Equal(0, shared);
        ScreenshotsMgr.Inst.StartCapScreenshot();
        Frames(3);
        Assert.Equal(1, shared);
    }

    [Fact]
    public void ScreenshotsMgr_SetTouxiangHandsTheLoadedImageToLua()
    {
        List<Texture> received = new List<Texture>();
        LuaScriptMgr.Instance.RegisterFunction("xiangCeEditCallBack", new Action<Texture>(received.Add));
        ScreenshotsMgr.Inst.SetTouxiang("head.png");
        Frames(3);
        Assert.Empty(received);
        File.WriteAllBytes(Path.Combine(TestGame.Persistent, "head.png"), new byte[] { 1, 2, 3 });
        Assert.True(TestGame.RunUntil(() => received.Count > 0));
        Assert.Equal("head", Assert.Single(received).name);

        // Without the Lua function the image is still loaded, then dropped.
        LuaScriptMgr.Instance.RegisterFunction("xiangCeEditCallBack", null);
        File.WriteAllBytes(Path.Combine(TestGame.Persistent, "head2.png"), new byte[] { 1 });
        ScreenshotsMgr.Inst.SetTouxiang("head2.png");
        // The test waits for the stored-image log line for head2. The count stays at one because
        // nothing reaches Lua, and no error may be logged.
        Assert.True(TestGame.RunUntil(() => logs.Contains("Log: 储存好了头像head2")));
        Assert.Single(received);
        Assert.DoesNotContain(logs, l => l.StartsWith("Error"));
    }

    [Fact]
    public void SDKMgr_CallsTheActivityMethods()
    {
        AndroidJavaObject.calls.Clear();
        SDKMgr sdk = SDKMgr.Inst;
        sdk.StartLocationServer(); sdk.StopLocationServer(); sdk.ShowSystemTip("t", "c"); sdk.SendToken(); sdk.OpenPhoto();
        // 16 scene and type pairs are sent, but only scenes 0 and 1 with types 0 and 2 produce
        // calls. Scene 0 maps to the Friendster methods and scene 1 to the Friend methods, and
        // type 2 adds the description. The "currentActivity." prefix comes from GetStatic naming
        // the object after the field.
        foreach (int scene in new[] { -1, 0, 1, 2 })
            foreach (int type in new[] { 0, 1, 2, 3 })
                sdk.Friendster(scene, type, "s" + scene + type, "d");
        Assert.Equal(new[]
        {
            "currentActivity.StartLocationServer()", "currentActivity.StopLocationServer()",
            "currentActivity.ShowDialog(t, c)", "currentActivity.SendToken()", "currentActivity.TakePhoto(takeSave)",
            "currentActivity.OnClickSendReqFriendster(s00)", "currentActivity.SendReqFriendsterUrl(s02, d)",
            "currentActivity.OnClickSendReqFriend(s10)", "currentActivity.SendReqFriendUrl(s12, d)",
        }, AndroidJavaObject.calls);
    }

    [Fact]
    public void IosMgr_ReachesTheNativeSideAndPassesItsMessagesToLua()
    {
        IosMgr ios = GameObject.Find("IosMgr").GetComponent<IosMgr>();
        foreach ((Action call, string sent) in new (Action, string)[] {
            (ios.StartLocationServer, "IosStartLocationServer()"), (ios.StopLocationServer, "IosStopLocationServer()"),
            (IosMgr.TokenRegister, "registerToken()"), (ios.ChoosePhoto, "IosChoosePhoto()"),
            (() => ios.ShareContent(1, 2, "http://a.b/c?d=1", "desc text"), "ShareByIos(1, 2, http://a.b/c?d=1, desc text)") })
        {
            call();
            // Each method must leave exactly this text as the latest native call, with
            // ShareContent's arguments joined by ", ".
            Assert.Equal(sent, LastIosCall());
        }

        // From the phone: on to the Lua functions when the scripts define them.
        List<string> got = new List<string>();
        LuaScriptMgr.Instance.RegisterFunction("PlatformCallBack", new Action<string>(s => got.Add("cb " + s)));
        LuaScriptMgr.Instance.RegisterFunction("PlatformTokenBack", new Action<string>(s => got.Add("token " + s)));
        ios.IosCallback("location|1.5|2.5");
        ios.StoreDeviceToken("abc123");
        Assert.Equal(new[] { "cb location|1.5|2.5", "token abc123" }, got);
        Assert.Equal("abc123", ios.deviceToken);
        LuaScriptMgr.Instance.RegisterFunction("PlatformCallBack", null);
        LuaScriptMgr.Instance.RegisterFunction("PlatformTokenBack", null);
        // With the Lua functions unregistered, messages are dropped without any log line. The
        // device token is still stored.
        ios.IosCallback("again");
        ios.StoreDeviceToken("def456");
        Assert.Equal(2, got.Count);
        Assert.Equal("def456", ios.deviceToken);
        Assert.Empty(logs);
    }

    [Fact]
    public void PlatFormMgr_QuitsUnlessReconnecting()
    {
        // Passing true (reconnecting) must not set the quit flag. Passing false goes through
        // Application.Quit, which sets it.
        PlatFormMgr.Inst.QuitProgram(true);
        Assert.False(EngineLoop.quit);
        PlatFormMgr.Inst.QuitProgram(false);
        Assert.True(EngineLoop.quit);
    }

    [Fact]
    public void MathUtil_GetTrigNumLogsAnErrorAndGivesOneOutOfRange()
    {
        // 1 gives 0 without logging. 1.5 and -2 each give 1 and log one error, so two errors are
        // expected.
        Assert.Equal(0f, MathUtil.GetTrigNum(1f));
        Assert.Empty(logs);
        Assert.Equal(1f, MathUtil.GetTrigNum(1.5f));
        Assert.Equal(1f, MathUtil.GetTrigNum(-2f));
        Assert.Equal(new[] { "Error: Wrong num pass to GetTrigNum", "Error: Wrong num pass to GetTrigNum" }, logs);
    }
}
