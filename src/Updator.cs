/*
 * Runs the startup resource hot update and its loading dialog. UpdateController attaches an
 * UpdateView to StartDlg and uses the given MonoBehaviour to host coroutines. The view's Start
 * calls StartUpdate, which settles the local version, and CheckVersion then fetches the server's.
 * A higher second version field leads to a quit-only popup. A higher first field leads, after a
 * network check, to DoUpdate, which compares the server MD5 list with the local one for the
 * enabled resource groups. It then downloads and verifies the changed files and saves the new
 * lists. Success sends WhenUpdateCompleted to the ticker, and failures go through UpdateFailed.
 */
using UnityEngine;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

public class UpdateController
{	
    private int localVersion;
    //CSV文件管理
    private string MD5File = PathMgr.MD5File;
    private string VersionFile = PathMgr.VersionFile;
    /// <summary>
    /// Resource server base; the version file, the MD5 list and each updated file are fetched by
    /// appending their names.
    /// </summary>
    private string url = "http://" + PathMgr.Inst.ResSeverAddress + PathMgr.Inst.ResPath + "/Android/";//服务器地址

    /// <summary>
    /// needUpdateCount and updateCount feed Progress; updateStep becomes 1 on completion or skip,
    /// which stops UpdateView driving the bar.
    /// </summary>
    public int needUpdateCount = 0;
    public int updateCount = 0;
    public string updateInfo;

	public bool isStarted;
    public int updateStep;
	
    private MonoBehaviour ticker;
    //Client用
    private string netVersionStr;
    private string localMD5Str;
	
	/// <summary>
	/// Enabled resource groups as ids between bars; a group matches by searching for |id|, so the
	/// list must start and end with a bar.
	/// </summary>
	public string defaultList = "|1|3|4|7|8|9|10|";//资源组
	
	UpdateView view;

    int localUpperVersion;
    int netUpperVersion;
    public int pkgVer = -1, wriVer = -1, netVer = -1;

    private string localGameResourcesStr;

    public UpdateController(MonoBehaviour tick)
	{
		ticker = tick;
		OpenViewResult();
	}
	
	// 检查更新
	public static bool enabled = true;
	/// <summary>
	/// The saved group list wins over the default, which is stored on first run. Group 0 is then
	/// appended for files with no group, so |1|3| becomes |1|3|0|. StartDlg must exist in the
	/// scene.
	/// </summary>
	private void OpenViewResult ()
    {
		string openGameList = PlayerPrefs.GetString("OpenGameList");
		if(openGameList.Length > 0){
			defaultList = openGameList;
        }else{
			PlayerPrefs.SetString("OpenGameList", defaultList);
		}
        
		defaultList = defaultList + "0|";
		//默认开场界面
        GameObject dialog = GameObject.Find("StartDlg");
        view = dialog.AddComponent<UpdateView> ();
        view.SetData(this);
        view.Show ();
	}

	/// <summary>
	/// Failed attempts, never reset here; UpdateFailed shows the retry popup below 3 and the quit
	/// popup after that.
	/// </summary>
	private int needtry = 0;
    public void StartUpdate()
    {
        updateStep = 0;
        if (enabled && !isStarted)
        {
            // The local version must be settled before the coroutine compares it with the
            // server's.
            CopyPkgCfgToWriteablePath();
            ticker.StartCoroutine(CheckVersion());
            isStarted = true;
        }
        else if (!enabled)
            UpdateOK();
    }

    /// <summary>
    /// Fraction of files downloaded, or 0 before the list is known; e.g. 3 of 12 gives 0.25, shown
    /// as 0.2 of the bar.
    /// </summary>
    public float Progress
    {
        get
        {
            if (needUpdateCount > 0)
            {
                return updateCount / (float)needUpdateCount;
            }
            else
                return 0;
        }
    }

    public void SetProgressBarRate(float value)
    {
        view.SetProgressRate(value);
    }

    public void TmpPreloadFinish()
    {
        view.SetProgressRate(1f);
        view.Destroy();
    }

	public void SetTransform()
	{
		view.transform.SetAsLastSibling ();
	}

    //检查本地文件是否存在，不存在或过期了的话，更新
    //在非编辑器下，安装完后首次执行程序要拷贝pkg目录下的cfg到writable
    //cfg版本小于writable下的
    private void CopyPkgCfgToWriteablePath()
    {
        //检查本地文件是否存在，不存在或过期了的话，更新
        string pkgVersion = FileMgr.Inst.ReadFile(PathMgr.Inst.PkgPath + VersionFile);
        string wrVersion = FileMgr.Inst.ReadFile(PathMgr.Inst.WriteableLoadPath + VersionFile);

        string[] pkgVerJson = new string[2];
        string[] wriVerJson = new string[2];

        //版本文件不为空
        if (!string.IsNullOrEmpty(pkgVersion))
        {
            pkgVerJson = pkgVersion.Split(',');

            pkgVer = int.Parse(pkgVerJson[0]);
        }
        if (!string.IsNullOrEmpty(wrVersion))
        {
            wriVerJson = wrVersion.Split(',');
            wriVer = int.Parse(wriVerJson[0]);
        }

        // Without a packaged version file, the local version counts as 0 and localUpperVersion
        // stays 0, so any server version above 0 triggers an update.
        if (string.IsNullOrEmpty(pkgVersion))
        {
            Debug.LogWarning("Pkg Version is missing!");
            localVersion = 0;
            return;
        }

        //如果可写路径的版本文件为空，或当前pkg版本大于可写路径版本，则从包更新
        if (string.IsNullOrEmpty(wrVersion) || pkgVer > wriVer)
        {
            Debug.Log("Copy PkgCfg to WriteablePath!");

            localMD5Str = FileMgr.Inst.ReadFile (PathMgr.Inst.PkgPath + MD5File);
            if (!FileMgr.Inst.SaveFile(PathMgr.Inst.WriteablePath + MD5File, localMD5Str))
            {
                throw new Exception("Copy MD5 File failure!");
            }

            if (!FileMgr.Inst.SaveFile(PathMgr.Inst.WriteablePath + VersionFile, pkgVersion))
            {
                throw new Exception("Copy Version File failure!");
            }

            localVersion = pkgVer;

            //对版本文件json进行解析
            if (pkgVerJson.Length > 1)
            {
                localUpperVersion = int.Parse(pkgVerJson[1]);
            }
            else
            {
                localUpperVersion = 0;
            }
        }
        else
        {
            //否则已writeable的为当前版本
            localVersion = wriVer;

            if (wriVerJson.Length > 1)
            {
                localUpperVersion = int.Parse(wriVerJson[1]);
            }
            else
            {
                localUpperVersion = 0;
            }
        }
    }

    IEnumerator CheckVersion()
    {
        using (WWW www = new WWW(url + VersionFile))
        {
            yield return www;

            //网络连接不佳，读不到NetVersion
            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.LogWarning("Try " + (needtry + 1) + " Time ! Get Server Version :" + www.error);
			    //尝试3次，尝试是否有网络
			    UpdateFailed();
                yield break;
            }

            Debug.Log("资源服务器url: " + url);
            Debug.Log("资源服务器版本号: " + www.text);

            string[] netVerJson = www.text.Split(',');

            //这里要维护netVersionStr以供后面更新Cfg，防止把老的Cfg覆盖了
            netVersionStr = www.text;
            //服务器版本
            netVer = int.Parse(netVerJson[0]);

            //对版本文件json进行解析
            if (netVerJson.Length > 1)
            {
                netUpperVersion = int.Parse(netVerJson[1]);
            }
            else
            {
                netUpperVersion = 0;
            }
        }

        Debug.Log("netVersionStr" + netVersionStr);
        Debug.Log("\nlocalVersion" + localVersion);

        //如果客户端大版本比较低了的话
        if (netUpperVersion > localUpperVersion)
        {
            VersionTooOldPopup(view.notificationGO);
            yield break;
        }

        // Equal versions, or a local version above the server's, count as up to date.
        if (netVer > localVersion)
        {
            CheckNetCondition();
        }
        else if (netVer == localVersion)
        {
            UpdateOK();
        }
        else if (netVer < localVersion)
        {
            Debug.LogWarning("Pkg Version Over ServerVersion!");
            UpdateOK();
        }
    }
	
	//用来开始下载全部文件
	void StartHotFix (bool option)
	{	
		if(option){
			ticker.StartCoroutine(DoUpdate());	
		} else {
			Application.Quit();
		}
	}

    IEnumerator DoUpdate()
    {
        Dictionary<string, MD5Object> needUpdate = new Dictionary<string, MD5Object>();
        updateCount = 0;
        //客户端当前MD5
        if (string.IsNullOrEmpty(localMD5Str))
        {
            localMD5Str = FileMgr.Inst.ReadFile(PathMgr.Inst.WriteableLoadPath + MD5File);
        }
        //服务器MD5
        MD5Map netMD5Map = null;
		
        using (WWW www = new WWW(url + MD5File))
        {
            yield return www;

            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.LogWarning("Get Server MD5File: " + www.error);
                UpdateFailed();
                yield break;
            }

            netMD5Map = new MD5Map(www.text);
        }

        if (!string.IsNullOrEmpty(localMD5Str))
        {
            MD5Map localMD5Map = new MD5Map(localMD5Str);

            foreach (KeyValuePair<string, MD5Object> kvp in netMD5Map)
            {
                MD5Object netMD5Obj = kvp.Value;

                string nlist = netMD5Obj.list;
                // A file with no group counts as group 0, which OpenViewResult always enables.
                if (string.IsNullOrEmpty(nlist))
                {
                    nlist = "0";
                }

                //需要更新的List
                if (!defaultList.Contains("|" + nlist + "|"))
                {
                    //不更新的文件保留客户端的MD5，没有的留空，以后开放该资源组时再下载
                    MD5Object skipMD5Obj;
                    localMD5Map.TryGetValue(kvp.Key, out skipMD5Obj);
                    netMD5Obj.md5 = skipMD5Obj == null ? string.Empty : skipMD5Obj.md5;
                    netMD5Obj.path = skipMD5Obj == null ? string.Empty : skipMD5Obj.path;
                    continue;
                }

                //客户端有该文件
                MD5Object localMD5Obj;
                if (localMD5Map.TryGetValue(kvp.Key, out localMD5Obj))
                {
                    netMD5Obj.path = localMD5Obj.path;

                    if (localMD5Obj.md5 == netMD5Obj.md5)
                    {
                        continue;
                    }
                    else
                    {
                        needUpdate.Add(netMD5Obj.key, netMD5Obj);
                    }
                }
                else//新的未添加的更新版添加
                {
                    needUpdate.Add(netMD5Obj.key, netMD5Obj);
                }
            }
        }
        else
        {
            // With no local MD5 list at all, every server file is queued and resource groups are
            // ignored.
            foreach (KeyValuePair<string, MD5Object> kvp in netMD5Map)
            {
                MD5Object netMD5Obj = kvp.Value;
                needUpdate.Add(netMD5Obj.key, netMD5Obj);
					
            }
        }

        needUpdateCount = needUpdate.Count;

        Debug.Log("需要更新的文件总数:" + needUpdateCount);

        if (needUpdateCount == 0)
        {
            FileMgr.Inst.SaveFile(PathMgr.Inst.WriteablePath + VersionFile, netVersionStr);
            UpdateOK();
        }

        //开始下载需要更新的文件
        foreach (var pair in needUpdate)
        {
            // enabled is read for each file, so skipping mid-download stops further fetches while
            // the loop runs out.
            if(enabled){
			    MD5Object netMD5Obj = pair.Value;
                // Keys that resolve outside the writable folder are rejected before any request is
                // made.
                if (!IsInsideFolder(PathMgr.Inst.WriteablePath, netMD5Obj.key))
                {
                    Debug.LogError("Invalid update file name: " + netMD5Obj.key);
                    UpdateFailed();
                    break;
                }
                string updateUrl = url + netMD5Obj.key;
                using (WWW wwwData = new WWW(updateUrl))
                {
                    yield return wwwData;

                    if (!string.IsNullOrEmpty(wwwData.error))
                    {
                        Debug.LogError(wwwData.error + " Failed @ " + updateUrl);
                        UpdateFailed();
                        break;
                    }

                    //下载的文件要和服务器MD5表一致
                    string md5 = BitConverter.ToString(MD5.Create().ComputeHash(wwwData.bytes)).Replace("-", "").ToLower();
                    if (md5 != netMD5Obj.md5)
                    {
                        Debug.LogError("MD5 mismatch @ " + updateUrl);
                        UpdateFailed();
                        break;
                    }

                    // Each file is saved as soon as it verifies, but the MD5 list and version file
                    // are saved only after the last one. A partial update therefore fetches every
                    // changed file again next time.
                    bool saved = FileMgr.Inst.SaveFile(PathMgr.Inst.WriteablePath + netMD5Obj.key, wwwData.bytes);

                    if (saved)
                    {
                        netMD5Obj.path = PathMgr.Inst.WriteablePath + netMD5Obj.key;
                        updateCount++;
                        updateInfo = netMD5Obj.key + " " + updateCount + "/" + needUpdateCount;

                        if (updateCount >= needUpdateCount)
                        {
                            netMD5Map.Save(PathMgr.Inst.WriteablePath);

                            FileMgr.Inst.SaveFile(PathMgr.Inst.WriteablePath + VersionFile, netVersionStr);
                            Debug.Log("\n更新完毕 !");
                            UpdateOK();
                        }
                    }
                    else
                    {
                        // Each failure leaves the loop; retrying restarts from CheckVersion.
                        UpdateFailed();
                        break;
                    }
                }
            }
        }
    }
	
	/// <summary>
	/// Wi-Fi or LAN downloads at once, and mobile data asks the user first. With no connection,
	/// neither branch runs.
	/// </summary>
	private void CheckNetCondition ()
	{
		//是否有网
		if (Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork) {
			StartHotFix (true);
		}        		
		//是否走流量
		if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork) {			
			NetConditionPopup (view.notificationGO);				
		}
	}
	
	/// <summary>
	/// Moves UpdateView's notification dialog under Canvas, keeps its local layout and pushes it
	/// 1200 units along z. The popups below set it up the same way with their own callback and
	/// text.
	/// </summary>
	private void NetConditionPopup (UnityEngine.Object obj = null)
    {
        GameObject dialog = obj as GameObject;
    	GameObject canvas = GameObject.Find("Canvas");
        dialog.transform.SetParent (canvas.transform,false);
        Vector3 localPos = dialog.transform.localPosition;
		dialog.transform.localPosition = new Vector3(localPos.x, localPos.y, localPos.z + 1200);
        //弹窗只挂一个InfomationPopupView，否则按钮会回调之前每个弹窗的方法
        InfomationPopupView popupView = dialog.GetComponent<InfomationPopupView>();
        if (popupView == null)
            popupView = dialog.AddComponent<InfomationPopupView>();
        popupView.SetCallback(StartHotFix);
		popupView.Show ();
		popupView.SetContent("然而你使用的并不是wifi，流量很要命哦");
	}
	
	/// <summary>
	/// QuitGame ignores the flag, so either button quits.
	/// </summary>
	private void VersionTooOldPopup (UnityEngine.Object obj = null)
    {
        GameObject dialog = obj as GameObject;
    	GameObject canvas = GameObject.Find("Canvas");
        dialog.transform.SetParent (canvas.transform,false);
        Vector3 localPos = dialog.transform.localPosition;
		dialog.transform.localPosition = new Vector3(localPos.x, localPos.y, localPos.z + 1200);
        InfomationPopupView popupView = dialog.GetComponent<InfomationPopupView>();
        if (popupView == null)
            popupView = dialog.AddComponent<InfomationPopupView>();
        popupView.SetCallback(QuitGame);
		popupView.Show ();
		popupView.SentContentExit("亲，版本太老了，快去更新哟!\r\n更多资讯请关注www.game-portal.example");
	}

	// 尝试连接网络的窗口
	private void TryToConnectNetPopup (UnityEngine.Object obj = null)
	{
		GameObject dialog = obj as GameObject;
		GameObject canvas = GameObject.Find("Canvas");
		dialog.transform.SetParent (canvas.transform,false);
        Vector3 localPos = dialog.transform.localPosition;
		dialog.transform.localPosition = new Vector3(localPos.x, localPos.y, localPos.z + 1200);

		InfomationPopupView popupView;
		if(dialog.GetComponent<InfomationPopupView>() == null){
			popupView = dialog.AddComponent<InfomationPopupView>();
		}else{
			popupView = dialog.GetComponent<InfomationPopupView>();
		}
		
        popupView.SetCallback(CheckversionE);
		popupView.Show ();
		popupView.SentContentExit("陛下，连接网络失败" + needtry + "次了，奴婢做不到啊");
	}

	/// <summary>
	/// Reached only after retry popups, so it relies on the view those popups added to the dialog.
	/// </summary>
	private void LeaveGamePopup (UnityEngine.Object obj = null)
	{
		GameObject dialog = obj as GameObject;
		GameObject canvas = GameObject.Find("Canvas");
		dialog.transform.SetParent (canvas.transform,false);
		Vector3 localPos = dialog.transform.localPosition;
		dialog.transform.localPosition = new Vector3(localPos.x, localPos.y, localPos.z + 1200);
		InfomationPopupView popupView = dialog.GetComponent<InfomationPopupView>();
		
		popupView.SetCallback(QuitGame);
		popupView.Show ();
		popupView.SentContentExit("陛下，奴婢实在是做不到啊");
	}

    //连不上网或下载失败时让玩家重试，3次后退出
    private void UpdateFailed()
    {
        // E.g. the first two failures show the retry popup, and the third and later show the quit
        // popup.
        needtry ++;
        if(needtry < 3)
        {
            TryToConnectNetPopup(view.notificationGO);
        }else{
            LeaveGamePopup(view.notificationGO);
        }
    }

    /// <summary>
    /// updateStep 1 stops UpdateView overwriting the bar before WhenUpdateCompleted is sent to the
    /// ticker's GameObject.
    /// </summary>
    void UpdateOK()
    {
        updateStep = 1;
        ticker.SendMessage("WhenUpdateCompleted");
    }

    /// <summary>
    /// Joins baseDir and relative without a separator, resolves the result and requires it to start
    /// with the resolved base plus one separator. E.g. base "/data/w/" with "../x" resolves to
    /// "/data/x" and fails. Empty keys and paths GetFullPath rejects return false.
    /// </summary>
    private static bool IsInsideFolder(string baseDir, string relative)
    {
        if (string.IsNullOrEmpty(relative))
        {
            return false;
        }
        try
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath((baseDir ?? string.Empty) + relative);
            return full.StartsWith(root, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }
	
	private void QuitGame(bool option){
		Application.Quit();
	}
	
	//尝试是否网络连接成功
	private void CheckversionE(bool option){
		ticker.StartCoroutine(CheckVersion());
	}
}


/// <summary>
/// Loading-screen view with the progress bar, skip and update buttons, and the hidden notification
/// dialog that UpdateController's popups use. Start begins the update at once.
/// </summary>
public class UpdateView : BaseView
{
    /// <summary>
    /// Downloads fill at most 80% of the bar, and skipping jumps straight there. Values above that
    /// come through SetProgressBarRate or TmpPreloadFinish.
    /// </summary>
    const float FAKE_MAX = 0.8f;
    public Button skipBtn, updateBtn;
    public Slider progress;
    public Text updateInfo;
    public UpdateController ctrl;
	public Text progressText;
    public GameObject notificationGO;
	
	public UpdateView ()
	{			
	}
	
	//按钮监听
    public void Awake()
    {
        skipBtn = this.Find<Button> ("SkipBtn");
        updateBtn = this.Find<Button> ("UpdateBtn");
        progress = this.Find<Slider> ("Progress");
        progress.interactable = false;
        updateInfo = this.Find<Text> ("Text");
		progressText = this.Find<Text>("ProgressText");
        notificationGO = Find("NotificationDlg");
        notificationGO.SetActive(false);
        skipBtn.onClick.AddListener(OnSkipClick);
		updateBtn.onClick.AddListener(OnUpdateClick);
    }

    public void SetData(UpdateController data)
	{
		ctrl = data;
	}
		
	public void OnSkipClick()
    {
		SetProgressRate(UpdateView.FAKE_MAX);
		// With the flag cleared, StartUpdate reports completion at once; a download already
		// running stops fetching further files.
		UpdateController.enabled = false;
		ctrl.StartUpdate();
	}
	
	public void OnUpdateClick()
    {
        UpdateController.enabled = true;
        ctrl.StartUpdate();
    }
	
	public  void SetProgressRate(float value)
	{
		progress.value = value;
		// Shows the value as a percentage with two decimals, e.g. 0.8 becomes 80.00%.
		progressText.text = (progress.value * 100).ToString("F2") + "%";
	}

    void Start()
    {
        OnUpdateClick();
    }

    void Update()
    {
        // E.g. 6 of 10 files gives 0.6 × 0.8, shown as 48.00%.
        if (UpdateController.enabled && ctrl.updateStep < 1)
        {
            SetProgressRate(ctrl.Progress * UpdateView.FAKE_MAX);
        }
    }

    private static long UNIX_TIMESTAMP(System.DateTime dateTime)
    {
        return (dateTime.Ticks - System.DateTime.Parse("2015-09-28 00:00:00").Ticks) / System.TimeSpan.TicksPerSecond;
    }
}
