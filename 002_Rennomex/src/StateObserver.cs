/*
 * Unpacks a "state" message, a JSON collection of complete messages, and feeds each one back
 * through ProcessContent so it reaches its own category.
 */
using System;
using UnityEngine;

public class StateObserver : IObserver
{
    private AsyncClient _parent;

    public StateObserver(AsyncClient parent)
    {
        _parent = parent;
        _parent.Subject.Attach("state", this);
    }

    public void Notify(string message)
    {
        var data = SimpleJSON.JSON.Parse(message);

        foreach (var item in data)
        {
            if (AsyncClient._debugWhenNotify) Debug.Log(item.Value.ToString());
            _parent.ProcessContent(item.Value.ToString());
        }
    }
}
