/// <summary>
/// 消息处理对象（C#端），没有Lua监听的消息交给它
/// </summary>
public interface ISocketHandler
{
    void OnReceive(int cmd, byte[] data);
}
