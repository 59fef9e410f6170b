/*
 * Holds a time scale and a time string and stamps every change with a fresh GUID and UTC
 * timestamp. GetClientState returns the same JObject as GetState.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Admin.Services.SubStateManagers
{
    public class TimeState : ISubState
    {
        public bool IsAutomatic { get; }

        private string _time;
        private string _utcTime;
        private string _guid;
        /// <summary>
        /// The scale stays 1 until SetState overwrites it.
        /// </summary>
        private int _timeScale = 1;

        public TimeState(bool isAutomaticState)
        {
            IsAutomatic = isAutomaticState;
            // Both calls run so that a new state has a time, a GUID and a UTC stamp before its
            // first GetState.
            CalculateTimeString();
            ResetUniqueValues();
        }

        public JObject GetState()
        {
            return JObject.FromObject(new
            {
                type = "time",
                manual = !IsAutomatic,
                state = new { timeScale = _timeScale, messageGUID = _guid, time = _time, utc = _utcTime }
            });
        }

        public JObject GetClientState()
        {
            return GetState();
        }

        public void SetState(JObject state)
        {
            // The int cast needs timeScale to be present; TimeController always writes it.
            _timeScale = (int) state["state"]["timeScale"];
            _time = (string) state["state"]["time"];
            ResetUniqueValues();
        }

        /// <summary>
        /// messageGUID and utc change on every SetState, so two states with equal values still
        /// differ. utc uses the ISO 8601 round-trip ("o") format.
        /// </summary>
        private void ResetUniqueValues()
        {
            _guid = Guid.NewGuid().ToString();
            _utcTime = DateTime.UtcNow.ToString("o");
        }

        /// <summary>
        /// Pads each part to two digits and joins them with '*': at 9:05:03 local time the result
        /// is "09*05*03". It runs only from the constructor.
        /// </summary>
        private void CalculateTimeString()
        {
            var timeFormatList = new List<string>();
            timeFormatList.Add(DateTime.Now.Hour.ToString());
            timeFormatList.Add(DateTime.Now.Minute.ToString());
            timeFormatList.Add(DateTime.Now.Second.ToString());

            for (var i = 0; i < timeFormatList.Count; i++)
            {
                if (timeFormatList[i].Length < 2)
                {
                    timeFormatList[i] = "0" + timeFormatList[i];
                }
            }

            _time = string.Join("*", timeFormatList);
        }
    }
}
