/*
 * Subscribes to weather messages and maps each one onto Incoming_Data. The condition id picks a
 * weather category, temperature and cloudiness are copied, and UpdateWeather is raised. A separate
 * coroutine, run on the parent MonoBehaviour because the observer is not one, then downloads the
 * condition icon and raises UpdateWeatherIcon when it arrives.
 */
using System.Collections;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

public class WeatherObserver : IObserver
{
    private WeatherManager _parent;
    private Coroutine      iconRequest;
    private Texture        tempTex;

    public WeatherObserver(WeatherManager parent)
    {
        _parent = parent;
        UnityEngine.Object.FindObjectOfType<AsyncClient>().Subject.Attach("weather", this);
    }

    IEnumerator GetWeatherIconFromSever(string iconName)
    {
        string url = "http://openweathermap.org/img/w/" + iconName + ".png";

        using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(url))
        {
            yield return www.SendWebRequest();

            // On a failed download the method exits here, so UpdateWeatherIcon is not raised and
            // the previous icon stays.
            if (www.isNetworkError || www.isHttpError)
            {
                Debug.LogError("SERVER.WEATHER: " + www.error);
                yield break;
            }
            else
            {
                tempTex = ((DownloadHandlerTexture) www.downloadHandler).texture;
                // The sprite covers only the 50 by 50 pixel rectangle at the texture's origin, so
                // the texture must be at least that large.
                Incoming_Data.instance.icon =
                    Sprite.Create(tempTex as Texture2D, new Rect(0, 0, 50, 50), new Vector2(5, 5), 100);
            }
        }

        Incoming_Data.UpdateWeatherIcon();
    }

    public void Notify(string message)
    {
        var data = JSON.Parse(message);
        if (_parent.debugData) Debug.Log("SERVER.WEATHER: " + message);

        // The hundreds digit of the id gives the group, e.g. 501 becomes 5.01 and then 5, so Rain;
        // 800 becomes 8, so Clear.
        int weatherGroup = (int) ((float) data["id"] / 100f);

        switch (weatherGroup)
        {
            case 2:
                Incoming_Data.instance.weatherEvent = Incoming_Data.WeatherEnum.Thunderstorn;
                break;
            case 3:
                Incoming_Data.instance.weatherEvent = Incoming_Data.WeatherEnum.Drizzle;
                break;
            case 5:
                Incoming_Data.instance.weatherEvent = Incoming_Data.WeatherEnum.Rain;
                break;
            case 6:
                Incoming_Data.instance.weatherEvent = Incoming_Data.WeatherEnum.Snow;
                break;
            case 7:
                Incoming_Data.instance.weatherEvent = Incoming_Data.WeatherEnum.Dunno;
                break;
            case 8:
                Incoming_Data.instance.weatherEvent = Incoming_Data.WeatherEnum.Clear;
                break;
            // Groups with no case here are logged and treated as Dunno.
            default:
                Debug.Log(weatherGroup);
                Incoming_Data.instance.weatherEvent = Incoming_Data.WeatherEnum.Dunno;
                break;
        }

        Incoming_Data.instance.temperature = (float)data["temp"];
        Incoming_Data.instance.cloudiness  = (float)data["clouds"];
        Incoming_Data.UpdateWeather();

        // Stops any icon download still running, so an older reply cannot overwrite the icon for
        // the newest message.
        if (iconRequest != null)
        {
            _parent.StopCoroutine(iconRequest);
        }

        iconRequest = _parent.StartCoroutine(GetWeatherIconFromSever((string) data["icon"]));
    }
}
