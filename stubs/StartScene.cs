// Stand-in for the start scene (a Unity scene file): builds the objects that the scripts look up
// by name, as the scene holds them. The example and the tests load this one scene.
using System;
using UnityEngine;
using UnityEngine.UI;

public static class StartScene
{
    public static void Load()
    {
        EngineLoop.Reset();
        GameObject canvas = new GameObject("Canvas", typeof(RectTransform));
        Child(canvas, "UICamera", typeof(Camera));
        GameObject startDlg = Child(canvas, "StartDlg");
        Child(startDlg, "SkipBtn", typeof(Button));
        Child(startDlg, "UpdateBtn", typeof(Button));
        Child(startDlg, "Progress", typeof(Slider));
        Child(startDlg, "Text", typeof(Text));
        Child(startDlg, "ProgressText", typeof(Text));
        GameObject notification = Child(startDlg, "NotificationDlg");
        Child(notification, "Close", typeof(Button));
        Child(Child(notification, "Confirm", typeof(Button)), "ConfirmText", typeof(Text));
        Child(notification, "Refuse", typeof(Button));
        Child(notification, "Title", typeof(Text));
        Child(notification, "Notification", typeof(Text));
        new GameObject("IosMgr", typeof(IosMgr));
        new GameObject("GameMain", typeof(GameMain));
    }

    private static GameObject Child(GameObject parent, string name, params Type[] types)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        foreach (Type type in types)
            go.AddComponent(type);
        return go;
    }
}
