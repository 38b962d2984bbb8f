/*
 * Holds the plugins' base web address as a single string constant.
 */
namespace ZalnoTia.Plugin.FieldDeinterlacers;

internal static class PluginSource
{
    public const string Url = "https://www.vendor.example/zalnotia/plugins/";
}
