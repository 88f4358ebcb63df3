/*
 * Stand-in of RimWorld's start-up, translation, content and saving: loads a mod folder as the
 * game does (Defs, Keyed strings, Textures, Assemblies, then [DefOf] binding and
 * [StaticConstructorOnStartup] classes) and writes things to XML. Not part of the mod.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class ModLoader
    {
        public static readonly List<Def> defs = new List<Def>();
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();
        internal static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };

        /// <summary>Loads the stand-in's Core folder, then the mod folder found at or above modStart.</summary>
        public static string LoadCoreAndMod(string modStart)
        {
            var mod = Path.GetFullPath(modStart);
            while (!File.Exists(Path.Combine(mod, "About", "About.xml"))) mod = Path.GetDirectoryName(mod);
            var folders = new[] { Path.Combine(AppContext.BaseDirectory, "Core"), mod };
            var pending = new List<(Def, XElement)>();
            foreach (var folder in folders)
            {
                foreach (var file in Files(folder, "Defs", "*.xml"))
                    foreach (var e in XDocument.Load(file).Root.Elements())
                    {
                        var def = (Def)Activator.CreateInstance(FindType(e.Name.LocalName));
                        def.defName = e.Element("defName").Value; defs.Add(def); pending.Add((def, e));
                    }
                foreach (var file in Files(folder, Path.Combine("Languages", "English", "Keyed"), "*.xml"))
                    foreach (var e in XDocument.Load(file).Root.Elements()) keyed[e.Name.LocalName] = e.Value;
                var texRoot = Path.Combine(folder, "Textures");
                foreach (var file in Files(folder, "Textures", "*.png"))
                {
                    var b = File.ReadAllBytes(file); // width and height sit big-endian in the PNG's IHDR chunk
                    var path = Path.ChangeExtension(file.Substring(texRoot.Length + 1), null).Replace('\\', '/');
                    textures[path] = new Texture2D(b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
                }
                foreach (var file in Files(folder, "Assemblies", "*.dll")) assemblies.Add(Assembly.LoadFrom(file));
            }
            foreach (var (def, e) in pending) Fill(def, e);
            foreach (var def in defs) def.ResolveReferences();
            var types = assemblies.SelectMany(a => a.GetTypes()).ToList();
            foreach (var t in types.Where(t => t.IsDefined(typeof(DefOfAttribute))))
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                    f.SetValue(null, defs.FirstOrDefault(d => f.FieldType.IsInstanceOfType(d) && d.defName == f.Name));
            foreach (var t in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            return mod;
        }

        static IEnumerable<string> Files(string folder, string sub, string pattern) =>
            Directory.Exists(Path.Combine(folder, sub)) ? Directory.GetFiles(Path.Combine(folder, sub), pattern, SearchOption.AllDirectories).OrderBy(f => f) : Enumerable.Empty<string>();

        static Type FindType(string name) => assemblies.SelectMany(a => a.GetTypes()).First(t => t.Name == name || t.FullName == name);

        // Child elements set fields of the same name; fields this stand-in does not play are skipped.
        static void Fill(object o, XElement e)
        {
            foreach (var c in e.Elements())
            {
                var f = o.GetType().GetField(c.Name.LocalName);
                if (f != null) f.SetValue(o, Read(c, f.FieldType));
            }
        }

        static object Read(XElement e, Type t)
        {
            if (t == typeof(string)) return e.Value;
            if (t == typeof(Type)) return FindType(e.Value);
            if (t.IsEnum) return Enum.Parse(t, e.Value);
            if (t.IsPrimitive) return Convert.ChangeType(e.Value, t, CultureInfo.InvariantCulture);
            if (typeof(Def).IsAssignableFrom(t)) return defs.First(d => t.IsInstanceOfType(d) && d.defName == e.Value);
            if (typeof(IList).IsAssignableFrom(t))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var li in e.Elements()) list.Add(Read(li, t.GetGenericArguments()[0]));
                return list;
            }
            var o = Activator.CreateInstance(e.Attribute("Class") is XAttribute c ? FindType(c.Value) : t);
            Fill(o, e);
            return o;
        }
    }

    public struct NamedArgument
    {
        public object arg;
        public static implicit operator NamedArgument(int v) => new NamedArgument { arg = v };
        public static implicit operator NamedArgument(float v) => new NamedArgument { arg = v };
        public static implicit operator NamedArgument(string v) => new NamedArgument { arg = v };
        public static implicit operator NamedArgument(Thing v) => new NamedArgument { arg = v };
        public override string ToString() => arg is Pawn p ? p.LabelShort : Convert.ToString(arg, CultureInfo.InvariantCulture);
    }
    public struct TaggedString
    {
        readonly string rawText;
        public TaggedString(string text) => rawText = text;
        public static implicit operator string(TaggedString s) => s.rawText;
        public override string ToString() => rawText;
    }
    public static class TranslatorFormattedStringExtensions
    {
        // An unknown key comes back as itself; {0}, {1}... are filled from the arguments.
        public static TaggedString Translate(this string key, params NamedArgument[] args) =>
            new TaggedString(string.Format(ModLoader.keyed.TryGetValue(key, out var text) ? text : key, args.Select(a => (object)a.ToString()).ToArray()));
    }
    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true) => ModLoader.textures.TryGetValue(itemPath, out var t) ? t as T : null;
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }
    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;
        public static void SaveToFile(string path, IExposable obj)
        {
            node = new XElement("thing"); mode = LoadSaveMode.Saving; obj.ExposeData(); node.Save(path); mode = LoadSaveMode.Inactive;
        }
        public static void LoadFromFile(string path, IExposable obj)
        {
            node = XElement.Load(path); mode = LoadSaveMode.LoadingVars; obj.ExposeData(); mode = LoadSaveMode.Inactive;
        }
    }
    public static class Scribe_Values
    {
        // A value equal to the default is not written unless forced; a missing key loads as the default.
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving && (forceSave || !Equals(value, defaultValue)))
                Scribe.node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.node.Element(label) is XElement e ? (T)Convert.ChangeType(e.Value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }
    }
}
