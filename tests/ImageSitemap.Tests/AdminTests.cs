/*
 * Drives the plugin's admin side over HTTP through StoreHost: Install and Uninstall from the
 * host's plugin page, opening and saving the settings screen, and the permission check on each
 * settings action. Each test builds its own StoreHost, so settings, resources and the installed
 * flag start fresh. Most tests install first through InstalledAsync, post the form with SaveAsync,
 * and read stored values back from the setting service rather than trusting the page.
 */
using System.Net;
using System.Text.RegularExpressions;
using Nop.Core.Domain.Media;
using Nop.Services.Localization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static ImageSitemap.Tests.StoreHost;

namespace ImageSitemap.Tests;

public class AdminTests
{
    [Fact]
    public async Task Install_and_uninstall_add_and_remove_the_settings_resources_menu_and_link()
    {
        using var host = new StoreHost();
        var browser = host.Browser();
        var resources = host.Services.GetRequiredService<ILocalizationService>();
        // Before install the plugin page offers the Install form; the same action attribute marks
        // the uninstalled state again at the end.
        Assert.Contains("action=\"/Admin/Home/Install\"", await browser.GetStringAsync("/Admin"));

        // Install redirects to /Admin and the client follows it, so admin is the page as it looks
        // once installed, with the plugin's menu entry and configuration link.
        var admin = await (await browser.PostAsync("/Admin/Home/Install", null)).Content.ReadAsStringAsync();

        var settings = await host.PluginSettingsAsync();
        // InstallAsync is expected to store the settings with the plugin enabled and all three
        // kinds of page included.
        Assert.True(settings.Enabled && settings.SitemapIncludeCategories && settings.SitemapIncludeManufacturers && settings.SitemapIncludeProducts);
        Assert.Equal("Image title", await resources.GetResourceAsync("Admin.MelveVo.Plugin.Misc.ImageSitemap.Settings.Title"));
        // Both links come from the rendered page: the menu entry that ManageSiteMapAsync adds and
        // the configure anchor built from GetConfigurationPageUrl; an empty match would make the
        // check below fail.
        var menuLink = Regex.Match(admin, "<a href=\"([^\"]+)\">Settings</a>").Groups[1].Value;
        var configureLink = Regex.Match(admin, "<a id=\"configure\" href=\"([^\"]+)\"").Groups[1].Value;
        foreach (var link in new[] { menuLink, configureLink })
            Assert.Contains("<label for=\"Title\">Image title</label>", await browser.GetStringAsync(new Uri(new Uri(browser.BaseAddress, "/Admin"), link)));

        admin = await (await browser.PostAsync("/Admin/Home/Uninstall", null)).Content.ReadAsStringAsync();

        Assert.Contains("action=\"/Admin/Home/Install\"", admin);
        Assert.DoesNotContain("Settings</a>", admin);
        // Uninstall must delete the stored setting, not merely reset it to false.
        Assert.False(await host.Settings.SettingExistsAsync(settings, setting => setting.Enabled));
        // A resource that no longer exists comes back as its own key, which shows Uninstall
        // removed the plugin's resources.
        Assert.Equal("MelveVo.ImageSitemap.Admin.ConfigSaved", await resources.GetResourceAsync("MelveVo.ImageSitemap.Admin.ConfigSaved"));
    }

    [Fact]
    public async Task Opening_the_screen_turns_on_absolute_image_paths_and_shows_the_saved_values()
    {
        using var host = new StoreHost();
        // Before the screen is opened, image locations are root-relative, so the absolute URLs
        // later on come only from opening Configure.
        var browser = await host.InstalledAsync();
        var relative = await SitemapAsync(browser);
        Assert.StartsWith("/images/", relative.Descendants(StoreHost.Image + "loc").First().Value);

        var page = await browser.GetStringAsync("/Admin/ImageSitemapSettings/Configure");

        Assert.True((await host.Settings.LoadSettingAsync<MediaSettings>()).UseAbsoluteImagePath);
        // SitemapIncludeProducts is still on from install, so the check box renders ticked; the
        // attributes must appear in exactly this order.
        Assert.Contains("id=\"SitemapIncludeProducts\" name=\"SitemapIncludeProducts\" value=\"true\" checked=\"checked\"", page);
        // No serial number has been saved, so the licence panel shows NotRegistered.
        Assert.Equal("NotRegistered", Shown(page, "LicenseStatus"));
    }

    [Fact]
    public async Task Save_stores_every_field_and_a_field_that_cannot_bind_changes_nothing()
    {
        using var host = new StoreHost();
        var browser = await host.InstalledAsync();
        // A first save with everything on and a non-empty title, so the next save can show each
        // field being overwritten.
        await SaveAsync(browser, AllOn.Append(("Title", "before")).ToArray());

        // This post leaves out Enabled, SitemapIncludeCategories and SitemapIncludeProducts, which
        // reads as unticked, and leaves out Title, which SaveAsync sends as an empty string.
        var page = await SaveAsync(browser, ("Caption", "caption"), ("GeoLocation", "Oslo"), ("License", "https://example.test/l"),
            ("SitemapIncludeManufacturers", "true"), ("showDebugInfo", "true"), ("SerialNumber", " 123 "));

        Assert.Contains("The settings have been saved.", Alerts(page));
        var settings = await host.PluginSettingsAsync();
        // The empty Title is stored as an empty string, and the serial number is stored trimmed: "
        // 123 " becomes "123".
        Assert.Equal(("", "caption", "Oslo", "https://example.test/l", "123"), (settings.Title, settings.Caption, settings.GeoLocation, settings.License, settings.SerialNumber));
        Assert.Equal((false, false, true, false, true), (settings.Enabled, settings.SitemapIncludeCategories, settings.SitemapIncludeManufacturers, settings.SitemapIncludeProducts, settings.showDebugInfo));

        // "maybe" cannot bind to a bool, so the whole save is expected to be refused: the form
        // returns without the saved notice and even the valid Title is not stored.
        page = await SaveAsync(browser, ("Enabled", "maybe"), ("Title", "changed"));

        Assert.DoesNotContain("The settings have been saved.", Alerts(page));
        Assert.Contains("name=\"Title\"", page);
        settings = await host.PluginSettingsAsync();
        Assert.Equal(("", "caption"), (settings.Title, settings.Caption));
    }

    [Fact]
    public async Task Without_the_permission_every_action_is_denied()
    {
        // Install still succeeds with permissions withheld, because it goes through the host's own
        // controller, which checks none.
        using var host = new StoreHost(withholdPermissions: true);
        await host.InstalledAsync();
        // Redirects are not followed, so each denial is seen as the 403 itself rather than as a
        // page it might lead to.
        var browser = host.Browser(followRedirects: false);

        foreach (var action in new[] { "Configure", "ClearLogFile", "GetLogFile", "DeleteSitemapFiles", "ExtendTrial" })
            Assert.Equal(HttpStatusCode.Forbidden, (await browser.GetAsync($"/Admin/ImageSitemapSettings/{action}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await browser.PostAsync("/Admin/ImageSitemapSettings/Configure", new FormUrlEncodedContent(new[] { KeyValuePair.Create("Title", "denied") }))).StatusCode);
        // The refused post must not have touched the settings, so Enabled keeps the value from
        // install.
        Assert.True((await host.PluginSettingsAsync()).Enabled);
        // Without the permission the plugin adds no menu entry to the admin page.
        Assert.DoesNotContain("Settings</a>", await browser.GetStringAsync("/Admin"));
    }
}
