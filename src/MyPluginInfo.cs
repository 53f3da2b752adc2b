/*
 * Constant identity strings for the plugin: its GUID, name and version.
 */
namespace Streplay;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "streplay";
    public const string PLUGIN_NAME = "streplay";
    public const string PLUGIN_VERSION = "1.1.2";
}
