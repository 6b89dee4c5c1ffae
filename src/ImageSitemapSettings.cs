/*
 * Holds the plugin's stored configuration as one nopCommerce settings object, which the plugin
 * saves with defaults on install and deletes on uninstall.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.ImageSitemap;

public class ImageSitemapSettings : ISettings
{
    public bool Enabled { set; get; }
    public string? Title { set; get; }
    public string? Caption { set; get; }
    public string? GeoLocation { set; get; }
    public string? License { set; get; }
    public bool SitemapIncludeCategories { get; set; }
    public bool SitemapIncludeManufacturers { get; set; }
    public bool SitemapIncludeProducts { get; set; }
    public bool showDebugInfo { set; get; }
    public string? SerialNumber { set; get; }
}
