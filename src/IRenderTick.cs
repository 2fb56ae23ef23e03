/// <summary>
/// 渲染帧更新，TickMgr 调用
/// </summary>
public interface IRenderTick
{
    void Update(int count, float deltaTime);
}
