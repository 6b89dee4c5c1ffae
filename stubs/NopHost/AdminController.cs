// Stands in for nopCommerce 4.60's admin: the plugin list with Install and Uninstall, the menu that plugins add to,
// the plugin's configuration link, and the store scope switch.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Menu;

namespace NopHost;

/// <summary>The plugin's manifest (plugin.json) and whether it is installed</summary>
public class PluginDescriptor
{
    public string Group { get; set; }
    public string FriendlyName { get; set; }
    public string SystemName { get; set; }
    public string Version { get; set; }
    public string FileName { get; set; }
    public Type PluginType { get; set; }
    public bool Installed { get; set; }
}

public record AdminPage(PluginDescriptor Plugin, string ConfigurationUrl, SiteMapNode Menu, IList<Store> Stores, int StoreScope);

[Area("Admin")]
public class HomeController : Controller
{
    private readonly PluginDescriptor _descriptor;
    private readonly IStoreService _storeService;
    private readonly ISettingService _settingService;

    public HomeController(PluginDescriptor descriptor, IStoreService storeService, ISettingService settingService)
    {
        _descriptor = descriptor;
        _storeService = storeService;
        _settingService = settingService;
    }

    private BasePlugin Plugin => (BasePlugin)ActivatorUtilities.CreateInstance(HttpContext.RequestServices, _descriptor.PluginType);

    public async Task<IActionResult> Index()
    {
        var plugin = Plugin;
        var menu = new SiteMapNode();
        if (_descriptor.Installed && plugin is IAdminMenuPlugin menuPlugin)
            await menuPlugin.ManageSiteMapAsync(menu);

        var storeScope = await HttpContext.RequestServices.GetRequiredService<Nop.Core.IStoreContext>().GetActiveStoreScopeConfigurationAsync();
        return View("~/Views/Admin.cshtml", new AdminPage(_descriptor, plugin.GetConfigurationPageUrl(), menu, _storeService.GetAllStores(), storeScope));
    }

    [HttpPost]
    public async Task<IActionResult> Install()
    {
        await Plugin.InstallAsync();
        _descriptor.Installed = true;
        return Redirect("/Admin");
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall()
    {
        await Plugin.UninstallAsync();
        _descriptor.Installed = false;
        return Redirect("/Admin");
    }

    /// <summary>
    /// The scope is saved as one store-wide setting shared by every admin user, unlike nopCommerce,
    /// which keeps it per customer.
    /// </summary>
    public async Task<IActionResult> ChangeStoreScope(int storeId)
    {
        await _settingService.SetSettingAsync(WebStoreContext.StoreScopeSettingKey, storeId);
        return Redirect("/Admin");
    }
}
