/*
 * Base for UI scripts: finds children of its own transform by name or slash path, either as
 * objects or by component, returning null when absent, and shows, hides or destroys its own game
 * object.
 */
using UnityEngine;

/// <summary>
/// 界面基类
/// </summary>
public class BaseView : MonoBehaviour
{
    /// <summary>
    /// 子节点上的组件
    /// </summary>
    public T Find<T>(string name) where T : Component
    {
        Transform child = transform.Find(name);
        return child == null ? null : child.GetComponent<T>();
    }

    /// <summary>
    /// 子节点
    /// </summary>
    public GameObject Find(string name)
    {
        Transform child = transform.Find(name);
        return child == null ? null : child.gameObject;
    }

    public void Show(bool show = true)
    {
        gameObject.SetActive(show);
    }

    public void Destroy()
    {
        Object.Destroy(gameObject);
    }
}
