/*
 * Holds the values shown and posted by the image sitemap plugin's admin settings form. Most
 * settings come paired with an `_OverrideForStore` flag, which marks whether the value applies
 * only to the store chosen in `ActiveStoreScopeConfiguration`. Labels come from localized resource
 * keys.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ImageSitemap.Models
{
    /// <summary>
    /// Being a record, two instances compare equal when all their property values match.
    /// </summary>
    public record ImageSitemapSettingsModel : BaseNopModel
    {
        /// <summary>
        /// Store scope the form is editing; the override flags below only mean something relative
        /// to this store.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Each `_OverrideForStore` flag belongs to the property directly above it and must keep
        /// that exact name prefix.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.Title")]
        public string Title { get; set; }
        public bool Title_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.Caption")]
        public string Caption { get; set; }
        public bool Caption_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.GeoLocation")]
        public string GeoLocation { get; set; }
        public bool GeoLocation_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.License")]
        public string License { get; set; }
        public bool License_OverrideForStore { get; set; }

        /// <summary>
        /// These three labels reuse the core general-settings resource keys instead of
        /// plugin-specific ones.
        /// </summary>
        [NopResourceDisplayName("Admin.Configuration.Settings.GeneralCommon.SitemapIncludeCategories")]
        public bool SitemapIncludeCategories { get; set; }
        public bool SitemapIncludeCategories_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.Configuration.Settings.GeneralCommon.SitemapIncludeManufacturers")]
        public bool SitemapIncludeManufacturers { get; set; }
        public bool SitemapIncludeManufacturers_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.Configuration.Settings.GeneralCommon.SitemapIncludeProducts")]
        public bool SitemapIncludeProducts { get; set; }
        public bool SitemapIncludeProducts_OverrideForStore { get; set; }

        /// <summary>
        /// From here on, properties have no override flag, so the model carries no per-store
        /// override for them.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.RebuildSitemapXmlAfterHours")]
        public int RebuildSitemapXmlAfterHours { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.StoreUrl")]
        public string StoreUrl { get; set; }

        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// Held as a string rather than a date, so its format is whatever the code filling the
        /// model produces.
        /// </summary>
        public string TrialPeriodEnd { get; set; }
    }
}
