/*
 * Routes messages by category string to the IObserver objects attached under it; AsyncClient's
 * queued actions call Notify.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IObserver { void Notify(string message); }

public class GenericSubject
{
    private readonly Dictionary<string, List<IObserver>> observersDict = new Dictionary<string, List<IObserver>>();

    public void Attach(string category, IObserver observer)
    {
        if (!observersDict.ContainsKey(category)) observersDict.Add(category, new List<IObserver>());
        // Duplicates are allowed: an observer attached twice is notified twice until it is
        // detached twice.
        observersDict[category].Add(observer);
        if (AsyncClient._debugWhenNotify) Debug.Log("IObserver attached " + category);
    }

    public void Detach(string category, IObserver observer)
    {
        if (observersDict.ContainsKey(category)) observersDict[category].Remove(observer);
        if (AsyncClient._debugWhenNotify) Debug.Log("IObserver detatched");
    }

    public void Notify(string category, string message)
    {
        if (AsyncClient._debugWhenNotify) Debug.Log("Notifying every " + category + " observer with " + message);

        // Categories with no observers are ignored. An observer that attaches or detaches in its
        // own category during Notify makes the foreach throw InvalidOperationException.
        if (observersDict.ContainsKey(category))
        {
            foreach (var observer in observersDict[category])
            {
                observer.Notify(message);
            }
        }
    }
}
