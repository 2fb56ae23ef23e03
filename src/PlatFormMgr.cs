/*
 * Singleton for platform-level calls: automated registration is always reported as off, the phone
 * type check always passes, and quitting happens only when no reconnect is requested.
 */
using UnityEngine;

public class PlatFormMgr{
    private static PlatFormMgr _inst;

	public PlatFormMgr()
	{

	}

    public static PlatFormMgr Inst
    {
        get
        {
            if (_inst == null)
            {
                _inst = new PlatFormMgr();
            }
            return _inst;
        }
    }

    /// <summary>
    /// 自动化测试
    /// </summary>
    /// <returns></returns>
    public bool StartAutoRegister()
    {
        return false;
    }

    /// <summary>
    /// 退出
    /// </summary>
    /// <param name="reconnect"></param>
    public void QuitProgram(bool reconnect)
    {
        // With reconnect true the call does nothing.
        if (reconnect == false)
        {
            Application.Quit();
        }
    }

    /// <summary>
    /// 获取手机类型
    /// </summary>
    /// <returns></returns>
    public bool CheckCellphoneType()
    {
        return true;
    }
   
}
