// Stand-in of RimWorld's start-up (loads mod folders as the game does), translation and saving. Not part of the mod.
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

namespace Verse;

public static class ModLoader
{
    public static readonly List<Def> defs = new();
    internal static readonly Dictionary<string, string> keyed = new();
    internal static readonly Dictionary<string, Texture2D> textures = new();
    static readonly List<Assembly> assemblies = new() { typeof(Def).Assembly };

    // Loads the stand-in's Core folder, then the mod folder at or above modStart, and returns the latter.
    public static string LoadCoreAndMod(string modStart)
    {
        var mod = Path.GetFullPath(modStart);
        while (!File.Exists(Path.Combine(mod, "About", "About.xml"))) mod = Path.GetDirectoryName(mod);
        var pending = new List<(Def, XElement)>();
        foreach (var folder in new[] { Path.Combine(AppContext.BaseDirectory, "Core"), mod })
        {
            foreach (var e in Files(folder, "Defs", "*.xml").SelectMany(f => XDocument.Load(f).Root.Elements()))
            {
                var def = (Def)Activator.CreateInstance(FindType(e.Name.LocalName));
                def.defName = e.Element("defName").Value; defs.Add(def); pending.Add((def, e));
            }
            foreach (var e in Files(folder, "Languages/English/Keyed", "*.xml").SelectMany(f => XDocument.Load(f).Root.Elements()))
                keyed[e.Name.LocalName] = e.Value;
            foreach (var file in Files(folder, "Textures", "*.png"))
            {
                var b = File.ReadAllBytes(file); // width and height sit big-endian in the PNG's IHDR chunk
                var path = Path.ChangeExtension(file.Substring((folder + "/Textures/").Length), null).Replace('\\', '/');
                textures[path] = new Texture2D(b[18] << 8 | b[19], b[22] << 8 | b[23]);
            }
            assemblies.AddRange(Files(folder, "Assemblies", "*.dll").Select(Assembly.LoadFrom));
        }
        foreach (var (def, e) in pending) Fill(def, e);
        foreach (var def in defs) def.ResolveReferences();
        var types = assemblies.SelectMany(a => a.GetTypes()).ToList();
        foreach (var f in types.Where(t => t.IsDefined(typeof(DefOfAttribute))).SelectMany(t => t.GetFields()))
            f.SetValue(null, defs.FirstOrDefault(d => f.FieldType.IsInstanceOfType(d) && d.defName == f.Name));
        foreach (var t in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
            RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        return mod;
    }

    static IEnumerable<string> Files(string folder, string sub, string pattern) => Directory.Exists(Path.Combine(folder, sub))
        ? Directory.GetFiles(Path.Combine(folder, sub), pattern, SearchOption.AllDirectories).OrderBy(f => f) : new string[0];

    static Type FindType(string name) => assemblies.SelectMany(a => a.GetTypes()).First(t => t.Name == name);

    // Child elements set fields of the same name; fields this stand-in does not play are skipped.
    static void Fill(object o, XElement e)
    {
        foreach (var c in e.Elements())
            if (o.GetType().GetField(c.Name.LocalName) is FieldInfo f) f.SetValue(o, Read(c, f.FieldType));
    }

    static object Read(XElement e, Type t)
    {
        if (t == typeof(string)) return e.Value;
        if (t == typeof(Type)) return FindType(e.Value);
        if (t.IsEnum) return Enum.Parse(t, e.Value);
        if (t.IsPrimitive) return Convert.ChangeType(e.Value, t, CultureInfo.InvariantCulture);
        if (typeof(Def).IsAssignableFrom(t)) return defs.First(d => t.IsInstanceOfType(d) && d.defName == e.Value);
        var o = Activator.CreateInstance(e.Attribute("Class") is XAttribute c ? FindType(c.Value) : t);
        if (o is IList list) foreach (var li in e.Elements()) list.Add(Read(li, t.GetGenericArguments()[0]));
        else Fill(o, e);
        return o;
    }
}

public struct NamedArgument
{
    public object arg;
    public static implicit operator NamedArgument(int v) => new() { arg = v };
    public static implicit operator NamedArgument(string v) => new() { arg = v };
    public static implicit operator NamedArgument(Thing v) => new() { arg = v };
    public override string ToString() => arg is Pawn p ? p.LabelShort : arg.ToString();
}
public struct TaggedString
{
    public string rawText;
    public static implicit operator string(TaggedString s) => s.rawText;
    public override string ToString() => rawText;
}
public static class TranslatorFormattedStringExtensions
{
    // An unknown key comes back as itself; {0}, {1}... are filled from the arguments.
    public static TaggedString Translate(this string key, params NamedArgument[] args) =>
        new() { rawText = string.Format(ModLoader.keyed.TryGetValue(key, out var text) ? text : key, args.Select(a => a.ToString()).ToArray()) };
}
public static class ContentFinder<T> where T : class
{
    /// <summary>
    /// reportFailure is ignored: a missing path gives null with no message, while RimWorld logs an
    /// error for it when reportFailure is true.
    /// </summary>
    public static T Get(string itemPath, bool reportFailure = true) => ModLoader.textures.TryGetValue(itemPath, out var t) ? t as T : null;
}

public static class Scribe
{
    internal static XElement saving, loading;
    public static void SaveToFile(string path, Thing t) { saving = new XElement("thing"); t.ExposeData(); saving.Save(path); saving = null; }
    public static void LoadFromFile(string path, Thing t) { loading = XElement.Load(path); t.ExposeData(); loading = null; }
}
public static class Scribe_Values
{
    // A value equal to the default is not written unless forced; a missing key loads as the default.
    public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
    {
        if (forceSave || !Equals(value, defaultValue)) Scribe.saving?.Add(new XElement(label, value));
        if (Scribe.loading != null)
            value = Scribe.loading.Element(label) is XElement e ? (T)Convert.ChangeType(e.Value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    }
}
