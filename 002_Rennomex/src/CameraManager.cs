/*
 * Listens for "camera" messages and turns them into a camera switch through Incoming_Data.
 */
using System;
using UnityEngine;

public class CameraManager : MonoBehaviour
{
    private CameraObserver listener;

    public bool debugData;

    void Start()
    {
        listener = new CameraObserver(this);
    }
}

class CameraObserver : IObserver
{
    private CameraManager _parent;
    public CameraObserver(CameraManager parent)
    {
        _parent = parent;
        // Start runs after every Awake in the scene, so AsyncClient's Subject exists when this
        // attaches.
        UnityEngine.Object.FindObjectOfType<AsyncClient>().Subject.Attach("camera", this);
    }

    public void Notify(string message)
    {
        if (_parent.debugData) Debug.Log("SERVER.CAMERA: " + message);

        var data = SimpleJSON.JSON.Parse(message);
        // id selects the camera take and position sets its range; UpdateCamera then applies both.
        Incoming_Data.instance.currentCameraIndex = data["id"].AsInt;
        Incoming_Data.instance.currentCameraRange = data["position"].AsFloat;
        
        Incoming_Data.UpdateCamera();
    }
}
