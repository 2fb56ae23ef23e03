/*
 * Drives NetMgr's TCP client against a loopback TcpListener that stands in for the app server,
 * running engine frames through TestGame.RunUntil so the client's per-frame work can happen. Each
 * test calls Connect, which also accepts the server-side socket into peer. Frame builds the wire
 * format that both sides use, and Read waits for bytes before it receives them. Lua and Handler
 * record incoming messages as "cmd:hex" strings so order and payload can be compared, and OnLog
 * collects log lines for Logged to search. Dispose releases and closes the NetMgr singleton and
 * stops the listener, so the next test starts from a fresh state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LuaHelper;
using ProtoBuf;
using UnityEngine;
using Xunit;

/// <summary>
/// Protobuf message for checking that Send writes a body the server side can deserialize with the
/// same field numbers.
/// </summary>
[ProtoContract]
public class TcpTestMsg
{
    [ProtoMember(1)] public int Id;
    [ProtoMember(2)] public string Name;
}

/// <summary>NetMgr against a loopback TcpListener that plays the app server.</summary>
public class TcpTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which Connect reads back from LocalEndpoint.
    /// </summary>
    private readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);
    private Socket peer;
    /// <summary>
    /// OnLog and Logged both take the lock on this list, so the log callback can append while a
    /// test searches it.
    /// </summary>
    private readonly List<string> logs = new List<string>();
    /// <summary>
    /// Lua listener calls in arrival order. For example, cmd 101 with body 7,8 becomes "101:07-08",
    /// and an empty body gives "102:".
    /// </summary>
    private readonly List<string> got = new List<string>();

    public TcpTests()
    {
        // xunit builds a new instance per test, so each test gets a reset persistent folder, empty
        // prefs and a newly loaded start scene.
        TestGame.Load();
        Application.logMessageReceived += OnLog;
        server.Start();
    }

    public void Dispose()
    {
        // Both calls act on the shared singleton, which outlives this instance, so connection
        // state from one test cannot reach the next.
        NetMgr.Inst.Release();
        NetMgr.Inst.Close();
        Application.logMessageReceived -= OnLog;
        if (peer != null)
            peer.Close();
        server.Stop();
    }

    private void OnLog(string text, string stack, LogType type) { lock (logs) logs.Add(type + ": " + text); }
    private bool Logged(string text) { lock (logs) return logs.Any(l => l.Contains(text)); }
    /// <summary>
    /// BitConverter.ToString gives hyphenated hex, and an empty string for an empty body.
    /// </summary>
    private void Lua(int cmd, LuaStringBuffer buf) { got.Add(cmd + ":" + BitConverter.ToString(buf.buffer)); }

    private void Connect()
    {
        // Connect has to report success synchronously. The listener's backlog holds the connection
        // until AcceptSocket takes it.
        Assert.True(NetMgr.Inst.Connect("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port));
        peer = server.AcceptSocket();
        peer.NoDelay = true;
        // NoDelay sends the small test frames at once. The 5000 ms timeout makes a blocking
        // Receive fail instead of hanging when the game sends nothing.
        peer.ReceiveTimeout = 5000;
    }

    /// <summary>Length (3 header bytes after it plus the body), 0, cmd, body; little-endian.</summary>
    private static byte[] Frame(int cmd, params byte[] body)
    {
        // len counts the zero byte and the two cmd bytes plus the body. For example, Frame(201, 1,
        // 2, 3) has len 6 and gives 06 00 00 C9 00 01 02 03.
        int len = body.Length + 3;
        return new byte[] { (byte)len, (byte)(len >> 8), 0, (byte)cmd, (byte)(cmd >> 8) }.Concat(body).ToArray();
    }

    /// <summary>Runs frames until the server has n bytes from the game, then reads them.</summary>
    private byte[] Read(int n)
    {
        // Frames must run while polling, because the client's sending happens inside frame work.
        Assert.True(TestGame.RunUntil(() => peer.Available >= n));
        byte[] buf = new byte[n];
        // Available >= n guarantees that one Receive returns all n bytes.
        Assert.Equal(n, peer.Receive(buf));
        return buf;
    }

    [Fact]
    public void RoundTripThroughFrames()
    {
        Connect();
        NetMgr.Inst.AddListener(101, (Action<int, LuaStringBuffer>)Lua);
        NetMgr.Inst.AddListener(102, (Action<int, LuaStringBuffer>)Lua);
        byte[] a = Frame(201, 1, 2, 3), b = Frame(202, 4);
        NetMgr.Inst.SendByte(TestGame.Stream(a));
        NetMgr.Inst.SendByte(TestGame.Stream(b));
        // SendByte passes already-framed bytes through unchanged, and two calls arrive back to
        // back in call order.
        Assert.Equal(a.Concat(b).ToArray(), Read(a.Length + b.Length));
        NetMgr.Inst.Send(301, new TcpTestMsg { Id = 42, Name = "hero" });
        byte[] head = Read(5);
        // Little-endian length. The body is len minus the 3 header bytes.
        int len = head[0] | head[1] << 8;
        // 301 is 0x012D, so the header ends 00 2D 01.
        Assert.Equal(new byte[] { 0, 301 & 0xff, 301 >> 8 }, head.Skip(2).ToArray());
        TcpTestMsg msg = Serializer.Deserialize<TcpTestMsg>(new MemoryStream(Read(len - 3)));
        Assert.Equal(42, msg.Id);
        Assert.Equal("hero", msg.Name);
        Assert.Equal(0, peer.Available);
        // Two frames arrive in one segment, and the client must split them.
        peer.Send(Frame(101, 7, 8).Concat(Frame(102)).ToArray());
        Assert.True(TestGame.RunUntil(() => got.Count == 2));
        Assert.Equal(new[] { "101:07-08", "102:" }, got);
        NetMgr.Inst.RemoveListener(101, (Action<int, LuaStringBuffer>)Lua);
        peer.Send(Frame(101, 9));
        // After RemoveListener, cmd 101 is only logged, and got stays at two entries.
        Assert.True(TestGame.RunUntil(() => Logged("收到没有注册处理函数的消息101")));
        Assert.Equal(2, got.Count);
        // 10062 goes out synchronously, without a frame.
        byte[] close = Frame(10062, 1);
        // The send is synchronous, so a blocking Receive right after it works without running any
        // frames.
        NetMgr.Inst.SendCloseProtol10062(TestGame.Stream(close));
        byte[] buf = new byte[close.Length];
        Assert.Equal(close.Length, peer.Receive(buf));
        Assert.Equal(close, buf);
        // Release, then a new connection works from a clean state.
        NetMgr.Inst.SendByte(TestGame.Stream(a));
        // Frame a is still queued when Release runs. Read(b.Length) returning exactly b later
        // shows that a is not sent on the new connection.
        NetMgr.Inst.Release();
        Assert.False(NetMgr.Inst.Connected());
        peer.Close();
        Connect();
        NetMgr.Inst.SendByte(TestGame.Stream(b));
        Assert.Equal(b, Read(b.Length));
        // The cmd 102 listener survives Release and the reconnect.
        peer.Send(Frame(102, 5));
        Assert.True(TestGame.RunUntil(() => got.Count == 3));
        Assert.Equal("102:05", got[2]);
    }

    [Fact]
    public void FramingRules()
    {
        Connect();
        NetMgr.Inst.AddListener(101, (Action<int, LuaStringBuffer>)Lua);
        byte[] frame = Frame(101, 1, 2, 3, 4);
        // Split inside the header, then inside the body.
        foreach (int cut in new[] { 3, 7 })
        {
            got.Clear();
            peer.Send(frame.Take(cut).ToArray());
            Stopwatch sw = Stopwatch.StartNew();
            // About 200 ms of frames, long enough for a client that dispatched a partial frame to
            // show it in got.
            TestGame.RunUntil(() => sw.ElapsedMilliseconds > 200);
            Assert.Empty(got);
            peer.Send(frame.Skip(cut).ToArray());
            Assert.True(TestGame.RunUntil(() => got.Count == 1));
            Assert.Equal("101:01-02-03-04", got[0]);
        }
        got.Clear();
        // A length of 2 is shorter than the 3 header bytes. After the invalid length is logged,
        // the next well-formed frame must still reach the listener.
        peer.Send(new byte[] { 2, 0, 0, 101, 0, 6 });
        Assert.True(TestGame.RunUntil(() => Logged("Invalid package length 2 cmd 101")));
        peer.Send(Frame(101, 5));
        Assert.True(TestGame.RunUntil(() => got.Count == 1));
        Assert.Equal("101:05", got[0]);
    }

    /// <summary>
    /// Records OnReceive calls in the same "cmd:hex" form as Lua.
    /// </summary>
    private class Handler : ISocketHandler
    {
        public List<string> got = new List<string>();
        public void OnReceive(int cmd, byte[] data) { got.Add(cmd + ":" + BitConverter.ToString(data)); }
    }

    [Fact]
    public void HandlerTakesCmdWithoutLuaListener()
    {
        Connect();
        Handler handler = new Handler();
        NetMgr.Inst.RegisterListener(401, handler);
        NetMgr.Inst.RegisterListener(402, handler);
        // cmd 402 has both a handler and a Lua listener, and only the Lua listener receives it.
        // cmd 401 has only the handler, which receives it.
        NetMgr.Inst.AddListener(402, (Action<int, LuaStringBuffer>)Lua);
        peer.Send(Frame(402, 2).Concat(Frame(401, 1)).ToArray());
        Assert.True(TestGame.RunUntil(() => handler.got.Count == 1));
        Assert.Equal("401:01", handler.got[0]);
        Assert.Equal(new[] { "402:02" }, got);
        // Neither cmd is reported as having no listener.
        Assert.False(Logged("收到没有注册处理函数的消息"));
    }

    [Fact]
    public void ServerClosesItsSide()
    {
        Connect();
        Assert.True(NetMgr.Inst.Connected());
        // Shutting down the send side gives the client end-of-stream, which must clear Connected.
        peer.Shutdown(SocketShutdown.Send);
        Assert.True(TestGame.RunUntil(() => !NetMgr.Inst.Connected()));
        int frame = Time.frameCount;
        Assert.True(TestGame.RunUntil(() => Time.frameCount >= frame + 20));
        PackStream ps = TestGame.Stream(Frame(201, 1));
        NetMgr.Inst.SendByte(ps);
        // On a closed connection, SendByte still empties the stream even though nothing is sent.
        Assert.Equal(0, ps.Length);
        TestGame.RunUntil(() => Time.frameCount >= frame + 40);
        // The game shut its side down without sending anything.
        Assert.Equal(0, peer.Receive(new byte[16]));
        Assert.False(NetMgr.Inst.Connected());
    }

    [Fact]
    public void ConnectFailsWhereNothingListens()
    {
        Stopwatch sw = Stopwatch.StartNew();
        // A refused loopback connect must return false well inside 3 seconds.
        Assert.False(NetMgr.Inst.Connect("127.0.0.1", TestGame.FreeTcpPort()));
        Assert.True(sw.ElapsedMilliseconds < 3000);
        Assert.False(NetMgr.Inst.Connected());
        // The error log does not appear inside Connect. It appears only after the next engine
        // frame runs.
        Assert.False(Logged("链接异常，请重试"));
        EngineLoop.Frame(0.02f);
        Assert.True(Logged("链接异常，请重试"));
        // BeginConnect itself throws: an IPv6 address on the IPv4 socket.
        Assert.False(NetMgr.Inst.Connect("::1", TestGame.FreeTcpPort()));
    }
}
