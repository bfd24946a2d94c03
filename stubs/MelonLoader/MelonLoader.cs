// Stand-in for MelonLoader, the mod loader that runs WeatherGB inside the game: the MelonMod
// base class, the console logger and the preferences file. Preferences live in
// UserData/MelonPreferences.cfg under the working directory (the game folder), through Tomlet.
using System;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; } = new MelonLogger.Instance();

        public virtual void OnInitializeMelon() { }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }

        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.WriteLine(txt);

        public static void Warning(string txt) => Console.WriteLine("[Warning] " + txt);

        public static void Error(string txt) => Console.Error.WriteLine("[Error] " + txt);

        public class Instance
        {
            public void Msg(string txt) => MelonLogger.Msg(txt);
        }
    }

    public static class MelonPreferences
    {
        internal static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name) => new MelonPreferences_Category(identifier);
    }

    public class MelonPreferences_Category
    {
        private readonly string _identifier;

        internal MelonPreferences_Category(string identifier)
        {
            _identifier = identifier;
        }

        // An entry the file holds keeps the user's value; a missing one is written with its default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null)
        {
            string path = MelonPreferences.FilePath;
            TomlDocument doc = File.Exists(path) ? TomlParser.ParseFile(path) : TomlDocument.CreateEmpty();
            if (!doc.ContainsKey(_identifier)) doc.PutValue(_identifier, new TomlTable());
            TomlTable table = doc.GetSubTable(_identifier);
            if (table.ContainsKey(identifier))
                return new MelonPreferences_Entry<T> { Value = TomletMain.To<T>(table.GetValue(identifier)) };

            TomlValue value = TomletMain.ValueFrom(default_value);
            value.Comments.PrecedingComment = display_name;
            table.PutValue(identifier, value);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, doc.SerializedValue);
            return new MelonPreferences_Entry<T> { Value = default_value };
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
