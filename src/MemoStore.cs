/*
 * Keeps the four memo strings in memory. They are loaded lazily from memo.json in the roaming
 * application data folder on first access. After each SetSlot, the whole array is rewritten and
 * Changed is raised.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// 4枠メモの中身。%APPDATA%\DesktopMediaPlayer\memo.json に保存。
    /// </summary>
    internal static class MemoStore
    {
        public const int SlotCount = 4;

        private static string[] _slots;

        public static event Action Changed;

        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DesktopMediaPlayer", "memo.json");

        public static string[] Slots
        {
            get
            {
                if (_slots == null) Load();
                return _slots;
            }
        }

        private static void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath);
                    var arr = JsonConvert.DeserializeObject<string[]>(json);
                    // A file holding null or a different number of entries is ignored; the empty
                    // slots used instead overwrite it on the next save.
                    if (arr != null && arr.Length == SlotCount)
                    {
                        _slots = arr;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("MemoStore load failed: " + ex.Message);
            }
            // Reached for a missing file, an unusable array or an exception. Entries start as
            // null, not "".
            _slots = new string[SlotCount];
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Going through Slots loads the file first if it has not been read yet.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Slots, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Log("MemoStore save failed: " + ex.Message);
            }
        }

        public static void SetSlot(int index, string text)
        {
            // An out-of-range index is ignored without saving or raising Changed.
            if (index < 0 || index >= SlotCount) return;
            // Null is stored as an empty string.
            Slots[index] = text ?? "";
            Save();
            Changed?.Invoke();
        }
    }
}
