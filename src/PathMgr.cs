/*
 * Resolves where game resources are read from and holds server settings loaded at startup. The
 * constructor builds a read-only package path under streaming assets and a writable path under
 * persistent data, both ending in Resources/Android/, and reads the server config. GetResPath uses
 * an entry from the MD5 map loaded by UpdateResMap when one exists, and falls back to the package
 * path.
 */
using UnityEngine;

public class PathMgr
{
    public const string VersionFile = "Version.txt";
    public const string MD5File = "MD5File.csv";
    public const string GameResourcsFile = "GameResourcesList.csv";
    /// <summary>
    /// Prefix that turns writeablePath into the URL-style writeableLoadPath.
    /// </summary>
    public const string header = "file:///";

    /// <summary>
    /// 资源服务器地址
    /// </summary>
    public string ResSeverAddress;

    /// <summary>
    /// 应用服务器地址
    /// </summary>
    public string AppSeverAddress;

    /// <summary>
    /// 应用服务器端口
    /// </summary>
    public string AppSeverPort;

    /// <summary>
    /// 资源路径
    /// </summary>
    public string ResPath;

    private static PathMgr _inst;

    private string pkgPath;
    private string writeablePath;
    private string writeableLoadPath;
    /// <summary>
    /// 资源目录
    /// </summary>
    private MD5Map resMap;

    public PathMgr()
    {
        //初始化读取文件
        string tmpStreamingPath = Application.streamingAssetsPath + "/Resources/";
        writeablePath = Application.persistentDataPath + "/Resources/";
        string path = "Android/";

        pkgPath = tmpStreamingPath + path;
        //默认闪屏面添加的目录
        writeablePath = writeablePath + path;

        writeableLoadPath = header + writeablePath;

        string cfg = FileMgr.Inst.ReadFile(Application.streamingAssetsPath + "/Config/ServerCfg.txt");
        // The config is split on '|' and only fields 1, 3, 5 and 7 are used, so it needs at least
        // eight fields or the constructor throws.
        string[] cfgArr = cfg.Split('|');
        ResSeverAddress = cfgArr[1];
        AppSeverAddress = cfgArr[5];
        AppSeverPort = cfgArr[7];
        ResPath = cfgArr[3];

        Debug.Log("资源服务器地址:" + ResSeverAddress + " 资源目录:" + ResPath + " 应用服务器地址:" + AppSeverAddress + ":" + AppSeverPort);
    }

    public static PathMgr Inst
    {
        get
        {
            if (_inst == null)
            {
                _inst = new PathMgr();
            }
            return _inst;
        }
    }

    public string PkgPath
    {
        get
        {
            return pkgPath;
        }
    }

    public string WriteablePath
    {
        get
        {
            return writeablePath;
        }
    }

    public string WriteableLoadPath
    {
        get
        {
            return writeableLoadPath;
        }
    }


    public void UpdateResMap()
    {
        // Without an enabled UpdateController the map is neither loaded nor refreshed; while it is
        // null, GetResPath returns package paths.
        if (UpdateController.enabled)
        {
            string resTmp = FileMgr.Inst.ReadFile(Inst.WriteableLoadPath + MD5File);
            resMap = new MD5Map(resTmp);
        }
    }

    public string GetResPath(string resKey)
    {
        string pkgRes = pkgPath + resKey;

        if (resMap == null)
        {
            return pkgRes;
        }

        MD5Object md5Obj;
        if (resMap.TryGetValue(resKey, out md5Obj))
        {
            if (md5Obj.path != string.Empty)
            {
                return "file://" + md5Obj.path;
            }
            else
            {
                return pkgRes;
            }
        }
        else
        {
            return pkgRes;
        }
    }
}
