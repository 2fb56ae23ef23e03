/*
 * Binds one UDP socket to a port chosen by the OS, then runs STUN Binding tests on a background
 * thread to classify the NAT and learn the public and local endpoints. The same socket is then
 * used to exchange framed messages with peers and to send bursts of packets across a port range
 * toward peers behind symmetric NATs. The receive thread started by StartReceive waits on
 * stunDone, so it never takes the test's replies. Peers must first be registered with
 * AddClientInfo; a datagram from a registered peer records its source as heardEP and stops
 * guessing toward it. Dispose stops the guessing threads, waits briefly for the receiver and
 * closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LumiSoft.Net.STUN.Client
{
    /// <summary>
    /// NAT类型（RFC 3489）
    /// </summary>
    public enum STUN_NetType
    {
        UdpBlocked,
        OpenInternet,
        SymmetricUdpFirewall,
        FullCone,
        RestrictedCone,
        PortRestrictedCone,
        Symmetric
    }

    public delegate void NTGCallBack(int result, STUN_NetType netType, string publicAddr, int publicPort, string localAddr, int localPort);

    /// <summary>
    /// Called by OneDirectPunchingOK, on the caller's thread, after guessing toward symmetricUserID
    /// has been stopped and its threads joined.
    /// </summary>
    public delegate void RAPCallBack(int fromUserID, int symmetricUserID);

    /// <summary>
    /// UDP 打洞：一个 UDP socket，先按 RFC 3489 探测 NAT 类型，再用它与对端收发包、向对称 NAT 猜端口
    /// </summary>
    public class STUN_Client : IDisposable
    {
        // 对端信息，每个用户一条
        private class ClientInfo
        {
            public int userID;
            public STUN_NetType netType;
            public IPEndPoint publicEP;
            /// <summary>
            /// localEP is null when the given local address does not parse; publicEP is always set,
            /// which RememberSender and SendPackage rely on.
            /// </summary>
            public IPEndPoint localEP;
            /// <summary>
            /// With guessing strategy 1, the first round starts at the port just above this value.
            /// </summary>
            public int lastMappingPort;
            public IPEndPoint heardEP;  // 最近收到该对端数据的地址，之后发往这里
        }

        // 向一个对端猜端口的一组线程
        private class GuessTask
        {
            /// <summary>
            /// Volatile because one thread sets it while the guessing threads read it without a
            /// lock.
            /// </summary>
            public volatile bool stop;
            public List<Thread> threads = new List<Thread>();
        }

        // Binding Response 中的地址
        private class StunResult
        {
            /// <summary>
            /// mappedEP is never null in a returned result, because ParseResponse rejects responses
            /// without it; changedEP may be null.
            /// </summary>
            public IPEndPoint mappedEP;
            public IPEndPoint changedEP;
        }

        private static readonly int[] RETRY_WAITS = { 100, 200, 400, 800 };   // 每次发请求后等待（毫秒），一个测试约1.5秒
        private const int GUESS_ROUND_SLEEP = 50;                            // 猜端口每轮间隔（毫秒）

        /// <summary>
        /// Guards the NAT results, isInitialized and exceptionInfo, which the test thread writes
        /// and SendPackage reads; clients and guessTasks are locked on themselves instead.
        /// </summary>
        public object syncObj = new object();
        /// <summary>
        /// Becomes true on both success and failure; exceptionInfo stays null on success.
        /// </summary>
        public bool isInitialized;
        public string exceptionInfo;
        public STUN_NetType netType;
        public string publicAddr;
        public int publicPort;
        public string localAddr;
        public int localPort;

        /// <summary>
        /// Null when creation or binding failed; in that case the NAT test never starts, and the
        /// receive, send and guess methods return early.
        /// </summary>
        private Socket socket;
        private IPEndPoint serverEP;
        /// <summary>
        /// Set during Classify so that OnDatagram can also drop late STUN replies from the
        /// alternate server.
        /// </summary>
        private IPEndPoint changedServerEP;
        /// <summary>
        /// Volatile because the background loops and Transact read it on every pass to know when to
        /// exit.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Manual reset, so once set by success or failure, every later WaitOne returns at once.
        /// </summary>
        private ManualResetEvent stunDone = new ManualResetEvent(false);
        private Thread receiveThread;
        /// <summary>
        /// Keyed by userID; AddClientInfo replaces any existing entry, which also clears its
        /// heardEP.
        /// </summary>
        private Dictionary<int, ClientInfo> clients = new Dictionary<int, ClientInfo>();
        /// <summary>
        /// At most one guessing task per user; starting a new one stops the old one first.
        /// </summary>
        private Dictionary<int, GuessTask> guessTasks = new Dictionary<int, GuessTask>();

        /// <summary>
        /// Returns at once; the results appear in the public fields when isInitialized becomes
        /// true.
        /// </summary>
        public STUN_Client(string stunServerAddr, int stunServerPort)
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            }
            catch (Exception e)
            {
                socket = null;
                Fail(e);
                return;
            }
            // A background thread, so a test still in progress does not keep the process alive.
            Thread t = new Thread(() => RunNatTest(stunServerAddr, stunServerPort));
            t.IsBackground = true;
            t.Start();
        }

        // 后台线程：解析服务器地址，Test I 后按 RFC 3489 判断 NAT 类型
        private void RunNatTest(string host, int port)
        {
            try
            {
                // Only an IPv4 address fits the IPv4 socket; if the host resolves to no IPv4
                // address, the exception ends the test through Fail.
                IPAddress serverIP = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
                if (serverIP == null)
                    throw new Exception("No IPv4 address for STUN server " + host);
                serverEP = new IPEndPoint(serverIP, port);
                // 本机访问服务器所用的地址：临时 socket connect 后读 LocalEndPoint；端口为打洞 socket 的端口
                IPEndPoint localEP;
                // Connecting a UDP socket sends nothing; it only makes the OS choose the outgoing
                // interface, whose address Classify compares with the mapped address.
                using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    probe.Connect(serverEP);
                    localEP = new IPEndPoint(((IPEndPoint)probe.LocalEndPoint).Address, ((IPEndPoint)socket.LocalEndPoint).Port);
                }
                StunResult r1 = Transact(serverEP, false, false);   // Test I
                STUN_NetType type = r1 == null ? STUN_NetType.UdpBlocked : Classify(r1, localEP);
                // All results and isInitialized are written under one lock, so a reader holding
                // syncObj sees them together.
                lock (syncObj)
                {
                    netType = type;
                    if (r1 != null)
                    {
                        publicAddr = r1.mappedEP.Address.ToString();
                        publicPort = r1.mappedEP.Port;
                    }
                    localAddr = localEP.Address.ToString();
                    localPort = localEP.Port;
                    isInitialized = true;
                }
                stunDone.Set();
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        /// <summary>
        /// Checks run in this order: a mapped address equal to the local one means no NAT, and Test
        /// II tells open from firewalled; otherwise a Test II reply means full cone; otherwise a
        /// different mapping from the alternate server means symmetric; otherwise Test III
        /// separates restricted from port restricted. For example, mapped A:40000, Test II silent,
        /// the alternate server also sees A:40000, and Test III answers: RestrictedCone. Each
        /// silent test costs about 1.5 s.
        /// </summary>
        private STUN_NetType Classify(StunResult r1, IPEndPoint localEP)
        {
            // Stored before anything here can throw, so the filter in OnDatagram works even if
            // classification later fails.
            changedServerEP = r1.changedEP;
            bool answered2 = Transact(serverEP, true, true) != null;   // Test II：换 IP 和端口回复
            // IPEndPoint equality compares both address and port, so a NAT that keeps the address
            // but changes the port does not count as open.
            if (r1.mappedEP.Equals(localEP))
                return answered2 ? STUN_NetType.OpenInternet : STUN_NetType.SymmetricUdpFirewall;
            if (answered2)
                return STUN_NetType.FullCone;
            // The throws below reach the catch in RunNatTest and become a failure through Fail.
            if (r1.changedEP == null)
                throw new Exception("STUN server gave no CHANGED-ADDRESS");
            StunResult r1b = Transact(r1.changedEP, false, false);    // Test I 发往 CHANGED-ADDRESS
            if (r1b == null)
                throw new Exception("No answer from CHANGED-ADDRESS " + r1.changedEP);
            if (!r1b.mappedEP.Equals(r1.mappedEP))
                return STUN_NetType.Symmetric;
            // Test III：只换端口回复
            return Transact(serverEP, false, true) != null ? STUN_NetType.RestrictedCone : STUN_NetType.PortRestrictedCone;
        }

        /// <summary>
        /// Logging is skipped after Dispose, since closing the socket makes the test fail as
        /// expected; the state is still recorded and stunDone set, so the receive thread is
        /// released.
        /// </summary>
        private void Fail(Exception e)
        {
            if (!disposed)
                UnityEngine.Debug.LogWarning("STUN failed: " + e.Message);
            lock (syncObj)
            {
                exceptionInfo = e.Message;
                isInitialized = true;
            }
            stunDone.Set();
        }

        // 发 Binding Request，等同一事务ID的应答，超时重发；无应答返回 null
        private StunResult Transact(IPEndPoint server, bool changeIP, bool changePort)
        {
            // 20字节头：类型 0x0001、长度、16字节事务ID；可带 CHANGE-REQUEST(0x0003)
            byte[] request = new byte[changeIP || changePort ? 28 : 20];
            // Message type 0x0001 is big-endian, so only byte 1 is nonzero; byte 3 is the
            // attribute length, 0 or 8.
            request[1] = 0x01;
            request[3] = (byte)(request.Length - 20);
            // A fresh random ID for each transaction lets ParseResponse reject replies meant for
            // another test.
            Array.Copy(Guid.NewGuid().ToByteArray(), 0, request, 4, 16);
            if (request.Length == 28)
            {
                // CHANGE-REQUEST: type 0x0003, length 4, flags in the last byte. Test II sends
                // 0x06 (change IP and port), Test III sends 0x02 (change port only).
                request[21] = 0x03;
                request[23] = 4;
                request[27] = (byte)((changeIP ? 0x04 : 0) | (changePort ? 0x02 : 0));
            }
            byte[] buf = new byte[2048];
            foreach (int wait in RETRY_WAITS)
            {
                if (disposed)
                    throw new ObjectDisposedException("STUN_Client");
                // Every retry resends the same ID, so a reply to any earlier attempt is accepted.
                socket.SendTo(request, server);
                DateTime end = DateTime.UtcNow.AddMilliseconds(wait);
                int left;
                // Poll takes microseconds. A datagram that is not a matching response is read and
                // dropped, and the loop waits out the rest of this interval.
                while ((left = (int)(end - DateTime.UtcNow).TotalMilliseconds) > 0 && socket.Poll(left * 1000, SelectMode.SelectRead))
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        StunResult r = ParseResponse(buf, socket.ReceiveFrom(buf, ref from), request);
                        if (r != null)
                            return r;
                    }
                    catch (SocketException)
                    {
                        // Windows 上 ICMP 不可达会报 ConnectionReset，继续等
                    }
                }
            }
            return null;
        }

        // 解析 Binding Response（0x0101）：MAPPED-ADDRESS 0x0001、CHANGED-ADDRESS 0x0005
        private static StunResult ParseResponse(byte[] buf, int n, byte[] request)
        {
            // Accepts only a Binding Response (0x0101) whose bytes 4–19 equal the request's
            // transaction ID.
            if (n < 20 || buf[0] != 0x01 || buf[1] != 0x01)
                return null;
            for (int i = 4; i < 20; i++)
                if (buf[i] != request[i])
                    return null;
            StunResult r = new StunResult();
            // The declared length is trusted only up to the bytes received: a header claiming 100
            // bytes in a 60-byte datagram stops the scan at 60.
            int end = Math.Min(n, 20 + (buf[2] << 8 | buf[3]));
            for (int pos = 20; pos + 4 <= end; )
            {
                int type = buf[pos] << 8 | buf[pos + 1];
                int len = buf[pos + 2] << 8 | buf[pos + 3];
                pos += 4;
                // A truncated attribute ends the scan, and attributes already read are kept.
                if (pos + len > end)
                    break;
                if (type == 0x0001)
                    r.mappedEP = ReadAddress(buf, pos, len);
                else if (type == 0x0005)
                    r.changedEP = ReadAddress(buf, pos, len);
                // Values are padded to 4 bytes: a length of 5 advances 8, and a length of 8
                // advances 8.
                pos += (len + 3) & ~3;
            }
            // A response without a usable MAPPED-ADDRESS counts as no reply, so Transact keeps
            // waiting.
            return r.mappedEP == null ? null : r;
        }

        // 地址属性：1字节保留、1字节地址族（1 IPv4）、2字节端口、地址
        private static IPEndPoint ReadAddress(byte[] buf, int pos, int len)
        {
            // Family 1 reads 4 address bytes; any other family byte is read as 16 bytes. The port
            // is big-endian: 0x1F 0x90 gives 8080.
            int addrLen = buf[pos + 1] == 0x01 ? 4 : 16;
            if (len < 4 + addrLen)
                return null;
            int port = buf[pos + 2] << 8 | buf[pos + 3];
            byte[] addr = new byte[addrLen];
            Array.Copy(buf, pos + 4, addr, 0, addrLen);
            return new IPEndPoint(new IPAddress(addr), port);
        }

        public void StartReceive()
        {
            // Starts at most one receive thread; it is safe to call during the NAT test, because
            // the thread waits for stunDone.
            if (socket == null || disposed || receiveThread != null)
                return;
            receiveThread = new Thread(ReceiveLoop);
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }

        // 后台接收线程；Poll 超时时检查 disposed
        private void ReceiveLoop()
        {
            stunDone.WaitOne();   // 探测线程结束（成功、失败或释放）后才读 socket
            byte[] buf = new byte[65536];
            while (!disposed)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    // 200000 µs is 200 ms, which is the longest delay before a disposed flag is
                    // noticed.
                    if (socket.Poll(200000, SelectMode.SelectRead))
                        OnDatagram(buf, socket.ReceiveFrom(buf, ref from), (IPEndPoint)from);
                }
                catch (ObjectDisposedException)
                {
                    // Closing the socket in Dispose ends the thread here.
                    return;
                }
                catch (SocketException)
                {
                    // Socket errors such as an ICMP reset do not stop the loop; the short sleep
                    // keeps an error that repeats from spinning the thread.
                    Thread.Sleep(10);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("UDP receive exception: " + e);
                }
            }
        }

        // 一个数据报一帧，格式同 TCP：2字节长度（其后字节数）、1字节、2字节cmd、包体
        private void OnDatagram(byte[] buf, int n, IPEndPoint from)
        {
            // 丢掉迟到的 STUN 应答
            bool fromServer = (serverEP != null && from.Address.Equals(serverEP.Address)) || (changedServerEP != null && from.Address.Equals(changedServerEP.Address));
            // From either server address, only a datagram that is exactly a Binding Response of
            // its declared size is dropped; anything else is handled as a game packet.
            if (fromServer && n >= 20 && buf[0] == 0x01 && buf[1] == 0x01 && n == 20 + (buf[2] << 8 | buf[3]))
                return;
            // This runs before the length check, so even a malformed packet from a known peer
            // updates heardEP and stops guessing.
            RememberSender(from);
            // Example: 07 00 00 2A 00 followed by 4 body bytes gives n=9, len=7, cmd 42 and a
            // 4-byte body. Bytes beyond len+2 are ignored.
            int len = n < 5 ? 0 : (UInt16)TypeConvert.getShort(buf, true);
            if (len < 3 || len + 2 > n)
            {
                UnityEngine.Debug.LogWarning("Invalid UDP package length " + len + " size " + n + " from " + from);
                return;
            }
            // getShort reads from index 0, so the two cmd bytes are copied into their own array.
            UInt16 cmd = (UInt16)TypeConvert.getShort(new byte[] { buf[3], buf[4] }, true);
            byte[] body = new byte[len - 3];
            Array.Copy(buf, 5, body, 0, body.Length);
            // Delivered on the receive thread; skipped if Dispose began while the packet was being
            // parsed.
            if (!disposed)
                NetMgr.Inst.OnUDPPackageArrive(cmd, body);
        }

        // 记下对端发来的端点（优先端点完全相同的对端，否则地址相同的），并结束向它猜端口
        private void RememberSender(IPEndPoint from)
        {
            ClientInfo match = null;
            lock (clients)
            {
                foreach (ClientInfo c in clients.Values)
                {
                    // An exact endpoint match wins at once; otherwise the first peer with the same
                    // address is kept, and the scan goes on looking for an exact match. This lets
                    // a packet from a port newly mapped by a symmetric NAT still be tied to its
                    // peer.
                    if (from.Equals(c.heardEP) || from.Equals(c.publicEP) || from.Equals(c.localEP))
                    {
                        match = c;
                        break;
                    }
                    if (match == null && (from.Address.Equals(c.publicEP.Address) || (c.localEP != null && from.Address.Equals(c.localEP.Address))))
                        match = c;
                }
                if (match == null)
                    return;
                // SendPackage sends to this endpoint from now on.
                match.heardEP = from;
            }
            GuessTask task;
            lock (guessTasks)
                if (guessTasks.TryGetValue(match.userID, out task))
                    task.stop = true;
        }

        public void AddClientInfo(int userID, int addrFamily, STUN_NetType netType, string addr, int port, string localAddr, int localPort, int lastMappingPort)
        {
            IPAddress ip, local;
            if (!IPAddress.TryParse(addr, out ip))
            {
                UnityEngine.Debug.LogWarning("AddClientInfo bad address " + addr + " user " + userID);
                return;
            }
            ClientInfo info = new ClientInfo();
            info.userID = userID;
            info.netType = netType;
            info.publicEP = new IPEndPoint(ip, port);
            // An unparsable local address leaves localEP null, so sends fall back to the public
            // endpoint.
            if (IPAddress.TryParse(localAddr, out local))
                info.localEP = new IPEndPoint(local, localPort);
            info.lastMappingPort = lastMappingPort;
            lock (clients)
                clients[userID] = info;
        }

        // 发往最近收到其数据的端点；否则同一 NAT（公网地址相同）发内网端点；否则发公网端点
        public void SendPackage(int target, PackageOut pkg)
        {
            if (socket == null || disposed)
                return;
            string myPublicAddr;
            lock (syncObj)
                myPublicAddr = publicAddr;
            IPEndPoint ep;
            lock (clients)
            {
                ClientInfo c;
                if (!clients.TryGetValue(target, out c))
                {
                    UnityEngine.Debug.LogWarning("UDP send to unknown user " + target);
                    return;
                }
                if (c.heardEP != null)
                    ep = c.heardEP;
                else if (c.localEP != null && c.publicEP.Address.ToString() == myPublicAddr)
                    ep = c.localEP;
                else
                    ep = c.publicEP;
            }
            try
            {
                // dataByte builds the frame once and caches it, so sending the same PackageOut
                // again reuses the same bytes.
                socket.SendTo(pkg.dataByte, ep);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("UDP send to " + ep + " failed: " + e.Message);
            }
        }

        public void UnidirectionGuessTargetPort(int symmetricUserID, PackStream ps, int guessStrategy, int guessThreadCount, int guessFromPort, int guessToPort)
        {
            GuessTargetPort(symmetricUserID, ps, guessStrategy, guessThreadCount, guessFromPort, guessToPort);
        }

        // 双向：对端同时也向我们猜，本端发法相同
        public void BidirectionGuessTargetPort(int symmetricUserID, PackStream ps, int guessStrategy, int guessThreadCount, int guessFromPort, int guessToPort)
        {
            GuessTargetPort(symmetricUserID, ps, guessStrategy, guessThreadCount, guessFromPort, guessToPort);
        }

        // 对端在对称 NAT 后：多个线程向其公网地址 [fromPort, toPort] 各端口轮流发包；策略1从 lastMappingPort 之后开始
        private void GuessTargetPort(int userID, PackStream ps, int strategy, int threadCount, int fromPort, int toPort)
        {
            ClientInfo c;
            lock (clients)
                clients.TryGetValue(userID, out c);
            if (c == null || socket == null || disposed)
            {
                UnityEngine.Debug.LogWarning("Guess target port for unknown user " + userID);
                return;
            }
            // Any earlier guessing toward this user is stopped and its threads joined before new
            // ones start.
            StopGuessTargetPort(userID);
            int low = Math.Min(fromPort, toPort);
            int count = Math.Abs(toPort - fromPort) + 1;
            // The range may be given in either order. Example: 40000..40009 (count 10) with
            // strategy 1 and lastMappingPort 40005 gives start (40006−40000)%10 = 6. The double
            // modulo keeps start within 0..count−1 when lastMappingPort lies below the range.
            int start = strategy == 1 ? ((c.lastMappingPort + 1 - low) % count + count) % count : 0;
            // At least one thread and never more threads than ports. For 4 threads over 10 ports:
            // thread 0 takes offsets 0,4,8; thread 1 takes 1,5,9; thread 2 takes 2,6; thread 3
            // takes 3,7.
            int step = Math.Max(1, Math.Min(threadCount, count));
            // ToArray copies the payload, so later writes to ps do not change what is sent.
            byte[] data = ps.ToArray();
            GuessTask task = new GuessTask();
            for (int i = 0; i < step; i++)
            {
                int first = i;
                // Each thread gets its own IPEndPoint, because GuessLoop changes its Port; first
                // copies i so each lambda keeps its own index.
                Thread t = new Thread(() => GuessLoop(task, data, new IPEndPoint(c.publicEP.Address, low), low, count, start, first, step));
                t.IsBackground = true;
                task.threads.Add(t);
            }
            // The task is registered before the threads start, so a peer reply arriving at once
            // can find and stop it.
            lock (guessTasks)
                guessTasks[userID] = task;
            foreach (Thread t in task.threads)
                t.Start();
        }

        // 每个线程负责第 first、first+step …… 个端口，一轮接一轮直到停止
        private void GuessLoop(GuessTask task, byte[] data, IPEndPoint ep, int low, int count, int start, int first, int step)
        {
            while (!task.stop && !disposed)
            {
                for (int i = first; i < count && !task.stop && !disposed; i += step)
                {
                    // Example: low 40000, count 10, start 6 and i 5 give port 40000 + 11%10 =
                    // 40001.
                    ep.Port = low + (start + i) % count;
                    try
                    {
                        socket.SendTo(data, ep);
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    catch (SocketException)
                    {
                    }
                }
                // The pause comes after each full pass over this thread's share of the ports.
                Thread.Sleep(GUESS_ROUND_SLEEP);
            }
        }

        public void StopGuessTargetPort(int symmetricUserID)
        {
            GuessTask task;
            lock (guessTasks)
            {
                if (!guessTasks.TryGetValue(symmetricUserID, out task))
                    return;
                // Removed under the lock before the Join, so a concurrent call finds nothing and
                // returns; the Join blocks the caller until every thread has seen the flag.
                guessTasks.Remove(symmetricUserID);
            }
            task.stop = true;
            foreach (Thread t in task.threads)
                t.Join();
        }

        public void OneDirectPunchingOK(int fromUserID, int symmetricUserID, RAPCallBack callback)
        {
            StopGuessTargetPort(symmetricUserID);
            if (callback != null)
                callback(fromUserID, symmetricUserID);
        }

        public void Dispose()
        {
            // disposed is set first so that every loop and Transact exit at their next check. Keys
            // are copied because StopGuessTargetPort removes entries. The receiver gets up to one
            // second to notice the flag before the socket is closed.
            if (disposed)
                return;
            disposed = true;
            List<int> ids;
            lock (guessTasks)
                ids = new List<int>(guessTasks.Keys);
            foreach (int id in ids)
                StopGuessTargetPort(id);
            if (receiveThread != null)
                receiveThread.Join(1000);
            if (socket != null)
                socket.Close();
        }
    }
}
