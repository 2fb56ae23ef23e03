/*
 * Holds the state of an asynchronous receive: the socket, its owning manager, a fixed 8192-byte
 * read buffer and a MemoryStream.
 */
using System.IO;
using System.Net.Sockets;

/// <summary>
/// 异步接收的状态
/// </summary>
public class StateObject
{
    public Socket WorkSocket = null;
    public NetMgr Manager;
    public const int BufferSize = 8192;
    public byte[] Buffer = new byte[BufferSize];
    public MemoryStream MS = new MemoryStream();
}
