/*
 * Connects the image sitemap plugin to nopCommerce by supplying the admin configuration URL,
 * adding an admin menu entry, and setting up or removing stored data on install and uninstall.
 * ManageSiteMapAsync does nothing unless the user may manage settings. Otherwise it finds or
 * creates a parent node under the root, appends a localized settings link, and re-sorts that
 * node's children by title. Install saves default settings before the base install runs. Uninstall
 * removes the locale resources keyed by PluginLog.SystemName and then deletes the settings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ImageSitemap.Factories;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.ImageSitemap;

/// <summary>
/// Image sitemap plugin
/// </summary>
public class ImageSitemapPlugin : BasePlugin, IMiscPlugin,
                             IAdminMenuPlugin
{
    #region Fields
    /// <summary>
    /// Used only by install and uninstall to save or delete ImageSitemapSettings.
    /// </summary>
    private readonly ISettingService _settingService;
    /// <summary>
    /// Supplies the store base URL for the configuration page link.
    /// </summary>
    private readonly IWebHelper _webHelper;

    #endregion

    #region Ctor
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="settingService">Setting service</param>
    /// <param name="webHelper">Web helper</param>
    public ImageSitemapPlugin(ISettingService settingService, IWebHelper webHelper)
    {
        _settingService = settingService;
        _webHelper = webHelper;
    }
    #endregion

    #region Methods

    /// <summary>
    /// Appends the relative admin route to the store location, which in nopCommerce already ends
    /// with a slash.
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return
            $"{_webHelper.GetStoreLocation(null)}Admin/ImageSitemapSettings/Configure";
    }

    public async Task ManageSiteMapAsync(SiteMapNode rootNode)
    {
        // The permission service is resolved from the engine when the method is called, not
        // injected through the constructor.
        if (await EngineContext.Current.Resolve<IPermissionService>().AuthorizeAsync(StandardPermissionProvider.ManageSettings) == false)
            return;

        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

        //Configuration
        var pluginNode = rootNode.ChildNodes.FirstOrDefault(x =>
            x.SystemName == "MelveVo.Plugin.Misc.ImageSitemap");
        // When no root child matches the lookup, a new parent group is created and attached to the
        // root.
        if (pluginNode == null)
        {
            pluginNode = new SiteMapNode
            {
                Title = "ZENDATRA ImageSitemap",
                ControllerName = "",
                ActionName = "",
                Visible = true,
                RouteValues = new RouteValueDictionary { { "area", null } },
                SystemName = "ZENDATRA ImageSitemap",
                IconClass = "fa-chart-line"
            };

            rootNode.ChildNodes.Add(pluginNode);
        }

        // This link is given a relative Url, while its controller and action names are empty.
        var settingsNode = new SiteMapNode
        {
            Title = await localizationService.GetResourceAsync("MelveVoPlugin.Misc.ImageSitemap.Settings"),
            ControllerName = "",
            ActionName = "",
            Url = "../Admin/ImageSitemapSettings/Configure",
            Visible = true,
            RouteValues = new RouteValueDictionary { { "area", null } },
            SystemName = "ZENDATRA.WishlistPDF.Configution",
            IconClass = "fas fa-table"
        };

        pluginNode.ChildNodes.Add(settingsNode);

        // A new list sorted by Title is assigned, so the settings entry's position depends on its
        // localized text.
        pluginNode.ChildNodes = pluginNode.ChildNodes.OrderBy(p => p.Title).ToList();
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task InstallAsync()
    {
        await Logger.InstallLocaleResources.InstallAsync();
        // The defaults turn the plugin on, set all three include flags, leave the text fields
        // empty and turn debug output off. GeoLocation and License stay null.
        var currentSettings = new ImageSitemapSettings()
        {
            Enabled = true,
            SitemapIncludeProducts = true,
            SitemapIncludeCategories = true,
            SitemapIncludeManufacturers = true,
            Title = "",
            Caption = "",
            SerialNumber = "",
            showDebugInfo = false,
        };

        await _settingService.SaveSettingAsync(currentSettings);
        // The base install runs only after the settings have been saved.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task UninstallAsync()
    {
        // Resources are removed by PluginLog.SystemName, which is the prefix of the settings
        // title's resource key.
        await Logger.InstallLocaleResources.UnInstallAsync(PluginLog.SystemName);
        await _settingService.DeleteSettingAsync<ImageSitemapSettings>();
        await base.UninstallAsync();
    }
    #endregion
}
