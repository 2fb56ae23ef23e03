using System;
using System.Net;
using System.Net.Sockets;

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

    public delegate void RAPCallBack(int fromUserID, int symmetricUserID);

    // TODO(UDP issue): skeleton only
    public class STUN_Client : IDisposable
    {
        public object syncObj = new object();
        public bool isInitialized;
        public string exceptionInfo;
        public STUN_NetType netType;
        public string publicAddr;
        public int publicPort;
        public string localAddr;
        public int localPort;

        public STUN_Client(string stunServerAddr, int stunServerPort)
        {
        }

        public void StartReceive()
        {
        }

        public void AddClientInfo(int userID, int addrFamily, STUN_NetType netType, string addr, int port, string localAddr, int localPort, int lastMappingPort)
        {
        }

        public void SendPackage(int target, PackageOut pkg)
        {
        }

        public void UnidirectionGuessTargetPort(int symmetricUserID, PackStream ps, int guessStrategy, int guessThreadCount, int guessFromPort, int guessToPort)
        {
        }

        public void BidirectionGuessTargetPort(int symmetricUserID, PackStream ps, int guessStrategy, int guessThreadCount, int guessFromPort, int guessToPort)
        {
        }

        public void StopGuessTargetPort(int symmetricUserID)
        {
        }

        public void OneDirectPunchingOK(int fromUserID, int symmetricUserID, RAPCallBack callback)
        {
        }

        public void Dispose()
        {
        }
    }
}
