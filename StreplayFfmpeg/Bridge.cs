namespace StreplayFfmpeg;

/// <summary>The companion's version; the plugin reads it to learn that the companion is installed.</summary>
public static class Bridge
{
    // Not a const: a const would be compiled into the caller, and the probe would never load this assembly.
    public static readonly int Version = 1;
}
