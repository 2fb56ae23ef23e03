/*
 * Small math helpers. GetTrigNum returns sqrt(1 − n²), e.g. 0.6 gives 0.8; input outside −1..1
 * logs an error and is treated as 0, giving 1. Normalize maps a zero vector to zero.
 */
using UnityEngine;

public static class MathUtil
{
    public static float GetTrigNum(float num)
    {
        if (num > 1 || num < -1)
		{
				Debug.LogError("Wrong num pass to GetTrigNum");
				num = 0;
		}
        return Mathf.Sqrt(1 - num * num);
    }

    public static Vector3 Normalize(Vector3 value)
    {
        float mag = Vector3.Magnitude(value);
        if (mag > 0f)
            return value / mag;
        return Vector3.zero;
    }

    public static float Lerp(float from, float to, float t)
    {
        return Mathf.Lerp(from, to, t);
    }

}
