using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RefuseCarryFriend
{
    /// <summary>The Language setting: Auto follows the game's locale, else the system language.</summary>
    public enum UiLanguage
    {
        Auto,
        Chinese,
        English
    }

    /// <summary>
    /// Tiny UI localization helper. No resx, no dependencies — just a
    /// Chinese/English switch driven by the config `Language` setting and, when set to
    /// Auto, the game's current UI locale.
    /// </summary>
    internal static class L10n
    {
        public static UiLanguage Mode = UiLanguage.Auto;

        /// <summary>
        /// Starts as Chinese, so IsChinese, T and ConfigLabel give Chinese text until Refresh runs.
        /// </summary>
        private static bool _chinese = true;

        public static bool IsChinese => _chinese;

        /// <summary>Re-evaluate the language.</summary>
        public static void Refresh()
        {
            switch (Mode)
            {
                case UiLanguage.Chinese: _chinese = true;  break;
                case UiLanguage.English: _chinese = false; break;
                // Auto, and any value not listed above, uses detection.
                default:                 _chinese = DetectChinese(); break;
            }
        }

        /// <summary>Two-argument helper: pick zh or en based on the current UI language.</summary>
        public static string T(string zh, string en) => _chinese ? zh : en;

        /// <summary>
        /// Map an English config label (section name or key name) to the UI language.
        /// Returns null when the label isn't one we know.
        /// </summary>
        public static string ConfigLabel(string raw)
        {
            // Null or empty input gives null, just like an unknown label.
            if (string.IsNullOrEmpty(raw)) return null;
            switch (raw)
            {
                case "General":              return _chinese ? "通用设置" : "General";
                case "Escape Key":           return _chinese ? "脱落按键" : "Escape Key";
                case "Refuse Key":           return _chinese ? "拒绝按键" : "Refuse Key";
                case "Refuse Being Carried": return _chinese ? "拒绝被背起" : "Refuse Being Carried";
                case "Show Hint":            return _chinese ? "显示提示" : "Show Hint";
                case "Retry Window (s)":     return _chinese ? "重试时长 (秒)" : "Retry Window (s)";
                case "Language":             return _chinese ? "语言" : "Language";
                // Both spellings of the add-on name map to the same label.
                case "Refuse Carry Friend":
                case "RefuseCarryFriend":    return _chinese ? "拒绝被背起" : "Refuse Carry Friend";
                default:                     return null;
            }
        }

        // --- detection -------------------------------------------------------------

        /// <summary>
        /// Best-effort current UI language. Preference order:
        ///   1. The game's Unity Localization locale (reflection; tolerant of absent package).
        ///   2. Unity's Application.systemLanguage as a fallback when the game-locale API
        ///      isn't present.
        /// </summary>
        private static bool DetectChinese()
        {
            string code = TryReadGameLocaleCode();
            // A null or empty locale code falls through to the system language. The prefix test is
            // case-insensitive, so codes such as "zh", "zh-Hans" and "ZH-tw" all count as Chinese.
            if (!string.IsNullOrEmpty(code))
                return code.StartsWith("zh", System.StringComparison.OrdinalIgnoreCase);

            // If reading the system language throws, the result defaults to Chinese, matching the
            // initial value of _chinese.
            try
            {
                SystemLanguage sys = Application.systemLanguage;
                return sys == SystemLanguage.ChineseSimplified
                    || sys == SystemLanguage.ChineseTraditional
                    || sys == SystemLanguage.Chinese;
            }
            catch { return true; }
        }

        /// <summary>
        /// Read the active locale code via Unity's Localization package using reflection,
        /// without a compile-time reference to the package.
        /// </summary>
        private static string TryReadGameLocaleCode()
        {
            // Any reflection failure gives null, so detection falls back to the system language
            // instead of throwing.
            try
            {
                System.Type t = AccessTools.TypeByName("UnityEngine.Localization.Settings.LocalizationSettings");
                if (t == null) return null;
                object locale = t.GetProperty("SelectedLocale",
                    BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (locale == null) return null;
                object identifier = locale.GetType().GetProperty("Identifier")?.GetValue(locale);
                if (identifier == null) return null;
                return identifier.GetType().GetProperty("Code")?.GetValue(identifier) as string;
            }
            catch { return null; }
        }
    }
}
