/*
 * Drives a notification dialog with confirm, refuse and close buttons. Awake finds the child
 * widgets and wires their clicks, and SetCallback stores one handler. SetContent shows a
 * two-button layout, and SentContentExit shows a single centred button. Any click passes true
 * (confirm) or false (refuse or close) to the stored handler and then hides the view, so
 * SetCallback must be called before the dialog can be clicked.
 */
using UnityEngine;
using UnityEngine.UI;

public class InfomationPopupView : BaseView
{
	public delegate void PopupCallbackFunc(bool option);
	
	private Button _closeBtn, _confirmBtn, _refuseBtn;
	private Text _title, _notificationContent;

	private PopupCallbackFunc _callbackFunc;
	
    private static string TITLE_TONGZHI = "通知";
	
	public void Awake()
    {
        _closeBtn = this.Find<Button> ("Close");
        _confirmBtn = this.Find<Button> ("Confirm");
        _refuseBtn = this.Find<Button> ("Refuse");

        _title = this.Find<Text> ("Title");
        _notificationContent = this.Find<Text> ("Notification");

        _confirmBtn.onClick.AddListener(OnConfirmClick);
        _refuseBtn.onClick.AddListener(onRefuseClick);
        // Close shares the refuse handler, so dismissing the dialog reports false to the callback.
        _closeBtn.onClick.AddListener(onRefuseClick);

    }
	
	// 设置回调方法
    public void SetCallback (PopupCallbackFunc func)
    {
		_callbackFunc = func;		
	}
	
	public void SetContent (string content)
    {
		NotificationForm(content);
	}
	
	public void SentContentExit (string content)
    {
		ExitForm(content);
	}
	
	//通知用的
	private void NotificationForm (string content = "")
    {
		_confirmBtn.gameObject.SetActive (true);
		_refuseBtn.gameObject.SetActive (true);

        _title.text = TITLE_TONGZHI;

        _notificationContent.gameObject.SetActive(true);

        _notificationContent.text = content;
	}
	
	//退出游戏用的
	private void ExitForm (string content = "")
    {
		_confirmBtn.gameObject.SetActive (true);
		_refuseBtn.gameObject.SetActive (false);

        _title.text = TITLE_TONGZHI;

        // Centres the lone confirm button horizontally by zeroing its local x while keeping y and
        // z.
        Vector3 position = _confirmBtn.transform.localPosition;
        _confirmBtn.transform.localPosition = new Vector3(0, position.y, position.z);
		GameObject textObj = _confirmBtn.transform.Find("ConfirmText").gameObject;
		Text textCmp = textObj.GetComponent<Text>();
		textCmp.text = "知道了";
		
		_notificationContent.gameObject.SetActive(true);

        _notificationContent.text = content;
	}
	
	/// <summary>
	/// The handler is called before Show(false), so it runs while the dialog is still visible.
	/// </summary>
	private void OnConfirmClick()
    {
		_callbackFunc (true);
        Show(false);
	}

	private void onRefuseClick()
    {
		_callbackFunc (false);
		Show(false);
	}
	
	// Use this for initialization
	void Start ()
	{	
	}
	
	// Update is called once per frame
	void Update () {		
	
	}
}
