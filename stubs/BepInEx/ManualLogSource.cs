// Stand-in for BepInEx's log source and its console and LogOutput.log listeners (loader stand-in).
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    readonly string _source;

    internal ManualLogSource(string source) => _source = source;

    public void LogInfo(object data) => LogSink.Write("Info", _source, data);
    public void LogWarning(object data) => LogSink.Write("Warning", _source, data);
    public void LogError(object data) => LogSink.Write("Error", _source, data);
    public void LogDebug(object data) => LogSink.Write("Debug", _source, data);
}

/// <summary>Where every log line goes: the console, BepInEx/LogOutput.log and the in-memory list the host reads.</summary>
internal static class LogSink
{
    static readonly object Sync = new();
    static readonly List<string> Lines = new();
    static StreamWriter _file;

    internal static void Open(string path)
    {
        lock (Sync)
        {
            _file?.Dispose();
            _file = new StreamWriter(path, false) { AutoFlush = true };
        }
    }

    internal static void Write(string level, string source, object data)
    {
        string line = $"[{level,-7}:{source}] {data}";
        lock (Sync)
        {
            Lines.Add(line);
            _file?.WriteLine(line);
            Console.WriteLine(line);
        }
    }

    internal static string[] Snapshot()
    {
        lock (Sync) return Lines.ToArray();
    }
}
