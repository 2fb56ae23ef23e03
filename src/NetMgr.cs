/*
 * Runs the client's TCP link to the game server and a STUN-based UDP path for peer traffic, and
 * both feed one inbound queue. Socket threads parse framed TCP data in handleReceive, and
 * OnUDPPackageArrive takes UDP packets already split into command and body; both enqueue PackageIn
 * items under the queue's SyncRoot lock. Update, registered with TickMgr as a late update, drains
 * that queue on the tick, runs Lua listeners before ISocketHandler listeners, and reports UDP
 * preparation once. Outgoing packets are queued by SendByte and Send and written by
 * CoroutineSendRequest, which batches them and keeps one send in flight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using LuaHelper;
using UnityEngine;
using System.Threading;
using LumiSoft.Net.STUN.Client;

public class NetMgr : ITick
{
    /// <summary>
    /// Null until PrepareUDP runs; every UDP method does nothing while it is null, and
    /// UDPDisconnect disposes and clears it.
    /// </summary>
    private STUN_Client stunClient;
    /// <summary>
    /// Set by PrepareUDP, then invoked once by Update after the STUN client reports it is
    /// initialized, and cleared.
    /// </summary>
    private NTGCallBack udpPreparedCallBack;

    /// <summary>
    /// Replaced on each Connect, set to null by Release, and can also be set directly through
    /// SetSocket.
    /// </summary>
    Socket mSocket;

    //错误码 0 正常  1 connect 失败 2 connectCallBack 异常
    private int errorCode = 0;
    //是否已经连接完成  
    private bool isConnect = false;

    //待发送完成的请求计数
    private static int sendRequestCounter;
    //是否正在发送
    private bool isInSend;

    //回调表  
    private IDictionary<int, ISocketHandler> callBacks = new Dictionary<int, ISocketHandler>();
    /// <summary>
    /// Lua handlers per command; AddListener may combine several into one multicast delegate.
    /// Update checks this table before callBacks.
    /// </summary>
    private IDictionary<int, Action<int, LuaStringBuffer>> luaCallBacks = new Dictionary<int, Action<int, LuaStringBuffer>>();

    //逻辑返回信息队列
    private Queue<PackageIn> mHandleQueue = new Queue<PackageIn>();
    /// <summary>
    /// New outgoing packages land here. CoroutineSendRequest swaps it with sendRequestQueue, so one
    /// queue is drained while new packages collect in the other.
    /// </summary>
    private Queue<PackageOut> sendQuene = new Queue<PackageOut>();
    /// <summary>
    /// ConnectCallback signals this on success and on failure, which ends Connect's wait.
    /// </summary>
    private ManualResetEvent connectDone = new ManualResetEvent(false);
    /// <summary>
    /// The queue the running send coroutine drains.
    /// </summary>
    private Queue<PackageOut> sendRequestQueue = new Queue<PackageOut>();

    /// <summary>
    /// Applied as the socket's send buffer size after connecting.
    /// </summary>
    private const int ALLOWED_MAX_PACKET_LEN = 8192;//最大发送长度

    /// <summary>
    /// Registers with TickMgr's late-update list. TickMgr.Init must have run before the first Inst
    /// access, because the lists are created there.
    /// </summary>
    public NetMgr()
    {
        TickMgr.Inst.AddLateUpdate(this);
    }
    private static NetMgr _inst = null;
    /// <summary>
    /// Creates the instance on first use; Close clears it, so the next access builds a new NetMgr.
    /// </summary>
    public static NetMgr Inst
    {
        get
        {
            if (_inst == null)
            {
                _inst = new NetMgr();
            }
            return _inst;
        }
    }

    /// <summary>
    /// Disposes any earlier STUN client before creating one for the given server. The callback
    /// fires later, from Update.
    /// </summary>
    public void PrepareUDP(NTGCallBack prepareCallBack,string stunServerAddr , int stunServerPort)
    {
        this.udpPreparedCallBack = prepareCallBack;
        UDPDisconnect();
        stunClient = new STUN_Client(stunServerAddr, stunServerPort);
    }

    /// <summary>
    /// False tears the UDP side down; true starts receiving on the current STUN client, if there is
    /// one.
    /// </summary>
    public void SetNeedHolePunching(bool needPunching)
    {
        if(needPunching == false)
        {
            UDPDisconnect();
        }
        else
        {
            if(stunClient != null)
            {
                stunClient.StartReceive();
            }
        }
    }

    public void AddClientInfo(
       int userID,
       int addrFamily,
       STUN_NetType netType,
       int addr1, int addr2, int addr3, int addr4,
       int port,
       int localAddr1, int localAddr2, int localAddr3, int localAddr4,
       int localPort,
       int lastMappingPort)
    {
        if(this.stunClient != null)
        {
            // Joins the four octet values with dots to build the address strings passed to the
            // STUN client.
            string addrty = string.Empty + addr1 + "." + addr2 + "." + addr3 + "." + addr4;
            string localAddr = string.Empty + localAddr1 + "." + localAddr2 + "." + localAddr3 + "." + localAddr4;
            this.stunClient.AddClientInfo(userID, addrFamily, netType, addrty, port, localAddr, localPort, lastMappingPort);

        }
    }
    public void OneDirectPunchingOK(
        int fromUserID,
        int symmetricUserID,
        RAPCallBack callback)
    {
        if(this.stunClient != null)
        {
            this.stunClient.OneDirectPunchingOK(fromUserID, symmetricUserID, callback);
        }
    }
    public void BidirectionGuessTargetPort(int symmetricUserID,
       PackStream ps15059,
       int guessStrategy,
       int guessThreadCount,
       int guessFromPort,
       int guessToPort)
    {
        if(this.stunClient != null)
        {
            this.stunClient.BidirectionGuessTargetPort(symmetricUserID, ps15059, guessStrategy, guessThreadCount, guessFromPort, guessToPort);
        }
    }

    public void UnidirectionGuessTargetPort(int symmetricUserID,
        PackStream ps15058,
        int guessStrategy,
        int guessThreadCount,
        int guessFromPort,
        int guessToPort)
    {
        if(this.stunClient != null)
        {
            this.stunClient.UnidirectionGuessTargetPort(symmetricUserID, ps15058, guessStrategy, guessThreadCount, guessFromPort, guessToPort);
        }
    }

    public void StopGuessTargetPort(int symmetricUserID)
    {
        if(this.stunClient != null)
        {
            this.stunClient.StopGuessTargetPort(symmetricUserID);
        }
    }

    /// <summary>
    /// Sends the stream's bytes to the given target through the STUN client; before PrepareUDP it
    /// does nothing.
    /// </summary>
    public void UDPSend(int target, PackStream ps)
    {
        if (this.stunClient != null)
        {
            PackageOut pkg = new PackageOut();
            pkg.dataByte = ps.ToArray();
            this.stunClient.SendPackage(target, pkg);
        }
    }

    /// <summary>
    /// The UDP packet joins the same queue as TCP packets, so Update dispatches both the same way.
    /// </summary>
    public void OnUDPPackageArrive(UInt16 cmd,byte[] bodyByteArray)
    {
        var packageIn = new PackageIn();
        packageIn.cmd = cmd;
        packageIn.data = bodyByteArray;
        lock (((ICollection)mHandleQueue).SyncRoot)
            mHandleQueue.Enqueue(packageIn);
    }

    public void UDPDisconnect()
    {
        if (stunClient != null)
        {
            stunClient.Dispose();
            stunClient = null;
        }
    }

    /// <summary>
    /// 连接服务器  
    /// </summary>
    /// <param name="ip">ip address</param>
    /// <param name="port">port</param>
    public bool Connect(string ip, int port)
    {
        // Any earlier socket is closed first, so calling Connect again drops the old link.
        if (mSocket != null)
        {
            mSocket.Close();
        }
        //创建Scoket（其中的IP地址类型:InterNetwork:IPV4）  
        mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // A freshly created socket is never connected yet, so this branch is the normal path.
        if (mSocket != null && mSocket.Connected == false)
        {
            try
            {
                // Reset before BeginConnect so that a signal left over from an earlier attempt
                // cannot end the wait early. The call blocks the caller for up to 6 s.
                connectDone.Reset();
                isConnect = false;
                mSocket.BeginConnect(ip, port, new AsyncCallback(ConnectCallback), mSocket);
                // Waits at most 6 s; the callback sets the event whether the connect succeeded or
                // failed.
                connectDone.WaitOne(6000, false);
                //设置最大发送数据为
                mSocket.SendBufferSize = ALLOWED_MAX_PACKET_LEN;

                // Fails unless the callback has flagged success; isConnect is set only after
                // EndConnect succeeds. A failed callback has already set error code 2.
                if (!isConnect)
                {
                    //标记连接超时
                    SetErrorCode(1);
                    return false;
                }
                // Starts the receive loop; it re-arms itself from ReceiveCallback until the peer
                // closes.
                Receive();
                
            }
            catch (Exception e)
            {
                // Any exception during the attempt, including one thrown by BeginConnect, makes
                // Connect return false.
                Debug.Log("socket connect exception " + e + " Connected " + mSocket.Connected);
                return false;
            }
        }
        else
        {
            Debug.Log("Warning Socket Connect Exception !");
            return false;
        }
        return true;
    }

    /// <summary>
    /// 连接回调
    /// </summary>
    /// <param name="ar"></param>
    private void ConnectCallback(IAsyncResult ar)
    {
        
        try
        {
            Socket mSocket = (Socket)ar.AsyncState;
            // Throws when the connect failed, which leads to the catch and error code 2.
            mSocket.EndConnect(ar);
            //连接成功标记  
            isConnect = true;

        }
        catch (Exception e)
        {
            //连接失败标记
            isConnect = false;
            //标记连接异常
            SetErrorCode(2);
            Debug.Log("ConnectCallback Exception !" + e);
        }finally
        {
            // Set in finally, so Connect's wait ends on success and on failure alike.
            connectDone.Set();
        }
        
    }

    /// <summary>
    /// set error code
    /// </summary>
    /// <param name="errCode"></param>
    private void SetErrorCode(int errCode)
    {
        // Only the first error since the last clear is kept. For example, a failed callback stores
        // 2, and Connect's later timeout code 1 is then ignored. Update resets the code to 0 after
        // logging it.
        if (errorCode == 0)
        {
            errorCode = errCode;
        }
    }

    public void DisConnect()
    {
        // Acts only on a socket that Connected() reports as connected.
        if (mSocket != null && Connected())
        {
            this.mSocket.Disconnect(false);
        }
    }

    /// <summary>
    /// 关闭连接  
    /// </summary>

    public void Close()
    {
        DisConnect();
        // Clears the singleton so the next Inst access constructs a new NetMgr. Release is not
        // called here, so this instance's queues are not cleared.
        _inst = null;
    }

    public void SendCloseProtol10062(PackStream ps)
    {
        // Sends synchronously on the calling thread, bypassing the send queues, and only logs a
        // failure.
        PackageOut pkg = new PackageOut();
        pkg.dataByte = ps.ToArray();
        SocketError socketError;
        mSocket.Send(pkg.dataByte, 0, pkg.dataByte.Length, SocketFlags.None, out socketError);
        if (socketError != SocketError.Success)
        {
            Debug.Log("Release send:" + socketError);
        }
    }

    public void Release()
    {

        // Resets the instance so it can be reused. It clears the inbound and outbound queues,
        // drops UDP, closes the socket, and zeroes the shared send counter and flags.
        lock (((ICollection)mHandleQueue).SyncRoot)
            mHandleQueue.Clear();

        this.UDPDisconnect();
        if (mSocket != null)
        {
            mSocket.Close();
        }
        mSocket = null;
        // Cleared a second time, after the socket is closed.
        lock (((ICollection)mHandleQueue).SyncRoot)
            mHandleQueue.Clear();
        sendQuene.Clear();
        errorCode = 0;
        isConnect = false;
        sendRequestQueue.Clear();
        sendRequestCounter = 0;
        isInSend = false;
    }

    public void SetSocket(Socket socket)
    {
        // Replaces the socket without starting Receive; sends and Connected() use the new socket
        // from then on.
        mSocket = socket;
    }

    /// <summary>
    /// 注册回调事件  
    /// </summary>
    /// <param name="cmdCode"> 消息码</param>
    /// <param name="handler"> 消息处理对象</param>

    public void RegisterListener(int cmdCode,ISocketHandler handler)
    {
        // The first handler registered for a command is kept; a later one is only logged.
        if (!callBacks.ContainsKey(cmdCode))
        {
            callBacks[cmdCode] = handler;
        }
        else
        {
            Debug.Log("Warning " + cmdCode + " Already Registed !");
        }
    }

    /// <summary>
    /// 取消注册
    /// </summary>
    /// <param name="cmdCode"></param>
    public void UnRegisterListener(int cmdCode)
    {
        if (callBacks.ContainsKey(cmdCode))
        {
            callBacks.Remove(cmdCode);
        }
    }

    /// <summary>
    /// 注册回调事件（适用于Lua）
    /// </summary>
    public void AddListener(int cmdCode, Action<int, LuaStringBuffer> func)
    {
        if (luaCallBacks.ContainsKey(cmdCode))
        {
            // Repeated adds combine into one multicast delegate, so every added function runs for
            // each packet.
            luaCallBacks[cmdCode] += func;
        }
        else
        {
            luaCallBacks[cmdCode] = func;
        }
    }

    public void RemoveListener(int cmdCode, Action<int, LuaStringBuffer> func)
    {
        if (!luaCallBacks.ContainsKey(cmdCode))
            return;
        luaCallBacks[cmdCode] -= func;
        // When the last function is removed the key is dropped, which lets Update fall back to
        // callBacks for that command.
        if (luaCallBacks[cmdCode] == null)
        {
            luaCallBacks.Remove(cmdCode);
        }
    }

    //===========================================接受相关
    private void Receive()
    {
        if (Connected())
        {
            try
            {
                // Each receive loop owns one StateObject. Its MS stream collects bytes across
                // reads until handleReceive extracts complete frames.
                StateObject state = new StateObject();
                state.WorkSocket = mSocket;
                state.Manager = this;

                mSocket.BeginReceive(state.Buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception e)
            {
                Debug.Log(e.ToString());
            }
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread, so parsed packets are only enqueued here; Update does the
    /// dispatch.
    /// </summary>
    private static void ReceiveCallback(IAsyncResult ar)
    {
        try
        {
            // Retrieve the state object and the handler socket  
            // from the asynchronous state object.  
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.WorkSocket;

            // 读取数据  
            int bytesRead = handler.EndReceive(ar);

            // A zero-byte read means the peer closed: receiving stops and the socket is shut down,
            // so Connected() turns false.
            if (bytesRead > 0)
            {
               
                // Appends at the stream's current position, which handleReceive leaves at the end
                // of any bytes not yet consumed.
                state.MS.Write(state.Buffer, 0, bytesRead);
                
                state.Manager.handleReceive(state);
                // The next read starts only after parsing, so reads on a socket are processed one
                // at a time.
                handler.BeginReceive(state.Buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
            }
            else
            {
                handler.Shutdown(SocketShutdown.Both);
            }
        }
        catch (Exception e)
        {
            // Any exception, for example from a closed socket, ends the loop with only a log line.
            Debug.Log(e.ToString());
        }
    }
    private void CopyStream(Stream input, Stream output)
    {
        byte[] buffer = new byte[2000];
        int len;
        while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, len);
        }
        output.Flush();
    }
    private void handleReceive(StateObject state)
    {
        // Each frame is a 2-byte length, one skipped byte, a 2-byte command and a body. The length
        // counts everything after itself, so a frame spans length + 2 bytes and its body is length
        // - 3. Example: 20 buffered bytes with a length of 10 give a 12-byte frame with a 7-byte
        // body; the other 8 bytes move to a new stream and the loop runs again.
        MemoryStream ms = state.MS;
        long length = state.MS.Length;

        byte[] headbyte = new byte[2];
        byte[] headbyte2 = new byte[2];
        //循环读取缓冲区 直 <= 5 表示收到了一个完整数据包
        long currentPos = state.MS.Position;
        // Five bytes are the least needed to read a header.
        while (length >= 5)
        {
            //读首部
            ms = state.MS;
            ms.Position = 0;
            ms.Read(headbyte, 0, headbyte.Length);
            ms.ReadByte();
            ms.Read(headbyte2, 0, headbyte2.Length);
            UInt16 tmplen = (UInt16)TypeConvert.getShort(headbyte, true);
            UInt16 tmpMsg = (UInt16)TypeConvert.getShort(headbyte2, true);

            // A length below 3 cannot cover the skipped byte and the command, so the whole buffer
            // is discarded.
            if (tmplen < 3)
            {
                //包长度小于包头长度，丢弃缓冲区数据
                Debug.LogWarning("Invalid package length " + tmplen + " cmd " + tmpMsg);
                state.MS = new MemoryStream();
                currentPos = 0L;
                break;
            }

            // With fewer than length + 2 bytes buffered, the loop stops and waits for more data.
            if (length >= tmplen + 2)
            {
                //读body
                byte[] tmp = new byte[tmplen - 3];
                ms.Read(tmp, 0, tmplen - 3);
                PackageIn package = new PackageIn();
                package.cmd = tmpMsg;
                package.data = tmp;
                lock (((ICollection)mHandleQueue).SyncRoot)
                    mHandleQueue.Enqueue(package);

                length = length - 2 - tmplen;

                // Leftover bytes, which may start the next frame, are copied to a fresh stream so
                // the next frame begins at offset 0.
                if (length > 0)
                {
                    //计算事件Stream内容
                    int burstSize = Convert.ToInt32(length);
                    byte[] burstByte = new byte[burstSize];
                    ms.Read(burstByte, 0, burstSize);
                    
                    state.MS = new MemoryStream();
                    state.MS.Write(burstByte, 0, burstSize);
                    currentPos = burstSize;
                }
                else
                {
                    
                    state.MS = new MemoryStream();
                    currentPos = 0L;
                }

            }
            else
            {
                break;
            }
        }

        // Leaves the position at the end of the kept bytes, ready for the next append.
        state.MS.Position = currentPos;
    }

    /// <summary>
    /// 逻辑处理
    /// </summary>
    public void Update(int count, float deltaTime)
    {
        // Under the STUN client's own lock, the callback fires once initialization is done and is
        // then cleared. If the client recorded an exception, UdpBlocked is reported in place of
        // the detected net type.
        if (stunClient != null && this.udpPreparedCallBack!=null)
        {
            lock (stunClient.syncObj)
            {
                if (stunClient.isInitialized)
                {
                    try
                    {
                        //如果该程序设置了异常信息则表示打洞失败
                        if(stunClient.exceptionInfo != null)
                        {
                            this.udpPreparedCallBack(1, STUN_NetType.UdpBlocked, stunClient.publicAddr, stunClient.publicPort, stunClient.localAddr, stunClient.localPort);
                        }
                        else
                        {
                            this.udpPreparedCallBack(1, stunClient.netType, stunClient.publicAddr, stunClient.publicPort, stunClient.localAddr, stunClient.localPort);
                        }
                        
                        this.udpPreparedCallBack = null;
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning(" Prepare UDP call back exception : " + e);
                    }

                }
            }
        }

        // Each dequeue happens under the lock, but the handler runs outside it, so socket threads
        // can keep enqueuing while handlers run.
        while (true)
        {
            PackageIn target;
            lock (((ICollection)mHandleQueue).SyncRoot)
            {
                if (mHandleQueue.Count <= 0)
                    break;
                target = mHandleQueue.Dequeue();
            }

            int cmd = target.cmd;
            byte[] data = target.data;

            // A Lua listener takes precedence; the ISocketHandler for the same command runs only
            // when no Lua listener is registered. Lua exceptions are caught and logged here,
            // handler exceptions are not.
            if (luaCallBacks.ContainsKey(cmd))
            {
                try
                {
                    luaCallBacks[cmd](cmd, new LuaStringBuffer(data));
                }
                catch (Exception e)
                {

                    Debug.LogWarning(cmd + " Socket Handle : " + e);
                }
            }
            else if (callBacks.ContainsKey(cmd))
            {
                callBacks[cmd].OnReceive(cmd, data);
            }
            else
            {
                Debug.LogWarning("收到没有注册处理函数的消息" + cmd);
            }
        }

        //发送
        if (isInSend == false && sendQuene.Count > 0)
        {
            // isInSend keeps to one send coroutine at a time; the coroutine clears it when its
            // counter reaches zero.
            this.isInSend = true;
            TickMgr.Inst.StartCoroutine(this.CoroutineSendRequest());//开启发送
        }

        // Error codes are logged and cleared here on the tick, not where they are raised.
        if (errorCode == 1)
        {
            errorCode = 0;
            Debug.Log("链接超时，请重试。(注意区分内、外网)");
        }
        if (errorCode == 2)
        {
            errorCode = 0;
            Debug.Log("链接异常，请重试");
        }
    }

    //比较拆分包。  
    protected byte[] TryPackPacket()
    {
        // Merges queued packets from the front while the running total stays under
        // PACK_PACKET_SIZE. Example: with 3000, 4000 and 2000 bytes queued, the first two merge
        // into 7000 bytes; adding 2000 would reach 9000, so the third stays queued for the next
        // call.
        if (this.sendRequestQueue.Count == 0)
        {
            //不会进来的调试语句
            Debug.Log("在当前的调用环境下，不应该出现Queue为空的情况");
            return null;
        }
        else if (this.sendRequestQueue.Count == 1)
        {
            // A single packet goes out as it is, without copying.
            return this.sendRequestQueue.Dequeue().dataByte;
        }

        bool post = false;

        // The first packet is always taken, even if it alone exceeds the limit.
        PackageOut pkg = this.sendRequestQueue.Dequeue();
        byte[] packet = pkg.dataByte;
        int totalLen = packet.Length;
        while (!post)
        {
            pkg = this.sendRequestQueue.Peek();


            totalLen = pkg.dataByte.Length + totalLen;
            if (totalLen < NetMgr.PACK_PACKET_SIZE)
            {
                packet = ByteAdd(packet, pkg.dataByte);
                this.sendRequestQueue.Dequeue();
                if (this.sendRequestQueue.Count == 0)
                {
                    post = true;
                }
            }
            else
            {
                post = true;
            }
        }

        return packet;
    }

    /// <summary>
    /// Returns a new array with cur placed after pre; neither input is changed.
    /// </summary>
    private byte[] ByteAdd(byte[] pre, byte[] cur)
    {
        byte[] final = new Byte[pre.Length + cur.Length];

        
        Array.Copy(pre, 0, final, 0, pre.Length);

        
        Array.Copy(cur, 0, final, pre.Length, cur.Length);
        return final;
    }

    /// <summary>
    /// Limit for a merged batch, below ALLOWED_MAX_PACKET_LEN.
    /// </summary>
    private const int PACK_PACKET_SIZE = 8000;



    /// <summary>  
    /// 发送请求的协程（异步发送数据）
    /// </summary>  
    /// <returns></returns>  
    protected IEnumerator CoroutineSendRequest()
    {
        //交换两个引用
        Queue<PackageOut> temp = this.sendQuene;
        // After the swap, the queue filled so far is the one being drained, and SendPackage adds
        // to the emptied other queue.
        this.sendQuene = this.sendRequestQueue;
        this.sendRequestQueue = temp;

        //记录开启该协程的时候，共有多少个request请求需要发生出去。
        sendRequestCounter += this.sendRequestQueue.Count;

        while (true)
        {
            // Runs until every counted packet is sent; packages queued in the meantime wait for
            // the next coroutine, which Update starts.
            if (sendRequestCounter <= 0)
            {
                this.isInSend = false;
                yield break;
            }

            int oriCount = this.sendRequestQueue.Count;
            byte[] packByteArray = this.TryPackPacket();
            // TryPackPacket may remove several packets, but the decrement below covers only one,
            // so the rest are subtracted here. Example: 5 queued and 2 left after packing gives
            // changeVal = -(5 - 2 - 1) = -2, which with the later decrement removes 3.
            int changeVal = -1 * (oriCount - this.sendRequestQueue.Count - 1);

            if (changeVal != 0)
                sendRequestCounter += changeVal;   //20190815 Fix:批量发送数据，导致数据包计数错误

            IAsyncResult result = null;
            try
            {
                // The completion callback finishes the send and logs any error.
                result = mSocket.BeginSend(packByteArray, 0, packByteArray.Length, 0,
                        new AsyncCallback(asyncRet =>
                        {
                            try
                            {
                                Socket handler = (Socket)asyncRet.AsyncState;
                                handler.EndSend(asyncRet);
                            }
                            catch (Exception e)
                            {
                                Debug.Log(e.ToString());
                            }
                        }
                ), mSocket);
            }
            catch (Exception e)
            {
                Debug.LogWarning(e.Message + "\n" + e.StackTrace);
                
            }
            //等待socket发送请求结束
            while (result != null && !result.IsCompleted)
            {
                // Checks once per frame. If BeginSend threw, result stays null and the batch still
                // counts as sent.
                yield return 0;
            }

            //完成发送请求之后，才能从计数器中移除。
            sendRequestCounter--;

        }
    }

    private void SendPackage(PackageOut pkg)
    {
        // Only queues the package; its bytes go out from a coroutine started on a later tick.
        this.sendQuene.Enqueue(pkg);
    }
    
    /// <summary>  
    /// 发送字节（可以改造底层，过滤重复包）  
    /// </summary>  
    /// <param name="ps"></param>  
    public void SendByte(PackStream ps)
    {
        // When not connected, the stream's Reset is called and nothing is queued.
        if (Connected())
        {
            PackageOut pkg = new PackageOut();
            pkg.dataByte = ps.ToArray();
            SendPackage(pkg);
        }
        else
        {
            ps.Reset();
        }
    }

    /// <summary>  
    /// 发送消息  
    /// </summary>  
    /// <param name="cmdCode"></param>  
    /// <param name="proto"></param>  
    public void Send(Int16 cmdCode, object proto)
    {
        // Ignored without error when not connected.
        if (Connected())
        {
            PackageOut pkg = new PackageOut();
            pkg.cmd = cmdCode;
            pkg.data = proto;
            SendPackage(pkg);
        }
    }

    private static void SendCallback(IAsyncResult ar)
    {
        try
        {
            Socket handler = (Socket)ar.AsyncState;
            handler.EndSend(ar);
        }
        catch (Exception e)
        {
            Debug.Log(e.ToString());
        }
    }

    /// <summary>  
    /// 是否连接状态  
    /// </summary>  
    public bool Connected()
    {
        if (this.mSocket == null)
        {
            return false;
        }
        // When the socket reports not connected, the result comes from the poll-based check.
        if (this.mSocket.Connected == false)
        {
            //double check.
            return IsSocketConnected();
        }

        return (this.mSocket != null && this.mSocket.Connected);
    }

    public bool IsSocketConnected()
    {
        if (this.mSocket == null)
        {
            return false;
        }

        // Polls with a 5000-microsecond timeout; a readable socket with no bytes available means
        // the peer closed the connection.
        bool part1 = this.mSocket.Poll(5000, SelectMode.SelectRead);
        bool part2 = (this.mSocket.Available == 0);

        if ((part1 && part2) || !this.mSocket.Connected)
            return false;
        else
            return true;
    }
}
