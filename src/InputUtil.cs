/*
 * Static helpers that read device tilt and the first touch position, returning Vector3.back when
 * no finger is down.
 */
using UnityEngine;

public class InputUtil
{
    public static Vector3 GravityInduct()
    {
        return Input.acceleration;
    }

    public static Vector3 GetMousePos()
    {
        if(Input.touchCount > 0)
            return Input.GetTouch(0).position;
        else return Vector3.back;
    }
}
