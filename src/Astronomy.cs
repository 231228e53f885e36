/*
 * Computes local sunrise, sunset and day length for a date and position. Compute turns the date
 * into a Julian day and asks EventUtc for each event twice, the second time at the moment of the
 * first estimate to refine it. It then shifts the UTC minutes by the given offset. When either
 * event is missing, it flags polar day or night from the signs of latitude and declination. Clock,
 * Length and DayProgress format or measure a SunTimes for display.
 */
using System;

namespace ClearDesk
{
    internal static class Astronomy
    {
        private static double Rad(double d) { return d * Math.PI / 180.0; }
        private static double Deg(double r) { return r * 180.0 / Math.PI; }

        /// <summary>
        /// Gregorian Julian day at 0h UT. January and February are counted as months 13 and 14 of
        /// the previous year, and b is the century leap-year correction. All divisions here are
        /// integer divisions.
        /// </summary>
        private static double JulianDay(int y, int m, int d)
        {
            if (m <= 2) { y -= 1; m += 12; }
            int a = y / 100;
            int b = 2 - a + a / 4;
            return Math.Floor(365.25 * (y + 4716)) + Math.Floor(30.6001 * (m + 1)) + d + b - 1524.5;
        }

        /// <summary>
        /// Julian centuries since the epoch JD 2451545.0; this is the time variable t that Sun
        /// expects.
        /// </summary>
        private static double Century(double jd) { return (jd - 2451545.0) / 36525.0; }

        // NOAA's low-accuracy solar equations.
        private static void Sun(double t, out double eqTime, out double decl)
        {
            // l0 is the mean longitude, m the mean anomaly and e the orbit eccentricity; all
            // except e are in degrees.
            double l0 = (280.46646 + t * (36000.76983 + t * 0.0003032)) % 360.0;
            double m = 357.52911 + t * (35999.05029 - 0.0001537 * t);
            double e = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
            double mr = Rad(m);
            double center = Math.Sin(mr) * (1.914602 - t * (0.004817 + 0.000014 * t)) + Math.Sin(2 * mr) * (0.019993 - 0.000101 * t) + Math.Sin(3 * mr) * 0.000289;
            double lambda = l0 + center;
            double omega = 125.04 - 1934.136 * t;
            // Apparent longitude: the true longitude corrected for aberration and, through omega,
            // for nutation.
            double app = lambda - 0.00569 - 0.00478 * Math.Sin(Rad(omega));
            double obliq0 = 23.0 + (26.0 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60.0) / 60.0;
            double obliq = obliq0 + 0.00256 * Math.Cos(Rad(omega));
            decl = Deg(Math.Asin(Math.Sin(Rad(obliq)) * Math.Sin(Rad(app))));
            double y = Math.Pow(Math.Tan(Rad(obliq) / 2.0), 2);
            double l0r = Rad(l0);
            // The bracketed term is in radians; after conversion to degrees, each degree of
            // rotation is worth 4 minutes, so eqTime comes out in minutes.
            eqTime = 4.0 * Deg(y * Math.Sin(2 * l0r) - 2 * e * Math.Sin(mr) + 4 * e * y * Math.Sin(mr) * Math.Cos(2 * l0r) - 0.5 * y * y * Math.Sin(4 * l0r) - 1.25 * e * e * Math.Sin(2 * mr));
        }

        // Offset from the start of the day, in minutes. NaN when the sun never crosses the horizon that day.
        private static double EventUtc(bool rise, double jd, double lat, double lon)
        {
            double eqTime, decl;
            Sun(Century(jd), out eqTime, out decl);
            // 90.833 degrees puts the sun's centre just below the horizon, which allows for
            // refraction and the radius of the solar disc.
            double zenith = 90.833;
            double cos = Math.Cos(Rad(zenith)) / (Math.Cos(Rad(lat)) * Math.Cos(Rad(decl))) - Math.Tan(Rad(lat)) * Math.Tan(Rad(decl));
            // A value outside [-1, 1] has no arc cosine. cos above 1 means the sun stays below
            // this zenith all day, and below -1 means it stays above.
            if (cos > 1 || cos < -1) return double.NaN;
            double hour = Math.Acos(cos);
            if (!rise) hour = -hour;
            // Solar noon in UTC minutes is 720, minus 4 minutes per degree of east longitude,
            // minus eqTime; the hour angle then moves it earlier for sunrise and later for sunset.
            // For example, at longitude 0 with eqTime 0 and a 90° hour angle, sunrise is 720 − 360
            // = 360, which is 06:00 UTC.
            return 720.0 - 4.0 * (lon + Deg(hour)) - eqTime;
        }

        internal sealed class SunTimes
        {
            public DateTime? Sunrise;
            public DateTime? Sunset;
            public bool PolarDay;
            public bool PolarNight;
            /// <summary>
            /// Null unless both times exist; otherwise it is sunset minus sunrise.
            /// </summary>
            public TimeSpan? DayLength
            {
                get
                {
                    if (!Sunrise.HasValue || !Sunset.HasValue) return null;
                    DateTime? set = Sunset, rise = Sunrise;
                    return set.HasValue && rise.HasValue ? set.Value - rise.Value : (TimeSpan?)null;
                }
            }
        }

        internal static SunTimes Compute(double lat, double lon, DateTime localDate, double utcOffsetHours)
        {
            SunTimes result = new SunTimes();
            double jd = JulianDay(localDate.Year, localDate.Month, localDate.Day);
            Func<bool, DateTime?> event_ = delegate(bool rise)
            {
                double off = EventUtc(rise, jd, lat, lon);
                if (double.IsNaN(off)) return null;
                // The second pass recomputes the solar position at the first estimate's moment (jd
                // plus off/1440 days). The result is still measured from the start of jd's day,
                // because EventUtc uses jd only to compute t.
                off = EventUtc(rise, jd + off / 1440.0, lat, lon);
                if (double.IsNaN(off)) return null;
                // East longitudes give negative UTC minutes. At longitude 120 with a 90° hour
                // angle and eqTime 0, off is 720 − 4·210 = −120, and adding 8·60 gives 360, which
                // is 06:00 on localDate.
                return new DateTime(localDate.Year, localDate.Month, localDate.Day).AddMinutes(off + utcOffsetHours * 60.0);
            };
            result.Sunrise = event_(true);
            result.Sunset = event_(false);
            // If either event is missing, both are cleared, so a SunTimes never holds just one of
            // them.
            if (result.Sunrise == null || result.Sunset == null)
            {
                double eqTime, decl;
                Sun(Century(jd), out eqTime, out decl);
                // The sun is up all day when latitude and declination lie in the same hemisphere.
                // At latitude 70 with declination +20 this gives polar day; at latitude −70 with
                // the same declination it gives polar night.
                bool sunUp = (lat >= 0) == (decl > 0);
                result.PolarDay = sunUp;
                result.PolarNight = !sunUp;
                result.Sunrise = null; result.Sunset = null;
            }
            return result;
        }

        internal static string Clock(DateTime? t) { return t == null ? "--:--" : t.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture); }

        internal static string Length(TimeSpan? d)
        {
            // Total hours are truncated rather than taking the Hours component, so spans over a
            // day still show; 13.5 hours prints as 13 hours and 30 minutes.
            return d == null ? "—" : ((int)d.Value.TotalHours).ToString() + " 小时 " + d.Value.Minutes.ToString() + " 分";
        }

        internal static double? DayProgress(SunTimes t, DateTime now)
        {
            // Returns the fraction of daylight elapsed, from 0 at sunrise to 1 at sunset, so 3
            // hours into a 12-hour day gives 0.25. It is null outside daylight or when either time
            // is missing.
            if (t.Sunrise == null || t.Sunset == null || now < t.Sunrise || now > t.Sunset) return null;
            return (now - t.Sunrise.Value).TotalSeconds / (t.Sunset.Value - t.Sunrise.Value).TotalSeconds;
        }
    }
}
