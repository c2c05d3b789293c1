/*
 * Stand-in for the optional ConfigSync library. Syncing needs a game server, so it only says on the
 * console which config entries it was given, under the name it was created with.
 */
using System;
using BepInEx.Configuration;

namespace ConfigSync;

public class ConfigSync
{
    private readonly string _name;

    public ConfigSync(string name) => _name = name;

    public bool Enabled { get; set; }

    public void AddConfigEntry(ConfigEntryBase entry) =>
        Console.WriteLine($"ConfigSync {_name}: [{entry.Section}] {entry.Key}, enabled: {Enabled}");
}
