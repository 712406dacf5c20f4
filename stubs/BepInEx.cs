// Stand-in for the BepInEx mod loader: plug-in attributes and the config file BepInEx/config/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
public sealed class BepInPlugin : Attribute
{
    public readonly string GUID;
    public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;
}

public sealed class BepInDependency : Attribute { public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { } }

public abstract class BaseUnityPlugin : MonoBehaviour
{
    public readonly ConfigFile Config;
    protected BaseUnityPlugin() =>
        Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
}
}

namespace BepInEx.Configuration
{
public sealed class ConfigEntry<T> { public T Value; }

// "[Section]" starts a section, "Key = Value" sets a key in it, a line starting "#" is a comment.
public sealed class ConfigFile
{
    private readonly string path;
    private readonly Dictionary<string, string> read = new Dictionary<string, string>();
    private readonly List<string> written = new List<string>();

    public ConfigFile(string path)
    {
        this.path = path;
        string section = "";
        foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
        {
            string[] pair = line.Split('=');
            if (line.StartsWith("[")) section = line.Trim().Trim('[', ']');
            else if (pair.Length == 2 && !line.StartsWith("#")) read[section + "." + pair[0].Trim()] = pair[1].Trim();
        }
    }

    /// <summary>
    /// Binding the same section and key twice gives a new entry and writes the key a second time in
    /// this stub, unlike BepInEx, which returns the entry already bound.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
    {
        var entry = new ConfigEntry<T> { Value = defaultValue };
        if (read.TryGetValue(section + "." + key, out string text))
            entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        if (!written.Contains("[" + section + "]")) written.AddRange(new[] { "", "[" + section + "]" });
        written.Add(key + " = " + Convert.ToString(entry.Value, CultureInfo.InvariantCulture));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, written);
        return entry;
    }
}
}
