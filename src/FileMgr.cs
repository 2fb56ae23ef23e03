using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// 文件读写
/// </summary>
public class FileMgr
{
    private static FileMgr _inst;

    public static FileMgr Inst
    {
        get
        {
            if (_inst == null)
            {
                _inst = new FileMgr();
            }
            return _inst;
        }
    }

    /// <summary>
    /// 读文件，没有该文件返回null；可以是 file:// 路径
    /// </summary>
    public string ReadFile(string path)
    {
        path = LocalPath(path);
        if (!File.Exists(path))
        {
            return null;
        }
        return File.ReadAllText(path);
    }

    public bool SaveFile(string path, string content)
    {
        // Null content writes nothing and returns false.
        if (content == null)
        {
            return false;
        }
        return SaveFile(path, Encoding.UTF8.GetBytes(content));
    }

    /// <summary>
    /// 写文件，目录不存在则创建
    /// </summary>
    public bool SaveFile(string path, byte[] bytes)
    {
        if (bytes == null)
        {
            return false;
        }
        try
        {
            path = LocalPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError("SaveFile " + path + " : " + e.Message);
            return false;
        }
    }

    private static string LocalPath(string path)
    {
        if (path.StartsWith("file://"))
        {
            path = "/" + path.Substring("file://".Length).TrimStart('/');
        }
        return path;
    }
}
