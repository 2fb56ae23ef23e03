using UnityEngine;

/// <summary>
/// 游戏入口，挂在场景的 GameMain 上
/// </summary>
public class GameMain : MonoBehaviour
{
    private UpdateController updateController;

    void Awake()
    {
        //NetMgr 构造时注册到 TickMgr，要先初始化
        gameObject.AddComponent<TickMgr>().Init();
        ScreenshotsMgr.Inst.Init(this);
        updateController = new UpdateController(this);
    }

    /// <summary>
    /// 更新完成，UpdateController.UpdateOK 发来
    /// </summary>
    void WhenUpdateCompleted()
    {
        PathMgr.Inst.UpdateResMap();
        updateController.TmpPreloadFinish();
    }
}
