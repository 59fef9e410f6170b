/*
 * Builds a WeatherObserver on Start; debugData turns on logging of incoming weather messages.
 */
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;

public class WeatherManager : MonoBehaviour
{
    WeatherObserver listener;
	public bool		debugData;
	

	void Start()
	{
		listener      = new WeatherObserver(this);
	}
}
