/*
 * Stores temperature, weather code, icon and cloudiness as strings, filled either from a parsed
 * weather response or from a manual state object. GetClientState returns the same JObject as
 * GetState.
 */
using Newtonsoft.Json.Linq;

namespace Admin.Services.SubStateManagers
{
    public class WeatherState : ISubState
    {
        public bool IsAutomatic { get; }

        private string _temperature;
        private string _weatherCode;
        private string _weatherIcon;
        private string _clouds;

        public WeatherState(bool isAutomaticState)
        {
            IsAutomatic = isAutomaticState;
        }

        // This has to be called from the job
        public void ProcessResult(string result)
        {
            // Reads main.temp, weather[0].id, weather[0].icon and clouds.all. Numbers are cast to
            // strings, and a missing object or array on any of these paths throws.
            var parsedResult = JObject.Parse(result);
            _temperature = (string)parsedResult["main"]["temp"];
            _weatherCode = (string)parsedResult["weather"][0]["id"];
            _weatherIcon = (string)parsedResult["weather"][0]["icon"];
            _clouds = (string)parsedResult["clouds"]["all"];
        }

        public JObject GetState()
        {
            return JObject.FromObject(new
            {
                type = "weather",
                manual = !IsAutomatic,
                state = new { temp = _temperature, id = _weatherCode, icon = _weatherIcon, clouds = _clouds }
            });
        }

        public JObject GetClientState()
        {
            return GetState();
        }

        /// <summary>
        /// Uses the key names temp, id, icon and clouds that WeatherController writes and GetState
        /// emits, so GetState output can be passed back in.
        /// </summary>
        public void SetState(JObject state)
        {
            _temperature = (string) state["state"]["temp"];
            _weatherCode = (string) state["state"]["id"];
            _weatherIcon = (string) state["state"]["icon"];
            _clouds = (string) state["state"]["clouds"];
        }
    }
}
