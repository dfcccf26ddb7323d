/*
 * Holds the shared constants for the service layer: the data folder name and the %AppData% path
 * built from it, file names, a list time format, a status placeholder and byte acknowledgement
 * codes. It also has small static helpers that give back their input key either unchanged or with
 * a number appended.
 */
using System;

namespace MelriVan.Services
{
    /// <summary>程序数据目录、文件名与格式常量（服务层按 App.* 引用）</summary>
    public static class App
    {
        public const string DataDirName = "MelriVan";

        public static class File
        {
            public const string NoticesFileName = "notices.json";
            public const string ConfigFileName = "config.json";
        }

        public static class Time
        {
            public const string NoticeListTimeFormat = "yyyy-MM-dd HH:mm";
        }

        public static class Status
        {
            public const string FpsPlaceholder = "FPS --";
        }

        /// <summary>%AppData%\MelriVan</summary>
        public static string DataDir =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataDirName);
    }
}

namespace MelriVan.Constants
{
    /// <summary>IME_PASTE_ACK 的回执码</summary>
    public static class ImeAck
    {
        public const byte Ok = 0;
        public const byte Empty = 1;
        public const byte ImeDenied = 2;
    }
}

namespace MelriVan.Strings
{
    public static class Txt
    {
        /// <summary>
        /// Yields the property's own name as its text.
        /// </summary>
        public static string QqxPanCancel => nameof(QqxPanCancel);
    }
}

namespace MelriVan.Resources
{
    public static class Localizer
    {
        /// <summary>
        /// Returns the argument unchanged, so callers get back exactly the text they pass in.
        /// </summary>
        public static string L(string s) => s;
    }
}

namespace MelriVan.I18n
{
    public static class Translator
    {
        public static string t(string key) => key;
        /// <summary>
        /// Joins key and number with one space, and the number is formatted with the current
        /// culture. For key "x" and n 2.5 the result is "x 2.5".
        /// </summary>
        public static string ti(string key, double n) => key + " " + n;
    }
}
