using System.IO;

/// <summary>
/// 消息写入的字节流
/// </summary>
public class PackStream : MemoryStream
{
    /// <summary>
    /// 清空
    /// </summary>
    public void Reset()
    {
        SetLength(0);
        Position = 0;
    }
}
