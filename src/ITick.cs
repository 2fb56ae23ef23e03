/// <summary>
/// 逻辑帧更新，TickMgr 调用
/// </summary>
public interface ITick
{
    void Update(int count, float deltaTime);
}
