using System;

namespace Rennomex
{
    /// <summary>
    /// The class calculate the azimuth and altitude of the sun.
    /// </summary>
    /// <remarks>
    /// Calculation can be used to measuring the azimuth and altitude of the sun for a specified date and time.
    /// Then we calculate the horizontal coordinates (azimuth and altitude) sun based on its ecliptical coordinates by using the following equations:
    /// 1. sin(a) = sin(l)sin(y)-cos(l)cos(y)sin(e)
    /// 2. cos(a)cos(A) = cos(l)sin(y)+sin(l)cos(y)sin(e)
    /// 3. cos(a)sin(A) = cos(y)cos(e)
    /// 4. tan(d) = (tan(H)cos(p)-sin(p)cos(p))cos(A)
    /// Where
    /// l = latitude of point on earth
    /// e = Obliquity of the ecliptic, or axial tilt, is the angle between an object's rotational axis and its orbital axis, or, equivalently, the angle between its equatorial plane and orbital plane. It is approximately equal to 23.4 degrees of arc for the Earth
    /// y = the Sun's ecliptical Longitude
    /// p = the latitude of point where the horizontal coordinates are calculated
    /// H = the local hour angle of the Sun at the point of calculation
    /// a = Altitude
    /// A = Azimuth
    /// </remarks>
    public static class SunPosition
    {
        private const double Deg2Rad = Math.PI / 180.0;
        private const double Rad2Deg = 180.0 / Math.PI;

        /// <summary>
        /// Calculate the azimuth and altitude of the sun
        /// </summary>
        /// <param name="dateTime">The date and time</param>
        /// <param name="latitude">The latitude of the location to observe the sun</param>
        /// <param name="longitude">The longitude of the location to observe the sun</param>
        /// <param name="outAzimuth">The azimuth of the sun, measured in radians from the north</param>
        /// <param name="outAltitude">The altitude of the sun, measured in radians</param>
        public static void CalculateSunPosition(DateTime dateTime, double latitude, double longitude, out double outAzimuth, out double outAltitude)
        {
            // Convert to UTC  
            dateTime = dateTime.ToUniversalTime();

            // Number of days from J2000.0.  
            double julianDate = 367 * dateTime.Year - (int)((7.0 / 4.0) * (dateTime.Year + (int)((dateTime.Month + 9.0) / 12.0))) + (int)((275.0 * dateTime.Month) / 9.0) + dateTime.Day - 730531.5;

            // The date term above counts days to midnight UTC of the date from the J2000.0 epoch
            // at noon. For example, 1 Jan 2000 gives -0.5.
            double julianCenturies = julianDate / 36525.0;

            // Sidereal Time  
            double siderealTimeHours = 6.6974 + 2400.0513 * julianCenturies + (366.2422 / 365.2422) * (dateTime.TimeOfDay.TotalHours);

            // Converts hours to degrees at 15 per hour, then adds longitude in degrees, east
            // positive.
            double siderealTimeUT = siderealTimeHours * 15 + longitude;

            // Refine to number of days (fractional) to specific time.  
            julianDate = julianDate + dateTime.TimeOfDay.TotalHours / 24.0;
            // Recomputes the centuries with the time of day included, for the solar terms below.
            julianCenturies = julianDate / 36525.0;

            // Solar Coordinates  
            double meanLongitude = CorrectAngle(Deg2Rad * (280.466 + 36000.77 * julianCenturies));
            double meanAnomaly = CorrectAngle(Deg2Rad * (357.529 + 35999.05 * julianCenturies));

            double equationOfCenter = Deg2Rad * ((1.915 - 0.005 * julianCenturies) * Math.Sin(meanAnomaly) + 0.02 * Math.Sin(2 * meanAnomaly));

            // Ecliptic longitude is the mean longitude plus the equation of center, wrapped to one
            // turn.
            double elipticalLongitude = CorrectAngle(meanLongitude + equationOfCenter);

            double obliquity = (23.439 - 0.013 * julianCenturies) * Deg2Rad;

            // Right Ascension  
            double rightAscension = Math.Atan2(Math.Cos(obliquity) * Math.Sin(elipticalLongitude), Math.Cos(elipticalLongitude));

            double declination = Math.Asin(Math.Sin(elipticalLongitude) * Math.Sin(obliquity));

            // Horizontal Coordinates  
            double hourAngle = CorrectAngle(siderealTimeUT * Deg2Rad) - rightAscension;

            // Brings an hour angle above pi down by one full turn.
            if (hourAngle > Math.PI)
            {
                hourAngle -= 2 * Math.PI;
            }

            // Latitude is given in degrees and converted here.
            double altitude = Math.Asin(Math.Sin(latitude * Deg2Rad) * Math.Sin(declination) + Math.Cos(latitude * Deg2Rad) * Math.Cos(declination) * Math.Cos(hourAngle));

            // Nominator and denominator for calculating Azimuth angle.  
            double azimuthNominator = -Math.Sin(hourAngle);
            double azimuthDenominator = Math.Tan(declination) * Math.Cos(latitude * Deg2Rad) - Math.Sin(latitude * Deg2Rad) * Math.Cos(hourAngle);

            // Atan alone returns only -pi/2..pi/2, so the branches below restore the quadrant and
            // give a result in [0, 2pi). A zero denominator divides to infinity and yields pi/2 or
            // -pi/2.
            double azimuth = Math.Atan(azimuthNominator / azimuthDenominator);

            if (azimuthDenominator < 0.0)
            {
                azimuth = azimuth + Math.PI;
            }
            else if (azimuthNominator < 0.0)
            {
                azimuth = azimuth + 2 * Math.PI;
            }

            outAltitude = altitude;
            outAzimuth = azimuth;
        }

        /// <summary>
        /// Force an angle to be within the range of [0, 2pi]
        /// </summary>
        /// <param name="angleInRadians">Angle measured in radians</param>
        /// <returns>Angle moddified to fit into the range of [0, 2pi]</returns>
        private static double CorrectAngle(double angleInRadians)
        {
            // For negative input, -pi/2 gives 3pi/2. An exact negative multiple of 2pi returns
            // 2pi, not 0.
            if (angleInRadians < 0)
            {
                return 2 * Math.PI - (Math.Abs(angleInRadians) % (2 * Math.PI));
            }

            if (angleInRadians > 2 * Math.PI)
            {
                // A value of exactly 2pi skips this branch and is returned unchanged.
                return angleInRadians % (2 * Math.PI);
            }

            return angleInRadians;
        }
    }
}
