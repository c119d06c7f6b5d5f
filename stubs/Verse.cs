// A plain stand-in for the game's Verse assembly: only what the mod calls, plus the state and the
// loader a host (the tests, example/) needs to play the game's part. It is not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Writes straight to the console, unlike Verse, which keeps these messages in the game's log
    /// window.
    /// </summary>
    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.Error.WriteLine(text);
    }

    public static class Rand
    {
        /// <summary>
        /// An unseeded System.Random, so runs cannot be repeated, unlike Verse.Rand, whose seed can
        /// be set and its state pushed.
        /// </summary>
        private static readonly Random random = new Random();
        /// <summary>In [0, 1).</summary>
        public static float Value => random.Next(1 << 24) / (float)(1 << 24);
        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
    }

    public enum Gender { None, Male, Female }

    public enum NameStyle { Full, Numeric }

    public abstract class Name
    {
        public abstract string ToStringFull { get; }
        public abstract string ToStringShort { get; }
        public abstract bool Numerical { get; }
    }

    public class NameSingle : Name
    {
        private readonly bool numerical;
        public NameSingle(string name, bool numerical = false)
        {
            Name = name;
            this.numerical = numerical;
        }
        public string Name { get; }
        public override string ToStringFull => Name;
        public override string ToStringShort => Name;
        public override bool Numerical => numerical;
        public override string ToString() => Name;
    }

    public class Def
    {
        public string defName;
        public string label;
    }

    public class JobDef : Def { }

    public class Job
    {
        public JobDef def;
        public Thing targetA;
        public Job(JobDef def, Thing targetA)
        {
            this.def = def;
            this.targetA = targetA;
        }
    }

    public class Thing
    {
        public string label = "animal";
        public RimWorld.Faction Faction;
        /// <summary>
        /// A plain field that starts true, where the game works out Spawned from whether the thing
        /// is on a map.
        /// </summary>
        public bool Spawned = true;
        public string LabelIndefinite() => ("aeiou".IndexOf(label[0]) >= 0 ? "an " : "a ") + label;
    }

    public class RaceProperties { public bool Animal; }
    public class Pawn_JobTracker { public Job curJob; }

    public class Pawn_RelationsTracker
    {
        public readonly List<(RimWorld.PawnRelationDef def, Pawn otherPawn)> DirectRelations = new();
        public bool DirectRelationExists(RimWorld.PawnRelationDef def, Pawn otherPawn) => DirectRelations.Contains((def, otherPawn));
        public Pawn GetFirstDirectRelationPawn(RimWorld.PawnRelationDef def, Predicate<Pawn> predicate = null) =>
            DirectRelations.FirstOrDefault(r => r.def == def && (predicate == null || predicate(r.otherPawn))).otherPawn;
    }

    public class Pawn : Thing
    {
        public Name Name;
        public Gender gender;
        public RaceProperties RaceProps = new();
        public Pawn_JobTracker jobs = new();
        public Pawn_RelationsTracker relations = new();
        public bool Drafted;
        /// <summary>Read by QuestUtility.IsQuestLodger.</summary>
        public bool questLodger;
        public override string ToString() => Name?.ToStringShort ?? LabelIndefinite();
    }

    public static class Messages
    {
        /// <summary>
        /// Prints the text instead of showing it on screen as the game does; lookTarget is ignored.
        /// </summary>
        public static void Message(string text, Thing lookTarget, RimWorld.MessageTypeDef def) => Console.WriteLine($"Message ({def.defName}): {text}");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public static class TranslatorStandIn
    {
        /// <summary>The keyed string filled with args; an unknown key comes back as itself.</summary>
        public static string Translate(this string key, params object[] args) =>
            GameHost.Keyed.TryGetValue(key, out var text) ? string.Format(CultureInfo.InvariantCulture, text, args) : key;
    }

    public class ModContentPack
    {
        public string RootDir, Name, PackageId;
    }

    public abstract class Mod
    {
        private ModSettings settings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) => Content = content;

        /// <summary>Loads T from the settings folder's config file; defaults when there is none.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (settings != null) return (T)settings;
            var path = Path.Combine(GameHost.SettingsFolder, "Config", $"Mod_{Content.PackageId}_{typeof(T).Name}.xml");
            var loaded = new T { path = path };
            if (File.Exists(path)) Scribe_Values.Expose(loaded, XElement.Load(path), saving: false);
            settings = loaded;
            return loaded;
        }

        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    public abstract class ModSettings
    {
        internal string path;
        public virtual void ExposeData() { }

        public void Write()
        {
            var root = new XElement("ModSettings");
            Scribe_Values.Expose(this, root, saving: true);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            root.Save(path);
        }
    }

    public static class Scribe_Values
    {
        private static XElement node;
        private static bool saving;

        internal static void Expose(ModSettings settings, XElement root, bool saving)
        {
            node = root;
            Scribe_Values.saving = saving;
            try { settings.ExposeData(); }
            finally { node = null; }
        }

        /// <summary>Writes the value under its label, or reads it back; a missing label gives the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (node == null) return;
            if (saving)
            {
                node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
                return;
            }
            var element = node.Element(label);
            value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The settings window's renderer: prints each control as a line and numbers sliders,
    /// checkboxes and buttons in drawing order. Input set for a number is used by the next draw.
    /// </summary>
    public class Listing_Standard
    {
        /// <summary>Control number to slider value; for a checkbox or button, any entry is a click.</summary>
        public static readonly Dictionary<int, float> Input = new();
        private int control;

        /// <summary>
        /// Ignores the rect and only resets the control numbering, where the game's
        /// Listing_Standard lays out and draws its controls inside the rect.
        /// </summary>
        public void Begin(Rect rect) => control = 0;
        public void End() => Input.Clear();
        public void Gap(float gapHeight = 12f) => Console.WriteLine();

        public void Label(string label, float maxHeight = -1f, string tooltip = null) =>
            Console.WriteLine(tooltip == null ? label : $"{label}  ({tooltip})");

        /// <summary>
        /// Returns the stored input for its number clamped to min..max, so 150 with a max of 100
        /// gives 100. The game's slider instead returns the value the user drags to.
        /// </summary>
        public float Slider(float value, float min, float max)
        {
            if (Input.TryGetValue(control, out var input)) value = Math.Min(Math.Max(input, min), max);
            Console.WriteLine($"[{control++}] slider {value} ({min}..{max})");
            return value;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (Input.ContainsKey(control)) checkOn = !checkOn;
            Console.WriteLine($"[{control++}] [{(checkOn ? "x" : " ")}] {label}  ({tooltip})");
        }

        public bool ButtonTextLabeled(string label, string buttonLabel)
        {
            bool clicked = Input.ContainsKey(control);
            Console.WriteLine($"[{control++}] {label} <{buttonLabel}>");
            return clicked;
        }
    }

    /// <summary>Plays the game's start for one mod folder.</summary>
    public static class GameHost
    {
        public static string SettingsFolder = ".";
        public static readonly Dictionary<string, string> Keyed = new();
        public static readonly Dictionary<string, Def> Defs = new();
        public static readonly List<Mod> Mods = new();

        /// <summary>
        /// Reads About/About.xml, loads Assemblies/*.dll, the keyed strings and the defs, constructs
        /// each Mod subclass and runs each [StaticConstructorOnStartup] class constructor.
        /// </summary>
        public static void Load(string modFolder, string settingsFolder)
        {
            SettingsFolder = settingsFolder;
            var about = XElement.Load(Path.Combine(modFolder, "About", "About.xml"));
            var content = new ModContentPack { RootDir = modFolder, Name = (string)about.Element("name"), PackageId = (string)about.Element("packageId") };
            var assemblies = Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll").Select(LoadAssembly).ToList();
            foreach (var file in XmlFiles(modFolder, "Languages", "English", "Keyed"))
                foreach (var entry in XElement.Load(file).Elements()) Keyed[entry.Name.LocalName] = entry.Value;
            foreach (var file in XmlFiles(modFolder, "Defs"))
                foreach (var node in XElement.Load(file).Elements()) LoadDef(node, assemblies);
            var types = assemblies.SelectMany(a => a.GetTypes()).ToList();
            foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                Mods.Add((Mod)Activator.CreateInstance(type, content));
            foreach (var type in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        /// <summary>The copy the host already references, else the file.</summary>
        private static Assembly LoadAssembly(string file)
        {
            try { return Assembly.Load(AssemblyName.GetAssemblyName(file)); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
        }

        private static IEnumerable<string> XmlFiles(params string[] folder)
        {
            var path = Path.Combine(folder);
            return Directory.Exists(path) ? Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories) : new string[0];
        }

        private static void LoadDef(XElement node, List<Assembly> modAssemblies)
        {
            var type = typeof(Def).Assembly.GetTypes().First(t => t.Name == node.Name.LocalName && typeof(Def).IsAssignableFrom(t));
            var def = (Def)Activator.CreateInstance(type);
            foreach (var field in node.Elements())
            {
                var info = type.GetField(field.Name.LocalName);
                info.SetValue(def, info.FieldType == typeof(Type)
                    ? modAssemblies.Select(a => a.GetType(field.Value)).First(t => t != null)
                    : field.Value);
            }
            Defs[def.defName] = def;
        }
    }
}
