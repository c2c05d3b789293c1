/*
 * Stand-in for the BepInEx loader's log: each message goes to the console with its level and the
 * name of its source.
 */
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    private readonly string _sourceName;

    public ManualLogSource(string sourceName) => _sourceName = sourceName;

    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);

    private void Log(string level, object data) => Console.WriteLine($"[{level}:{_sourceName}] {data}");
}
