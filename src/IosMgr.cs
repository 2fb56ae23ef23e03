/*
 * Bridges Unity to native iOS code: the private externs bind to functions in the app binary, and
 * the public methods wrap them. IosCallback and StoreDeviceToken receive strings from the native
 * side and pass them on to global Lua functions.
 */
using UnityEngine;
using LuaInterface;
using System.Runtime.InteropServices;

/// <summary>
/// IOS平台特有功能实现
/// </summary>
public class IosMgr : MonoBehaviour
{
    /// <summary>
    /// __Internal binds to symbols statically linked into the iOS player, so these calls resolve
    /// only in an iOS build.
    /// </summary>
    [DllImport("__Internal")]
    private static extern void IosStartLocationServer();

    [DllImport("__Internal")]
    private static extern void IosStopLocationServer();

    [DllImport("__Internal")]
    private static extern bool isWXAppInstalled();

    [DllImport("__Internal")]
    private static extern bool isWXAppSupportApi();

    [DllImport("__Internal")]
    private static extern void ShareByIos(int scene, int type, string content, string description);

    [DllImport("__Internal")]
    private static extern void IosChoosePhoto();

    [DllImport("__Internal")]
    private static extern void registerToken();

    /// <summary>
    /// 获取设备Token
    /// </summary>
    public string deviceToken;

    /// <summary>
    ///Ios系统消息推送注册方法。需要在Ios客户端显示弹窗，如果用户点“接受”则说明同意注册
    /// </summary>
    public static void TokenRegister()
    {
        registerToken();
    }

    /// <summary>
    /// 启动IOS定位服务
    /// </summary>
    public void StartLocationServer()
    {
        IosStartLocationServer();
    }

    /// <summary>
    ///关闭IOS定位服务
    /// </summary>
    public void StopLocationServer()
    {
        IosStopLocationServer();
    }

    /// <summary>
    /// 用于来自IOS的消息回调
    /// </summary>
    /// <param name="arg"></param>
    public void IosCallback(string arg)
    {
        // The Lua function is looked up on every message, so it may be defined at any time; if it
        // is absent, the message is dropped.
        LuaFunction func = LuaScriptMgr.Instance.GetLuaFunction("PlatformCallBack");
        if (func != null) func.Call(arg);
    }

    /// <summary>
    /// 获取设备Token后回调
    /// </summary>
    public void StoreDeviceToken(string arg)
    {
        // The token is stored before Lua is notified, so it stays readable even when
        // PlatformTokenBack is not defined.
        this.deviceToken = arg;
        //用于设备Token读取后回调（OnRegisteredForRemoteNotificationsWithDeviceToken）
        LuaFunction func = LuaScriptMgr.Instance.GetLuaFunction("PlatformTokenBack");
        if (func != null) func.Call(arg);
    }

    /// <summary>
    /// 调起IOS平台微信app进行分享
    /// </summary>
    /// <param name="scene">分享场景（1：朋友圈，2：好友）</param>
    /// <param name="type">分享类型（1：分享URL，2分享图片）</param>
    /// <param name="content">分享内容</param>
    /// <param name="description">分享描述</param>
    public void ShareContent(int scene, int type, string content, string description)
    {
        ShareByIos(scene, type, content, description);
    }

    /// <summary>
    /// 读取IOS相册图片
    /// </summary>
    public void ChoosePhoto()
    {
        IosChoosePhoto();
    }
}
