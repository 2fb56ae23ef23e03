/// <summary>
/// 字节转换
/// </summary>
public class TypeConvert
{
    /// <summary>
    /// asc 为 true 时低字节在前
    /// </summary>
    public static short getShort(byte[] buf, bool asc)
    {
        if (asc)
        {
            return (short)(buf[0] | buf[1] << 8);
        }
        return (short)(buf[0] << 8 | buf[1]);
    }
}
