/*
 * Stand-in for the BepInEx mod loader's plug-in base: the attribute that names a plug-in, and the
 * Logger and Config that the loader gives it, made from that attribute as the loader does.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        Guid = guid;
        Name = name;
        Version = version;
    }

    public string Guid { get; }
    public string Name { get; }
    public string Version { get; }
}

public abstract class BaseUnityPlugin
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine("BepInEx", "config", info.Guid + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    protected ConfigFile Config { get; }
}
