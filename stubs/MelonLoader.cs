// Stand-in for MelonLoader: the mod attributes, the MelonMod base class, the console logger and the
// preferences kept in UserData/MelonPreferences.cfg as TOML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Tomlyn;
using Tomlyn.Model;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Version and author are dropped here; MelonLoader keeps them on the attribute.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here; MelonLoader stores them on the attribute.
        /// </summary>
        public MelonGameAttribute(string developer, string name)
        {
        }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _loggerInstance;

        public MelonLogger.Instance LoggerInstance => _loggerInstance ??=
            new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string text)
            {
                // Writes only to the console; MelonLoader also writes to its log file.
                Console.WriteLine($"[{_name}] {text}");
            }

            public void Warning(string text)
            {
                Console.WriteLine($"[{_name}] [WARNING] {text}");
            }

            public void Error(string text)
            {
                Console.WriteLine($"[{_name}] [ERROR] {text}");
            }
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();

        public static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            MelonPreferences_Category category = new MelonPreferences_Category(identifier);
            _categories.Add(category);
            return category;
        }

        /// <summary>
        /// Writes every entry's current value, keeping the file's other tables.
        /// </summary>
        public static void Save()
        {
            TomlTable model = ReadFile();
            foreach (MelonPreferences_Category category in _categories)
            {
                if (!(model.TryGetValue(category.Identifier, out object found) && found is TomlTable table))
                {
                    table = new TomlTable();
                    model[category.Identifier] = table;
                }
                foreach (MelonPreferences_Entry entry in category.Entries)
                {
                    table[entry.Identifier] = entry.BoxedValue switch
                    {
                        int number => (long)number,
                        float number => (double)number,
                        object other => other,
                    };
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Toml.FromModel(model));
        }

        /// <summary>
        /// Host call: forgets the categories created so far, as a restart of the game would.
        /// </summary>
        public static void Reset()
        {
            _categories.Clear();
        }

        /// <summary>
        /// A file that is not valid TOML holds no values, so every entry takes its default.
        /// </summary>
        internal static TomlTable ReadFile()
        {
            return File.Exists(FilePath) && Toml.TryToModel(File.ReadAllText(FilePath), out TomlTable model, out _)
                ? model
                : new TomlTable();
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
        }

        internal string Identifier { get; }

        /// <summary>
        /// Takes the value stored in the file when it converts to T, else the default.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            T value = default_value;
            if (MelonPreferences.ReadFile().TryGetValue(Identifier, out object found) && found is TomlTable table &&
                table.TryGetValue(identifier, out object stored))
            {
                try
                {
                    value = (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception exception) when (exception is FormatException || exception is InvalidCastException ||
                    exception is OverflowException)
                {
                    value = default_value;
                }
            }

            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier, value);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier)
        {
            Identifier = identifier;
        }

        internal string Identifier { get; }

        internal abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier)
        {
            Value = value;
        }

        public T Value { get; set; }

        internal override object BoxedValue => Value;
    }
}
