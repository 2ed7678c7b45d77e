using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DesktopMediaPlayer
{
    // カレンダーの予定を JSON で %AppData%\DesktopMediaPlayer\calendar.json に保存する。
    // 単一インスタンスの static クラス。Changed イベント経由で UI に通知。

    internal sealed class CalendarEvent
    {
        /// <summary>
        /// Computed only; the JSON stores Date and Time separately.
        /// </summary>
        [JsonIgnore]
        public DateTime When => Date.Date + Time;
        /// <summary>
        /// A new id is made on every construction; on load the value from the file then overwrites
        /// it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime Date { get; set; }
        public TimeSpan Time { get; set; }
        public string Text { get; set; }
    }

    internal static class CalendarStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DesktopMediaPlayer", "calendar.json");

        private static List<CalendarEvent> _events;

        public static event Action Changed;

        public static List<CalendarEvent> Events
        {
            get
            {
                // Loaded lazily on first access; a missing or empty file gives an empty list. An
                // unreadable file is read again on the next access and an empty list is given
                // meanwhile, so callers never see null.
                if (_events == null) Load();
                return _events ?? new List<CalendarEvent>();
            }
        }

        private static void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    _events = JsonConvert.DeserializeObject<List<CalendarEvent>>(File.ReadAllText(FilePath)) ?? new List<CalendarEvent>();
                else
                    _events = new List<CalendarEvent>();
            }
            catch (Exception ex)
            {
                Logger.Log("CalendarStore load failed: " + ex.Message);
                // A failed load leaves _events null, so the file is not overwritten by Save and is
                // read again on the next access.
            }
        }

        private static void Save()
        {
            // Nothing was loaded from a file that could not be read, so it is kept as it stands.
            if (_events == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The whole list is rewritten on every change; a failed write is only logged, so
                // memory and the file can differ until the next save.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Events, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Log("CalendarStore save failed: " + ex.Message);
            }
        }

        public static void Add(DateTime date, TimeSpan time, string text)
        {
            Events.Add(new CalendarEvent { Date = date.Date, Time = time, Text = text });
            // Keeps the file in chronological order; ForDate sorts again and does not rely on
            // this.
            Events.Sort((a, b) => a.When.CompareTo(b.When));
            Save();
            Changed?.Invoke();
        }

        public static void Remove(string id)
        {
            // An unknown id removes nothing but still saves and raises Changed.
            Events.RemoveAll(e => e.Id == id);
            Save();
            Changed?.Invoke();
        }

        public static List<CalendarEvent> ForDate(DateTime date)
        {
            return Events
                .Where(e => e.Date.Date == date.Date)
                .OrderBy(e => e.Time)
                .ToList();
        }

        public static HashSet<DateTime> DatesWithEventsInMonth(int year, int month)
        {
            return new HashSet<DateTime>(Events
                .Where(e => e.Date.Year == year && e.Date.Month == month)
                .Select(e => e.Date.Date));
        }
    }
}
