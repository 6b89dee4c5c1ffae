/*
 * Serves the admin configuration page of the image sitemap plugin and the maintenance actions
 * reached from it. The GET Configure checks the ManageSettings permission and turns on
 * MediaSettings.UseAbsoluteImagePath if it is off. It then loads ImageSitemapSettings for the
 * active store scope into a ConfigureModel, together with values from _fnsDP, and shows any text
 * from GetMessageAboutLicenceAsync as an error. The POST Configure writes the posted values back,
 * clears the settings cache once, calls RefreshRegisterAsync and re-renders through the GET
 * action. The other actions check the same permission, act on the logger, the model factory or
 * _fnsDP, and redirect back to Configure.
 */
using System.IO;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ImageSitemap.Factories;
using MelveVo.Plugin.Misc.ImageSitemap.Logger;
using MelveVo.Plugin.Misc.ImageSitemap.Models.Admin;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Misc.ImageSitemap.Controllers.Admin
{
    public class ImageSitemapSettingsController : BaseAdminController
    {
        private readonly ISitemapImageModelFactory _sitemapImageModelFactory;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly TestDataPlugin _fnsDP;
        /// <summary>
        /// Copied from the injected ImageSitemapSettings once in the constructor, so a debug flag
        /// saved by the POST Configure does not change what writeDebug does within that same
        /// request.
        /// </summary>
        private bool _showDebugInfo;
        private readonly ZENDATRALogger _fnsLogger;

        public ImageSitemapSettingsController(ISitemapImageModelFactory sitemapImageModelFactory
            , ISettingService settingService
            , IPermissionService permissionService
            , ILocalizationService localizationService
            , INotificationService notificationService
            , IStoreContext storeContext
            , ImageSitemapSettings pluginSettings
            , TestDataPlugin testDataPlugin
            , ZENDATRALogger fnsLogger
            )
        {
            _sitemapImageModelFactory = sitemapImageModelFactory;
            _settingService = settingService;
            _permissionService = permissionService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;
            _fnsDP = testDataPlugin;
            _showDebugInfo = pluginSettings.showDebugInfo;
            _fnsLogger = fnsLogger;
        }

        #region Helper
        /// <summary>
        /// Queues an error notification for the next rendered page; showUrl is passed through
        /// unchanged.
        /// </summary>
        private void messageError(string message, bool showUrl = true)
        {
            _notificationService.ErrorNotification(message, showUrl);
        }

        /// <summary>
        /// Queues a success notification the same way as messageError.
        /// </summary>
        private void messageSuccess(string message, bool showUrl = true)
        {
            _notificationService.SuccessNotification(message, showUrl);
        }

        /// <summary>
        /// Builds the plugin view path, e.g. "Configure.cshtml" gives
        /// "Plugins/Misc.ImageSitemap/Configure.cshtml".
        /// </summary>
        private string getViewUrl(string viewName)
        {
            return $"Plugins/Misc.ImageSitemap/{viewName}";
        }

        private async Task notifyAboutLicence()
        {
            // A null or empty result means there is nothing to report, so no notification is
            // added.
            string res = await _fnsDP.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(res))
                messageError(res, true);
        }

        private async Task writeDebug(string message)
        {
            // Writes to the plugin log only when the debug flag read at construction is set;
            // otherwise the message is dropped.
            if (_showDebugInfo)
                await _fnsLogger.LogMessageAsync(message);
        }
        #endregion

        public async Task<IActionResult> Configure()
        {
            // Every action in this controller starts with this same check and returns the access
            // denied view before touching any setting.
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            //Проверка и добавление локалезационных ресурсов
            await InstallLocaleResources.UpdateAsync();

            //enable setting on the first page load
            var mediaSettings = await _settingService.LoadSettingAsync<MediaSettings>();

            // Loading the page has a side effect: if absolute image paths are off they are
            // switched on and saved, and the save happens only when the value was false, so later
            // loads write nothing.
            if (!mediaSettings.UseAbsoluteImagePath)
            {
                mediaSettings.UseAbsoluteImagePath = true;
                await _settingService.SaveSettingAsync(mediaSettings);
            }

            // In nopCommerce a scope of 0 means the settings for all stores; a positive value is
            // the id of the store chosen in the admin scope selector.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var configureSettings = await _settingService.LoadSettingAsync<ImageSitemapSettings>(storeScope);

            // SerialNumber and showDebugInfo get no per-store override flags here, matching the
            // POST action, which saves them without a store id. LicenseStatus, StoreUrl and
            // TrialPeriodEnd come from _fnsDP rather than from stored settings.
            var configModel = new ConfigureModel
            {
                ActiveStoreScopeConfiguration = storeScope,
                Enabled = configureSettings.Enabled,
                Title = configureSettings.Title,
                Caption = configureSettings.Caption,
                GeoLocation = configureSettings.GeoLocation,
                License = configureSettings.License,
                SitemapIncludeCategories = configureSettings.SitemapIncludeCategories,
                SitemapIncludeManufacturers = configureSettings.SitemapIncludeManufacturers,
                SitemapIncludeProducts = configureSettings.SitemapIncludeProducts,
                showDebugInfo = configureSettings.showDebugInfo,
                SerialNumber = configureSettings.SerialNumber,
                LicenseStatus = await _fnsDP.GetLicenseStatusAsync(),
                StoreUrl = await _fnsDP.GetStoreUrlAsync(),
                TrialPeriodEnd = _fnsDP.GetTrialPeriodEnd()
            };

            //если мультимагазин, то заполняем значения настроек для магазина
            if (storeScope > 0)
            {
                // Override flags are filled only for a positive scope; each one is true when a
                // value stored for that store exists, which drives the per-store checkboxes in the
                // view.
                configModel.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(configureSettings, x => x.Enabled, storeScope);
                configModel.Title_OverrideForStore = await _settingService.SettingExistsAsync(configureSettings, x => x.Title, storeScope);
                configModel.Caption_OverrideForStore = await _settingService.SettingExistsAsync(configureSettings, x => x.Caption, storeScope);
                configModel.GeoLocation_OverrideForStore = await _settingService.SettingExistsAsync(configureSettings, x => x.GeoLocation, storeScope);
                configModel.License_OverrideForStore = await _settingService.SettingExistsAsync(configureSettings, x => x.License, storeScope);
                configModel.SitemapIncludeCategories_OverrideForStore = await _settingService.SettingExistsAsync(configureSettings, x => x.SitemapIncludeCategories, storeScope);
                configModel.SitemapIncludeManufacturers_OverrideForStore = await _settingService.SettingExistsAsync(configureSettings, x => x.SitemapIncludeManufacturers, storeScope);
                configModel.SitemapIncludeProducts_OverrideForStore = await _settingService.SettingExistsAsync(configureSettings, x => x.SitemapIncludeProducts, storeScope);
            }

            // Runs after the model is built and before the view is returned, so the notification
            // appears on this same page.
            await notifyAboutLicence();

            return View(getViewUrl("Configure.cshtml"), configModel);
        }


        [HttpPost]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {
            // Checked again because a POST can reach this action directly without the GET having
            // run.
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // On an invalid model the GET action reloads the stored settings, so the posted values
            // are not shown back to the user.
            if (!ModelState.IsValid)
                return await Configure();

            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // Loaded for the chosen scope so that the per-store saves below start from that
            // scope's values.
            var configureSettings = await _settingService.LoadSettingAsync<ImageSitemapSettings>(storeScope);

            //save settings
            configureSettings.Enabled = model.Enabled;
            configureSettings.Title = model.Title;
            configureSettings.Caption = model.Caption;
            configureSettings.GeoLocation = model.GeoLocation;
            configureSettings.License = model.License;
            configureSettings.SitemapIncludeCategories = model.SitemapIncludeCategories;
            configureSettings.SitemapIncludeManufacturers = model.SitemapIncludeManufacturers;
            configureSettings.SitemapIncludeProducts = model.SitemapIncludeProducts;
            configureSettings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial is stored as an empty string, otherwise trimmed, e.g. "
            // ABC-1 " becomes "ABC-1".
            configureSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // These two are saved without a store id, so they apply to all stores whatever scope
            // is selected.
            await _settingService.SaveSettingAsync(configureSettings, x => x.showDebugInfo, clearCache: false);
            await _settingService.SaveSettingAsync(configureSettings, x => x.SerialNumber, clearCache: false);
            // With the override flag set or a scope of 0 the value is saved for that scope;
            // otherwise the store-specific value is removed so the store falls back to the shared
            // one. Each call passes false for cache clearing, and the cache is cleared once after
            // all saves.
            await _settingService.SaveSettingOverridablePerStoreAsync(configureSettings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(configureSettings, x => x.Title, model.Title_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(configureSettings, x => x.Caption, model.Caption_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(configureSettings, x => x.GeoLocation, model.GeoLocation_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(configureSettings, x => x.License, model.License_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(configureSettings, x => x.SitemapIncludeCategories, model.SitemapIncludeCategories_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(configureSettings, x => x.SitemapIncludeManufacturers, model.SitemapIncludeManufacturers_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(configureSettings, x => x.SitemapIncludeProducts, model.SitemapIncludeProducts_OverrideForStore, storeScope, false);

            //now clear settings cache
            await _settingService.ClearCacheAsync();

            // Called only after every setting, including the trimmed serial number, has been
            // stored.
            await _fnsDP.RefreshRegisterAsync();

            // The success text is looked up by resource key, so it follows the admin's language.
            string message = await _localizationService.GetResourceAsync("MelveVo.ImageSitemap.Admin.ConfigSaved");
            messageSuccess(message, true);

            // Returns the GET page directly rather than redirecting, so the queued success message
            // shows on the reloaded settings.
            return await Configure();
        }

        /// <summary>
        /// Clear log file task.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // The log is cleared synchronously and no notification is added before the redirect.
            _fnsLogger.ClearLogFile();
            return RedirectToAction("Configure", "ImageSitemapSettings", new { area = "Admin" });
        }

        /// <summary>
        /// Get log file task.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // When the logger returns null the user is sent back to Configure without any message.
            var fileContent = await _fnsLogger.ReadAllBytesAsync();
            // The download name is taken from the last part of the logger's file path.
            if (fileContent != null)
                return File(fileContent, MimeTypes.TextPlain, Path.GetFileName(_fnsLogger.GetLogFilePath()));

            return RedirectToAction("Configure", "ImageSitemapSettings", new { area = "Admin" });
        }

        public async Task<IActionResult> DeleteSitemapFiles()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // Deletion runs without a result check, so the success message below is shown whatever
            // DeleteOldSiteMapFiles did.
            _sitemapImageModelFactory.DeleteOldSiteMapFiles();

            // The success text uses a cache-clearing resource key rather than one named for
            // sitemap files.
            var mess = await _localizationService.GetResourceAsync("MelveVo.Common.Common.ClearCache.Success");
            messageSuccess(mess, true);

            return RedirectToAction("Configure", "ImageSitemapSettings", new { area = "Admin" });
        }

        public async Task<IActionResult> ExtendTrial()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // On failure the debug text is logged only when debug output is on, and each error is
            // shown as a separate notification. If the call fails with no errors recorded, the
            // user gets no message at all.
            if (!await _fnsDP.RenewTrialPeriodAsync())
            {
                await writeDebug(_fnsDP.GetDebug());
                if (_fnsDP.HasErrors())
                {
                    foreach (string error in _fnsDP.GetErrors())
                    {
                        messageError(error, true);
                    }
                }
            }
            else
                messageSuccess("Done!", true);

            // Every outcome of this action ends with the same redirect back to the settings page.
            return RedirectToAction("Configure", "ImageSitemapSettings", new { area = "Admin" });
        }

    }
}
