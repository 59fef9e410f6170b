using System;
using UnityEngine;

namespace Rennomex
{
    /// <summary>
    /// Turns the sun (this object, a directional light) to the azimuth and altitude that SunPosition gives
    /// for the simulated time at the building.
    /// </summary>
    public class Sun_System : MonoBehaviour
    {
        [Header("Location")]
        public float latitude = 58.38f;
        public float longitude = 26.72f;

        /// <summary>
        /// The light shines along its forward, from the sun: pitched down by the altitude and facing away
        /// from the azimuth (north is +z, east is +x).
        /// </summary>
        public void SetTime(DateTime time)
        {
            SunPosition.CalculateSunPosition(time, latitude, longitude, out double azimuth, out double altitude);
            transform.rotation = Quaternion.Euler((float)(altitude * 180 / Math.PI), (float)(azimuth * 180 / Math.PI) + 180, 0);
        }
    }
}
