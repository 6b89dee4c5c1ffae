/*
 * Carries the plugin's settings to and from the admin configuration form. Most settings are paired
 * with an _OverrideForStore flag, which follows the platform's multi-store pattern of marking a
 * value as specific to the chosen store scope. Labels come from localized resource keys through
 * NopResourceDisplayName.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ImageSitemap.Models.Admin
{
    /// <summary>
    /// Represents a configuration model
    /// </summary>
    public record ConfigureModel : BaseNopModel
    {
        #region Properties

        /// <summary>
        /// Identifies the store scope the form is editing. The _OverrideForStore flags are read
        /// against this scope.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Each _OverrideForStore flag belongs to the property just above it and has no display
        /// label of its own.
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
        /// These three use the platform's general sitemap resource keys, not plugin keys, so their
        /// labels match the core sitemap settings.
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
        /// From here on, the properties have no override flag, so this model holds no per-store
        /// override state for them.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.StoreUrl")]
        public string StoreUrl { get; set; }


        /// <summary>
        /// The license properties carry no display-name attribute. TrialPeriodEnd is held as text
        /// rather than as a date type.
        /// </summary>
        public LicenseStatus LicenseStatus { get; set; }

        public string TrialPeriodEnd { get; set; }

        #endregion
    }
}
