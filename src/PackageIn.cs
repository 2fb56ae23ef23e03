using System;

/// <summary>
/// 收到的消息
/// </summary>
public class PackageIn
{
    public UInt16 cmd;
    public byte[] data;
}
