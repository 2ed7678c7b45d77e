using System;
using System.Collections.Generic;

namespace DesktopMediaPlayer
{
    /// <summary>Weather data for one JMA forecast region.
    /// WeatherCode is JMA 3-digit and starts with 1=晴 2=曇 3=雨 4=雪 5=雷を伴う雨.</summary>
    sealed class WeatherSnapshot
    {
        public string? AreaName;
        public string? WeatherText;
        public string? WeatherCode;
        public string? Pop;                   // 降水確率
        public string? TempMin;               // 最低気温
        public string? TempMax;               // 最高気温
        public DateTime FetchedAt;
        public List<DayForecast>? Days;       // forecast strip, one entry per day
        /// <summary>
        /// The panel appends "°" only when this is non-null.
        /// </summary>
        public string? CurrentTemp;           // current observed temperature; null if unavailable
    }

    /// <summary>One day of the forecast strip — label, weather code, min/max temperature.</summary>
    sealed class DayForecast
    {
        public string? Label;
        public string? WeatherCode;
        public string? TempMin;
        public string? TempMax;
    }
}
