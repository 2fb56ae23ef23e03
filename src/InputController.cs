/*
 * Opens the on-screen keyboard when asked and polls it each frame. While typing, inputStr mirrors
 * the keyboard text; once the keyboard reports done, the final text is stored under the
 * GameChatInfo preference.
 */
using UnityEngine;

public class InputController : MonoBehaviour
{	
	TouchScreenKeyboard keyboard = null;
	public bool isBoadrOpen = false;
	public string inputStr = string.Empty;
	public string tempStr = string.Empty;
	
	
	void Update()
	{		
		if (keyboard != null)
		{
			if (keyboard.done)
			{
				//停止输入
				
				//保存数据
				inputStr = keyboard.text;	
				
				//清空变量
				tempStr = string.Empty;					
				
				//标志变量
				isBoadrOpen= false;
				
				//设置输入信息
				PlayerPrefs.SetString("GameChatInfo", inputStr);
			}
			else
			{
				inputStr = keyboard.text;
			}
		}
	}

	public void OnClickDuihua()
	{
		if(isBoadrOpen == false)		
		{
			keyboard = TouchScreenKeyboard.Open(tempStr, TouchScreenKeyboardType.Default, false, false, false);			
			isBoadrOpen = true;
		}
	}
}
