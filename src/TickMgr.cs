/*
 * Drives per-frame callbacks from Unity's loop for three registration lists. ITick items added
 * with AddTick run in FixedUpdate with count 1 and the fixed step. IRenderTick items run in
 * Update. Items added with AddLateUpdate run in LateUpdate with count 1 and zero delta. Init must
 * run before any add, since it creates the lists, and Awake stores this component as the instance.
 */
using System.Collections.Generic;
using UnityEngine;


public class TickMgr : MonoBehaviour
{
    BetterList<ITick> tickList;
    BetterList<ITick> lateUpdateList;
    BetterList<IRenderTick> renderTickList;
    private float lastUpdateTime;   // 上次大循环的时间点
    /// <summary>
    /// Delta time since last update or fixed update
    /// </summary>
    private float deltaTime;
    private int count;
    static TickMgr _inst;

    public static TickMgr Inst
    {
        get
        {
            if (_inst == null)
                _inst = new TickMgr();
            return _inst;
        }
    }


    /// <summary>
    /// 在Update全部调用完成后，刷新时调用一次
    /// </summary>
    public void AddLateUpdate(ITick tick)
    {
        // This class adds late-update items but has no method that removes them.
        if (lateUpdateList.Contains(tick))
            return;
        lateUpdateList.Add(tick);
    }


    public void AddTick(ITick tick)
    {
        if (!tickList.Contains(tick))
            tickList.Add(tick);
    }

    public void RemoveTick(ITick tick)
    {
        if (tickList.Contains(tick))
            tickList.Remove(tick);
    }

    public bool Contains(ITick tick)
    {
        return tickList.Contains(tick);
    }

    public void AddRenderTick(IRenderTick tick)
    {
        if (!renderTickList.Contains(tick))
            renderTickList.Add(tick);
    }
    public void RemoveRenderTick(IRenderTick tick)
    {
        if (renderTickList.Contains(tick))
            renderTickList.Remove(tick);
    }
    public bool ContainsRenderTick(IRenderTick tick)
    {
        return renderTickList.Contains(tick);
    }


    private void FixedUpdate()
    {
        lastUpdateTime = Time.time - lastUpdateTime; // time elapsed since last update
        deltaTime = Time.fixedDeltaTime;

        foreach (var tick in tickList)
        {
            if (tick != null)
                tick.Update(1, deltaTime);
        }

    }



    // 不要要求帧数，此处完成每帧更新！必须处理逻辑帧和渲染帧不同步的问题
    void Update()
    {
        deltaTime = Time.deltaTime;
        // Number of whole fixed steps in this frame's delta, truncated: 0.05 s with a 0.02 s fixed
        // step gives 2, and a frame shorter than one step gives 0.
        count = (int)(deltaTime / Time.fixedDeltaTime);


        foreach (IRenderTick tick in renderTickList)
        {
            tick.Update(count, deltaTime);

        }

    }



    void LateUpdate()
    {
        foreach (ITick tick in lateUpdateList)
        {
            // Late ticks always receive count 1 and delta 0, whatever the frame time.
            if (tick != null)
                tick.Update(1, 0); // 16/07/08 由0修改为1

        }

    }

    void Awake()
    {
        lastUpdateTime = Time.time;	// init 
        _inst = this;
    }

    public void Init()
    {
        tickList = new BetterList<ITick>();
        lateUpdateList = new BetterList<ITick>();
        renderTickList = new BetterList<IRenderTick>();
    }



}
