/*
 * Serves the admin settings page for the image sitemap plugin: it loads plugin settings for the
 * active store scope into a model, writes posted values back, and offers actions to download or
 * clear a log file, evict cached sitemap data and request a trial extension. Every action first
 * checks the ManageSettings permission and returns the access-denied view on failure. The POST
 * handler and the GET handler share the same render path, because the POST ends by calling the GET
 * action directly. License state, store URL and trial data come from TestDataPlugin, and debug
 * logging goes through ZENDATRALogger only when the debug flag is on.
 */
using MelveVo.Plugin.Misc.ImageSitemap.Logger;
using MelveVo.Plugin.Misc.ImageSitemap.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.IO;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ImageSitemap.Controllers
{
    /// <summary>
    /// Access to the admin area is enforced by this attribute, and each action also checks the
    /// ManageSettings permission on its own.
    /// </summary>
    [AuthorizeAdmin(false)]
    [Area(AreaNames.Admin)]
    public class ImageSitemapSettingsController : BasePluginController
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreService _storeService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// This flag is read once in the constructor and not refreshed afterwards, so a saved
        /// change to it only affects controller instances created later.
        /// </summary>
        private bool showDebugInfo;
        private readonly ZENDATRALogger _logger;

        #endregion

        #region Ctor

        /// <summary>
        /// The injected ImageSitemapSettings is used only to capture the debug flag; every action
        /// reloads settings through the settings service for the current store scope.
        /// </summary>
        public ImageSitemapSettingsController(ISettingService settingService,
            IPermissionService permissionService, ILocalizationService localizationService,
            INotificationService notificationService, IStoreService storeService,
            IWorkContext workContext, IStoreContext storeContext, IStaticCacheManager staticCacheManager,
            ImageSitemapSettings pluginSettings, TestDataPlugin testDataPlugin, ZENDATRALogger zendatraLogger
        )
        {
            this._settingService = settingService;
            this._permissionService = permissionService;
            this._localizationService = localizationService;
            this._notificationService = notificationService;
            this._storeService = storeService;
            this._workContext = workContext;
            this._storeContext = storeContext;
            this._staticCacheManager = staticCacheManager;
            this._testDataPlugin = testDataPlugin;
            showDebugInfo = pluginSettings.showDebugInfo;
            this._logger = zendatraLogger;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Debug output is dropped silently unless the debug flag was set when this instance was
        /// built.
        /// </summary>
        private void LogDebugMessage(string message)
        {
            if (showDebugInfo)
            {
                _logger.LogMessage(message);
            }
        }
        private void ShowErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }
        private void ShowSuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }
        /// <summary>
        /// Returns its argument unchanged, so the view is resolved from the literal path the caller
        /// passes.
        /// </summary>
        private string GetViewPath(string viewPath)
        {
            return viewPath;
        }

        /// <summary>
        /// A null or empty license message shows nothing; any other text is shown as an error
        /// notification, HTML-encoded by default.
        /// </summary>
        private async Task ShowLicenseMessageAsync()
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
            {
                ShowErrorNotification(message);
            }
        }

        #endregion

        #region Methods

        public async Task<IActionResult> Configure()
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // This runs on every GET render, and on every POST because the POST ends by calling
            // this action.
            InstallLocaleResources.Update();

            // MediaSettings are loaded and saved for store id 0, the all-stores scope, so just
            // opening this page turns on absolute image paths for every store if they were off.
            var mediaSettings = _settingService.LoadSetting<MediaSettings>(0);
            if (!mediaSettings.UseAbsoluteImagePath)
            {
                mediaSettings.UseAbsoluteImagePath = true;
                _settingService.SaveSetting(mediaSettings, 0);
            }

            // Load settings for a chosen store scope.
            var storeScope = _storeContext.ActiveStoreScopeConfiguration;
            var pluginSettings = _settingService.LoadSetting<ImageSitemapSettings>(storeScope);

            var model = new ImageSitemapSettingsModel
            {
                ActiveStoreScopeConfiguration = storeScope,

                Enabled = pluginSettings.Enabled,
                Title = pluginSettings.Title,
                Caption = pluginSettings.Caption,
                GeoLocation = pluginSettings.GeoLocation,
                License = pluginSettings.License,
                SitemapIncludeCategories = pluginSettings.SitemapIncludeCategories,
                SitemapIncludeManufacturers = pluginSettings.SitemapIncludeManufacturers,
                SitemapIncludeProducts = pluginSettings.SitemapIncludeProducts,

                RebuildSitemapXmlAfterHours = pluginSettings.RebuildSitemapXmlAfterHours,
                showDebugInfo = pluginSettings.showDebugInfo,
                SerialNumber = pluginSettings.SerialNumber,
                LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync(),
                StoreUrl = await _testDataPlugin.GetStoreUrlAsync(),
                TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd()
            };

            // Scope 0 is the all-stores configuration and has no per-store override flags; only a
            // specific store id checks whether each overridable setting has its own stored value.
            if (storeScope > 0)
            {
                model.Enabled_OverrideForStore = _settingService.SettingExists(pluginSettings, x => x.Enabled, storeScope);
                model.Title_OverrideForStore = _settingService.SettingExists(pluginSettings, x => x.Title, storeScope);
                model.Caption_OverrideForStore = _settingService.SettingExists(pluginSettings, x => x.Caption, storeScope);
                model.GeoLocation_OverrideForStore = _settingService.SettingExists(pluginSettings, x => x.GeoLocation, storeScope);
                model.License_OverrideForStore = _settingService.SettingExists(pluginSettings, x => x.License, storeScope);
                model.SitemapIncludeCategories_OverrideForStore = _settingService.SettingExists(pluginSettings, x => x.SitemapIncludeCategories, storeScope);
                model.SitemapIncludeManufacturers_OverrideForStore = _settingService.SettingExists(pluginSettings, x => x.SitemapIncludeManufacturers, storeScope);
                model.SitemapIncludeProducts_OverrideForStore = _settingService.SettingExists(pluginSettings, x => x.SitemapIncludeProducts, storeScope);
            }

            // The notification is queued before the view is returned, so it appears on this same
            // page render.
            await ShowLicenseMessageAsync();
            return View(GetViewPath("~/Plugins/Misc.ImageSitemap/Views/ImageSitemapSettings/Configure.cshtml"), model);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(ImageSitemapSettingsModel model)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // An invalid model re-renders through the GET action, which rebuilds the model from
            // stored settings, so the posted values are not shown back.
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = _storeContext.ActiveStoreScopeConfiguration;
            var pluginSettings = _settingService.LoadSetting<ImageSitemapSettings>(storeScope);

            pluginSettings.Enabled = model.Enabled;
            pluginSettings.Title = model.Title;
            pluginSettings.Caption = model.Caption;
            pluginSettings.GeoLocation = model.GeoLocation;
            pluginSettings.License = model.License;
            pluginSettings.SitemapIncludeCategories = model.SitemapIncludeCategories;
            pluginSettings.SitemapIncludeManufacturers = model.SitemapIncludeManufacturers;
            pluginSettings.SitemapIncludeProducts = model.SitemapIncludeProducts;
            // Zero or negative values fall back to 48, so -5 becomes 48 while 12 is kept as 12.
            pluginSettings.RebuildSitemapXmlAfterHours = model.RebuildSitemapXmlAfterHours > 0 ? model.RebuildSitemapXmlAfterHours : 48;
            pluginSettings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial becomes an empty string; otherwise surrounding spaces are
            // trimmed, so "  AB12 " is stored as "AB12".
            pluginSettings.SerialNumber = (string.IsNullOrEmpty(model.SerialNumber)) ? "" : model.SerialNumber.Trim();

            // These three settings are always saved at store id 0, so they apply to all stores
            // whatever scope is active and cannot be overridden per store. The cache is not
            // cleared here, as with the calls below.
            _settingService.SaveSetting(pluginSettings, x => x.RebuildSitemapXmlAfterHours, 0, false);
            _settingService.SaveSetting(pluginSettings, x => x.showDebugInfo, 0, false);
            _settingService.SaveSetting(pluginSettings, x => x.SerialNumber, 0, false);

            /* We do not clear cache after each setting update.
             * This behavior can increase performance because cached settings will not be cleared 
             * and loaded from database after each update */
            _settingService.SaveSettingOverridablePerStore(pluginSettings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
            // For a specific store, each setting is either stored for that store or removed from
            // it, depending on its override flag; at scope 0 it is saved globally.
            _settingService.SaveSettingOverridablePerStore(pluginSettings, x => x.Title, model.Title_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(pluginSettings, x => x.Caption, model.Caption_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(pluginSettings, x => x.GeoLocation, model.GeoLocation_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(pluginSettings, x => x.License, model.License_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(pluginSettings, x => x.SitemapIncludeCategories, model.SitemapIncludeCategories_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(pluginSettings, x => x.SitemapIncludeManufacturers, model.SitemapIncludeManufacturers_OverrideForStore, storeScope, false);
            _settingService.SaveSettingOverridablePerStore(pluginSettings, x => x.SitemapIncludeProducts, model.SitemapIncludeProducts_OverrideForStore, storeScope, false);

            //now clear settings cache
            _settingService.ClearCache();

            // This is awaited before the success notification, so if it throws, the settings are
            // already saved but no success message is shown.
            await _testDataPlugin.RefreshRegisterAsync();

            ShowSuccessNotification(_localizationService.GetResource("Plugins.Misc.ImageSitemap.Settings.Message.SavedSuccessfully"));

            // The GET action is called directly instead of redirecting, so it runs its permission
            // check again and the page is rendered in this same request with the queued
            // notification.
            return await Configure();
        }

        public IActionResult ClearLogFile()
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // After clearing, the action redirects back to the configuration page and shows no
            // notification.
            _logger.ClearLogFile();
            return RedirectToAction("Configure", "ImageSitemapSettings", new { area = "Admin" });
        }

        /// <summary>
        /// Gets log file data.</summary>
        /// <returns><see cref="IActionResult"/> contains the log file.</returns>
        public IActionResult GetLogFile()
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // A null result means there is no log content to send, and the user is sent back to
            // the configuration page instead of getting an empty download.
            byte[] bytes = _logger.ReadAllBytes();
            if (bytes != null)
            {
                // The download name is taken from the logger's file path, so it matches the file
                // name on disk.
                return File(bytes, "text/plain", Path.GetFileName(_logger.GetLogFilePath()));
            }
            else
            {
                return RedirectToAction("Configure", "ImageSitemapSettings", new { area = "Admin" });
            }
        }

        public IActionResult DeleteSitemapFiles()
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // Removes every static cache entry whose key starts with the prefix defined on
            // ImageSitemapController; this action deletes no files on disk.
            _staticCacheManager.RemoveByPrefix(ImageSitemapController.SitemapImagePrefixCacheKey);
            ShowSuccessNotification(_localizationService.GetResource("Plugins.Misc.ImageSitemap.Settings.Message.DeleteSitemapFilesSuccessfully"));
            return RedirectToAction("Configure", "ImageSitemapSettings", new { area = "Admin" });
        }

        #endregion
        public async Task<IActionResult> ExtendTrial()
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();


            // On success, one success notification is shown. On failure, the debug text is logged
            // only if debug is on, and each reported error becomes its own error notification. If
            // the call fails but reports no errors, the user is redirected with no message.
            if (await _testDataPlugin.RenewTrialPeriodAsync())
            {
                ShowSuccessNotification("Plugins.Misc.ImageSitemap.Settings.Message.TrialIsnowOpen");
            }
            else
            {
                LogDebugMessage(_testDataPlugin.GetDebug());
                if (_testDataPlugin.HasErrors())
                {
                    foreach (var error in _testDataPlugin.GetErrors())
                    {
                        ShowErrorNotification(error);
                    }
                }
            }
            // Every outcome, success or failure, ends with the same redirect to the configuration
            // page.
            return RedirectToAction("Configure", "ImageSitemapSettings", new { area = "Admin" });
        }
    }
}
