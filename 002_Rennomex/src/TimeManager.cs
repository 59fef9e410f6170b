/*
 * Creates a TimeObserver in Start, handing it this component.
 */
using UnityEngine;

public class TimeManager : MonoBehaviour
{
    TimeObserver listener;

    public bool debugData;

    void Start()
    {
        listener = new TimeObserver(this);
    }
}
