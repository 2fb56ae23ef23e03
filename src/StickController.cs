/*
 * Floating virtual joystick. Each frame, UpdateStickPos claims the first touch in the left 60% of
 * the screen, and DoOnPress places the stick base there. Later moves of that same finger drag the
 * knob and set x and y in the range −1..1. When the finger lifts, SetOutput zeroes the outputs,
 * recentres both images and dims them to half alpha.
 */
using UnityEngine;
using UnityEngine.UI;

public class StickController : MonoBehaviour
{
	public float x;
	public float y;
	public int maxbianjie = 30;
	public float followRange = 10;
	
	// ----------设置---------------
	Camera uicamera;
	RectTransform area;
	Image areaImage;
	RectTransform stick;
	Image stickImage;

	// -----------------------------
	Vector3 firstPos;
	/// <summary>
	/// Finger id that owns the stick, or −1 when none does; it decides whether a new touch is
	/// sought or the current one tracked.
	/// </summary>
	int pressFinger = -1;
	
	void Awake()
	{
		uicamera = GameObject.Find("Canvas/UICamera").GetComponent<Camera>();
		area = transform.FindChild("Stick") as RectTransform;
		stick = area.transform.FindChild("Stick_Button") as RectTransform;
		areaImage = area.GetComponent<Image>();
		stickImage = stick.GetComponent<Image>();
	}
	
	void Start () {	
		
	}
	
	void Update () {
		UpdateStickPos();
	}
	
	void SetOutput(float hrz, float vtc, int fingerId)
	{
		x = hrz;
		y = vtc;
		pressFinger = fingerId;
		if(pressFinger >= 0)
		{
			areaImage.color = new Color(255,255,255,1);
			stickImage.color = new Color(255,255,255,1);
		}
		else
		{
			areaImage.color = new Color(255,255,255,0.5f);
			stickImage.color = new Color(255,255,255,0.5f);
			area.localPosition = Vector3.zero;
			stick.localPosition = Vector3.zero;
		}
	}
	
	void DoOnPress(Vector3 pressPos, int fingerId)
	{
		Vector2 resultVec;
		// Touch positions are converted into this transform's local space, so the positions of
		// area and stick share one coordinate system.
		RectTransformUtility.ScreenPointToLocalPointInRectangle(transform as RectTransform, new Vector2(pressPos.x,pressPos.y), uicamera, out resultVec);
		Vector3 scrPos = new Vector3(resultVec.x, resultVec.y);
		// 左摇杆重新设置
		if (pressFinger < 0)
		{
			area.localPosition = scrPos;
			firstPos = scrPos;
			SetOutput(0, 0, fingerId);
		}
		else
		{
			//已经存在摇杆
			Vector3 localScr = scrPos - area.localPosition;
			localScr.z = 0;
			float len = localScr.magnitude;
			
			// Past radius maxbianjie the knob is clamped to the rim, and the base follows the
			// finger but stays within followRange of firstPos. E.g. with radius 30, a touch 50
			// units right puts the knob at 30, and the base would move 20 but is held to 10;
			// output x is 1.
			if(len > maxbianjie)									
			{				
				Vector3 moveVec = localScr.normalized * maxbianjie;
				Vector3 tmpMovepos = scrPos - moveVec;
				Vector3 offset = tmpMovepos - firstPos;
				if(offset.magnitude > followRange){
				  tmpMovepos = firstPos + offset*(followRange/offset.magnitude);	
				}
				area.localPosition = tmpMovepos;
				stick.localPosition = moveVec;
				SetOutput(localScr.x/len, localScr.y/len, fingerId);
			}
			else
			{
				stick.localPosition = scrPos - area.localPosition;
				// Inside the radius the output scales linearly: a knob 15 units right with radius
				// 30 gives x = 0.5.
				SetOutput(localScr.x/maxbianjie, localScr.y/maxbianjie, fingerId);
			}
		}
	}
	
	// 更新摇杆坐标
	void UpdateStickPos()
	{
		Touch[] allTouch = Input.touches;
		//运动摇杆还不存在
		if(pressFinger < 0)
		{
			for(int i = 0;i < allTouch.Length;++i)
			{
				Touch touch = allTouch[i];
				if(touch.position.x >= Screen.width * 0.6f)
					continue;
				DoOnPress(touch.position,touch.fingerId);
				break;
			}
		}
		else
		{
			// 已经存在运动摇杆
			for(int i = 0;i < allTouch.Length;++i)
			{
				Touch touch = allTouch[i];
				if(pressFinger != touch.fingerId)
					continue;
				DoOnPress(touch.position,pressFinger);
				return;
			}
			// 还未return，说明没找到
			SetOutput(0, 0, -1);
		}
	}
}
