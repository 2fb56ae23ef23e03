/*
 * Thin static wrappers over Unity's Debug logging. string.Format runs only when extra arguments
 * are passed, so a message with no arguments is logged as is, braces included.
 */
using System;
using UnityEngine;

public static class Debugger
{
    public static void Log(string str, params System.Object[] args)
    {
       if (args.Length > 0) str = string.Format(str, args);
       UnityEngine.Debug.Log(str);
    }

    public static void LogWarning(string str, params System.Object[] args)
    {
        if (args.Length > 0) str = string.Format(str, args);
        UnityEngine.Debug.LogWarning(str);
    }

    public static void LogError(string str, params System.Object[] args)
    {
        if (args.Length > 0) str = string.Format(str, args);
        UnityEngine.Debug.LogError(str);
    }

}
