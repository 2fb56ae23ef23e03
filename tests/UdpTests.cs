using System;
using System.Net;
using System.Net.Sockets;
using LuaHelper;
using LumiSoft.Net.STUN.Client;
using Xunit;

/// <summary>
/// UDP 打洞：经 NetMgr 对本机 coturn（127.0.0.1:3478，另有 127.0.0.2:3479）探测，和本机的 UdpClient 对端收发
/// </summary>
public class UdpTests : IDisposable
{
    /// <summary>
    /// Bound to an OS-chosen loopback port, which the constructor reads into peerPort.
    /// </summary>
    private UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    private int peerPort;
    /// <summary>
    /// -1 means the PrepareUDP callback has not run yet.
    /// </summary>
    private int result = -1;
    private STUN_NetType natType;
    private string publicAddr;
    private int publicPort, localPort;

    public UdpTests()
    {
        TestGame.Load();
        peerPort = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
        // With a timeout, a missing datagram throws SocketException instead of hanging.
        peer.Client.ReceiveTimeout = 3000;
    }

    public void Dispose()
    {
        NetMgr.Inst.UDPDisconnect();
        NetMgr.Inst.Close();
        peer.Close();
    }

    private void Prepare(int stunPort)
    {
        NetMgr.Inst.PrepareUDP((r, type, pa, pp, la, lp) =>
        {
            result = r;
            natType = type;
            publicAddr = pa;
            publicPort = pp;
            localPort = lp;
        }, "127.0.0.1", stunPort);
        Assert.True(TestGame.RunUntil(() => result >= 0));
    }

    private void AddPeer(int id, int port)
    {
        NetMgr.Inst.AddClientInfo(id, 2, STUN_NetType.OpenInternet, 127, 0, 0, 1, port, 127, 0, 0, 1, port, port);
    }

    [Fact]
    public void PrepareFindsOpenInternet()
    {
        Prepare(3478);
        Assert.Equal(1, result);
        Assert.Equal(STUN_NetType.OpenInternet, natType);
        Assert.Equal("127.0.0.1", publicAddr);
        Assert.Equal(localPort, publicPort);
    }

    [Fact]
    public void SendsToAndReceivesFromPeer()
    {
        Prepare(3478);
        NetMgr.Inst.SetNeedHolePunching(true);
        AddPeer(7, peerPort);
        byte[] body = null;
        NetMgr.Inst.AddListener(15001, (Action<int, LuaStringBuffer>)((cmd, buf) => body = buf.buffer));

        NetMgr.Inst.UDPSend(7, TestGame.Stream(1, 2, 3, 4));
        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
        // UDPSend sends the stream's bytes with no frame header added.
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, peer.Receive(ref from));
        // The datagram comes from the local port that Prepare reported.
        Assert.Equal(localPort, from.Port);

        // 一帧：长度 6（其后3字节头加3字节包体）、0、cmd 15001 低字节在前、包体
        byte[] frame = { 6, 0, 0, 15001 & 0xff, 15001 >> 8, 9, 8, 7 };
        // Sent back to the game's socket. 15001 is 0x3A99, so the cmd bytes are 99 3A.
        peer.Send(frame, frame.Length, from);
        Assert.True(TestGame.RunUntil(() => body != null));
        Assert.Equal(new byte[] { 9, 8, 7 }, body);

        // 关闭打洞后不再发送
        NetMgr.Inst.SetNeedHolePunching(false);
        NetMgr.Inst.UDPSend(7, TestGame.Stream(5));
        peer.Client.ReceiveTimeout = 300;
        // No datagram arrives within 300 ms, so Receive throws.
        Assert.Throws<SocketException>(() => peer.Receive(ref from));
    }

    [Fact]
    public void GuessesPortUntilStopped()
    {
        Prepare(3478);
        NetMgr.Inst.SetNeedHolePunching(true);
        // The registered port is wrong, so only guessing can reach the real peer.
        AddPeer(8, peerPort + 100);   // 公网端口未知
        byte[] body = null;
        NetMgr.Inst.AddListener(15002, (Action<int, LuaStringBuffer>)((cmd, buf) => body = buf.buffer));

        // The range peerPort-5 to peerPort+5 includes the peer's real port.
        NetMgr.Inst.UnidirectionGuessTargetPort(8, TestGame.Stream(4, 5, 6), 0, 2, peerPort - 5, peerPort + 5);
        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
        Assert.Equal(new byte[] { 4, 5, 6 }, peer.Receive(ref from));

        // 对端回包：到达 Lua，猜测随之结束
        byte[] frame = { 4, 0, 0, 15002 & 0xff, 15002 >> 8, 1 };
        // Length 4 covers 3 header bytes plus a 1-byte body.
        peer.Send(frame, frame.Length, from);
        Assert.True(TestGame.RunUntil(() => body != null));
        NetMgr.Inst.StopGuessTargetPort(8);
        peer.Client.ReceiveTimeout = 300;
        // Drains datagrams the guessing sent before it stopped, then expects silence.
        while (peer.Available > 0)
            peer.Receive(ref from);
        Assert.Throws<SocketException>(() => peer.Receive(ref from));

        int gotFrom = 0, gotPeer = 0;
        // The callback runs synchronously with the two ids that were passed in.
        NetMgr.Inst.OneDirectPunchingOK(3, 8, (f, s) => { gotFrom = f; gotPeer = s; });
        Assert.Equal(3, gotFrom);
        Assert.Equal(8, gotPeer);
    }

    [Fact]
    public void NoServerIsUdpBlocked()
    {
        UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The socket is closed again, so the STUN probe to this port gets no answer.
        int deadPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        probe.Close();
        Prepare(deadPort);
        Assert.Equal(STUN_NetType.UdpBlocked, natType);
    }
}
