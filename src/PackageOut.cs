/*
 * An outgoing message whose bytes are built from cmd and data on first read and then cached,
 * unless bytes were assigned directly; later changes to cmd or data do not alter them.
 */
using System.IO;

/// <summary>
/// 发送的消息
/// </summary>
public class PackageOut
{
    public short cmd;
    public object data;
    private byte[] _dataByte;

    /// <summary>
    /// 发送的字节；未设置时按 cmd 和 data 打包：2字节长度（包头后3字节加包体）、1字节0、2字节cmd、protobuf包体，低字节在前
    /// </summary>
    public byte[] dataByte
    {
        get
        {
            if (_dataByte == null)
            {
                MemoryStream body = new MemoryStream();
                if (data != null)
                    ProtoBuf.Serializer.NonGeneric.Serialize(body, data);
                // The length counts the zero byte, the two cmd bytes and the body: a 10-byte body
                // gives 13, written as 0x0D 0x00.
                int len = (int)body.Length + 3;
                MemoryStream ms = new MemoryStream();
                ms.WriteByte((byte)len);
                ms.WriteByte((byte)(len >> 8));
                ms.WriteByte(0);
                ms.WriteByte((byte)cmd);
                ms.WriteByte((byte)(cmd >> 8));
                body.WriteTo(ms);
                _dataByte = ms.ToArray();
            }
            return _dataByte;
        }
        set
        {
            _dataByte = value;
        }
    }
}
