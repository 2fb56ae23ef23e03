/*
 * Runs screenshot and image-file tasks as coroutines on a MonoBehaviour supplied through Init,
 * which must be called before any Start or Set method. The capture coroutine writes the screen as
 * JPEG data into persistent data. The other coroutines poll each frame until a file appears, then
 * run a C# callback or a Lua function.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LuaInterface;

/// <summary>
/// 截图管理
/// </summary>
public class ScreenshotsMgr
{
    private static ScreenshotsMgr _screenshotsMgr;
    MonoBehaviour ticker;

	public ScreenshotsMgr()
	{

	}

    public static ScreenshotsMgr Inst
    {
        get
        {
            if (_screenshotsMgr == null)
            {
                _screenshotsMgr = new ScreenshotsMgr();
            }
            return _screenshotsMgr;
        }
    }

    public void Init(MonoBehaviour tick)
    {
        ticker = tick;
    }

    public void DesShot(string path)
    {
        // A missing file is only logged.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        else
        {
            Debug.Log("删除路径不存在");
        }
    }

    public void StartShare(string path,Action callback)
    {
        ticker.StartCoroutine(Share(path, callback));
    }


    private IEnumerator Share(string path,Action callback)
    {
        // Polls once per frame with no timeout, so the callback never runs if the file never
        // appears.
        while (!File.Exists(path))
        {
            yield return null;
        }
        callback();
    }

    public void StartCapScreenshot()
    {
        ticker.StartCoroutine(CaptureScreenshotJPG());
    }

    IEnumerator CaptureScreenshotJPG()
    {
        // Reading pixels after the frame has finished rendering captures the complete frame.
        yield return new WaitForEndOfFrame();
        Texture2D screenShot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        screenShot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
        screenShot.Apply();
        string filename = Application.persistentDataPath + "/jietu.png";
        // Writes JPEG bytes at quality 40 under a fixed name, so each capture overwrites the last
        // one; the texture is then destroyed to free it.
        File.WriteAllBytes(filename, screenShot.EncodeToJPG(40));
        UnityEngine.Object.Destroy(screenShot);
    }

    public void SetTouxiang(string imageName)
    {
        ticker.StartCoroutine(PsTouxiang(imageName));
    }

    IEnumerator PsTouxiang(string imageName)
    {
        yield return new WaitForEndOfFrame();
        string filename = Application.persistentDataPath + "/" + imageName;
        while (!File.Exists(filename))
        {
            yield return null;
        }
        WWW wwwTexture = new WWW("file://" + filename);
        yield return wwwTexture;
        Texture touxiang = wwwTexture.texture;
        Debug.Log("储存好了头像" + touxiang.name);
        // The Lua global is looked up on each call; if it is missing, the loaded texture is not
        // delivered.
        LuaFunction func = LuaScriptMgr.Instance.GetLuaFunction("xiangCeEditCallBack");
        if (func != null)
        {
            func.Call(touxiang);
        }
    }

}
