/*
 * Keeps a list of weather effects to notify and reads weather state from the Incoming_Data
 * singleton. Each frame, keys toggle the grass, snow ground, snowfall and cloud objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Weather_Main : MonoBehaviour {
    public abstract class WeatherEffect : MonoBehaviour {
        public abstract void Poke();
    }

    [Header("Showoff")]
    public GameObject snowGroundGameObject;
    public GameObject snowFallGameObject;
    public GameObject cloudsGameObject;
    public KeyCode grassToggleKey;
    public KeyCode snowGroundToggleKey;
    public KeyCode snowFallToggleKey;
    public KeyCode cloudsToggleKey;

    /// <summary>
    /// Each property reads Incoming_Data.instance on every access, so nothing is cached and the
    /// instance must exist.
    /// </summary>
    public float temperature {
        get {
            return Incoming_Data.instance.temperature;
        }
    }

    public float cloudiness {
        get {
            return Incoming_Data.instance.cloudiness;
        }
    }

    public Incoming_Data.WeatherEnum weatherState {
        get {
            return Incoming_Data.instance.weatherEvent;
        }
    }

    public DateTime time {
        get {
            return Incoming_Data.instance.time;
        }
    }


    public List<WeatherEffect> weatherEffects = new List<WeatherEffect>();

    /// <summary>
    /// Calls Poke on each effect in list order.
    /// </summary>
    public void UpdateValues() { //Main function which pokes all the coressponding weather effects
        weatherEffects.ForEach((x) => {
            x.Poke();
        });
    }

    public void Update() {
        if (Input.GetKeyDown(grassToggleKey)) GrassLoader.instance.isOn = !GrassLoader.instance.isOn;
        if (Input.GetKeyDown(snowGroundToggleKey)) snowGroundGameObject.SetActive(!snowGroundGameObject.active);
        // Runs every frame, so the snow effect's isOn always follows the ground object's active
        // state; while it is off, Weather_Effect_Snow.Update draws nothing.
        Weather_Effect_Snow.instance.isOn = snowGroundGameObject.active;
        if (Input.GetKeyDown(snowFallToggleKey)) snowFallGameObject.SetActive(!snowFallGameObject.active);
        if (Input.GetKeyDown(cloudsToggleKey)) cloudsGameObject.SetActive(!cloudsGameObject.active);
    }
}
