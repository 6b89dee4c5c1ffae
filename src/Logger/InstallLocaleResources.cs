/*
 * Keeps the plugin's English locale resources in one table and writes them through the
 * localization service at install, update and uninstall. InstallAsync writes every entry and
 * overwrites values already there. UpdateAsync writes only the entries whose key is not found yet.
 * UnInstallAsync deletes every key in the table. The service is resolved from EngineContext on
 * each use, so these calls need a current request, or the engine's root service provider, to
 * resolve it.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.ImageSitemap.Logger
{
    /// <summary>
    /// The plugin's locale resources
    /// </summary>
    public static class InstallLocaleResources
    {
        /// <summary>
        /// Maps each key to its English text. One table feeds all three methods, so a key added
        /// here is installed, added on update and removed on uninstall.
        /// </summary>
        private static readonly Dictionary<string, string> _resources = new()
        {
            ["Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.Enabled"] = "Enabled",
            ["Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.Title"] = "Image title",
            ["Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.Caption"] = "Image caption",
            ["Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.GeoLocation"] = "Geographic location",
            ["Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.License"] = "Image license URL",
            ["Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.RebuildSitemapXmlAfterHours"] = "Rebuild the sitemap after (hours)",
            ["Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.showDebugInfo"] = "Show debug info",
            ["Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.SerialNumber"] = "Serial number",
            ["Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.StoreUrl"] = "Store URL",
            ["MelveVoPlugin.Misc.ImageSitemap.Settings"] = "Settings",
            ["MelveVo.ImageSitemap.Admin.ConfigSaved"] = "The settings have been saved.",
            ["MelveVo.Common.Common.ClearCache.Success"] = "The sitemap cache has been cleared."
        };

        private static ILocalizationService LocalizationService => EngineContext.Current.Resolve<ILocalizationService>();

        /// <summary>
        /// Adds the plugin's resources
        /// </summary>
        public static async Task InstallAsync()
        {
            await LocalizationService.AddOrUpdateLocaleResourceAsync(_resources);
        }

        /// <summary>
        /// Adds the plugin's resources that are missing
        /// </summary>
        public static async Task UpdateAsync()
        {
            // Only the absent entries go into this batch, so texts an admin has already changed
            // keep their value. When nothing is absent, the batch is empty.
            var missing = new Dictionary<string, string>();
            foreach (var resource in _resources)
            {
                //a missing resource gives its name back
                if (await LocalizationService.GetResourceAsync(resource.Key) == resource.Key)
                    missing.Add(resource.Key, resource.Value);
            }

            await LocalizationService.AddOrUpdateLocaleResourceAsync(missing);
        }

        /// <summary>
        /// Removes the plugin's resources
        /// </summary>
        public static async Task UnInstallAsync(string pluginSystemName)
        {
            await LocalizationService.DeleteLocaleResourcesAsync(_resources.Keys.ToList());
        }
    }
}
