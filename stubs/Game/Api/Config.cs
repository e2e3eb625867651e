// Game stand-in: translations, paths and the runtime environment.
namespace Vintagestory.API.Config
{
    public static class Lang
    {
        private static readonly Dictionary<string, string> entries = new();
        public static string CurrentLocale { get; set; } = "en";

        /// <summary>Loads a lang file's entries under its domain.</summary>
        public static void Load(string domain, Dictionary<string, string> values)
        {
            foreach (var kv in values) entries[kv.Key.Contains(':') ? kv.Key : domain + ":" + kv.Key] = kv.Value;
        }

        private static string Full(string key) => key.Contains(':') ? key : "game:" + key;

        public static string Get(string key, params object[] args)
        {
            if (key == null) return null;
            var text = entries.TryGetValue(Full(key), out var v) ? v : key;
            try { return args == null || args.Length == 0 ? text : string.Format(text, args); }
            catch (FormatException) { return text; }
        }
        /// <summary>
        /// The langcode is ignored here, unlike the game, which translates into that language.
        /// </summary>
        public static string GetL(string langcode, string key, params object[] args) => Get(key, args);
        public static string GetIfExists(string key, params object[] args) => HasTranslation(key) ? Get(key, args) : null;
        public static string GetMatching(string key, params object[] args) => Get(key, args);
        public static string GetUnformatted(string key) => entries.TryGetValue(Full(key), out var v) ? v : key;
        public static bool HasTranslation(string key, bool findWildcarded = true) => entries.ContainsKey(Full(key));
    }

    public static class RuntimeEnv
    {
        public static float GUIScale = 1f;
        public static int MainThreadId;
        /// <summary>
        /// Always Linux in this stub; the game reports the host system.
        /// </summary>
        public static OS OS => OS.Linux;
        public static bool DebugOutOfRangeBlockAccess;
    }

    public enum OS { Windows, Mac, Linux }

    public static class GamePaths
    {
        public static string DataPath { get; set; } = "hostdata";
        public static string ModConfig => Path.Combine(DataPath, "ModConfig");
        public static string Saves => Path.Combine(DataPath, "Saves");
        public static string Logs => Path.Combine(DataPath, "Logs");
        public static string Cache => Path.Combine(DataPath, "Cache");
        public static string AssetsPath { get; set; } = "assets";
    }
}
