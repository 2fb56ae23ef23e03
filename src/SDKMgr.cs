/*
 * Bridges to native Android code. The constructor fetches the current activity through
 * UnityPlayer, and each public method calls a Java method by name on that activity, passing its
 * arguments through. The singleton is created on first Inst access, and every call depends on that
 * activity object.
 */
using UnityEngine;

/// <summary>
/// 所有SDK相关(增加安卓打包) 首次打包需要在配置中选通讯模式。
/// </summary>
public class SDKMgr
{
    private static SDKMgr _inst;
    private AndroidJavaClass jc;
    private AndroidJavaObject jo;

    public SDKMgr()
    {
        jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
    }


    public static SDKMgr Inst
    {
        get
        {
            if (_inst == null)
            {
                _inst = new SDKMgr();
            }
            return _inst;
        }
    }

    /// <summary>开启定位服务</summary>
    public void StartLocationServer()
    {
			jo.Call("StartLocationServer");
    }

    /// <summary>关闭定位服务</summary>
    public void StopLocationServer()
    {
			jo.Call("StopLocationServer");
    }

    public static int a = 1;

    public void ShowSystemTip(string title,string content)
    {
			jo.Call("ShowDialog", title, content);
    }

    public void SendToken()
    {
			jo.Call("SendToken");
    }

    public void Friendster(int scene,int type,string content,string description)
    {
        // scene picks between the two families of Java methods, and type 2 also passes
        // description. Any scene other than 0 or 1, or any type other than 0 or 2, makes no call.
        if(scene == 0)
        {
            if(type == 0)
            {
							jo.Call("OnClickSendReqFriendster", content);
            }
            else if (type == 2)
            {
							jo.Call("SendReqFriendsterUrl", content, description);
            }
        }
        else if(scene == 1)
        {
            if (type == 0)
            {
							jo.Call("OnClickSendReqFriend", content);
            }
            else if (type == 2)
            {
							jo.Call("SendReqFriendUrl", content, description);
            }
        }
    }

    public void OpenPhoto()
    {
			jo.Call("TakePhoto", "takeSave");
    }
}
