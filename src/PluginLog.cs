/*
 * Exposes fixed identifier strings and a folder name as static read-only properties. The plugin
 * uses SystemName to remove its locale resources.
 */
using System;

namespace MelveVo.Plugin.Misc.ImageSitemap;

public static class PluginLog
{
    public static string SystemName => "MelveVoPlugin.Misc.ImageSitemap";
    public static string SystemName2 => "ZENDATRA:ImageSitemap";

    public static string SystemName2All => "ZENDATRA:ImageSitemap:AllLogs";

    public static string SystemName3 => "ZENDATRA.ImageSitemap";

    public static string Folder => "Gravity_Logs\\";


    public static DateTime NopCommerceReleaseDate => new DateTime(2022, 12, 20);
}
