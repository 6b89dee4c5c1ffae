/*
 * Covers the licence panel on the settings screen and the trial extension. The status shown
 * follows the serial number last saved through the form, and clearing the serial number returns it
 * to NotRegistered. ExtendTrial posts to LicenceServerStandIn, whose URL the host saves as a
 * setting at start; its refusal must appear as an alert and, with showDebugInfo on, in the debug
 * log.
 */
using Xunit;
using static ImageSitemap.Tests.StoreHost;

namespace ImageSitemap.Tests;

public class LicenceTests
{
    [Fact]
    public async Task The_panel_shows_the_status_that_the_saved_serial_number_gives()
    {
        using var host = new StoreHost();
        var browser = await host.InstalledAsync();

        var page = await browser.GetStringAsync("/Admin/ImageSitemapSettings/Configure");
        Assert.Equal(("NotRegistered", "http:127.0.0.1:5000", ""), (Shown(page, "LicenseStatus"), Shown(page, "StoreUrl"), Shown(page, "TrialPeriodEnd")));
        Assert.Contains("The plugin is not registered for http:127.0.0.1:5000.", Alerts(page));

        //"21F2", then day + 36, month + 32, year + 4136, then the type: a date that is no date, then 1 January 2000
        page = await SaveAsync(browser, AllOn.Append(("SerialNumber", "21F2xx33613608")).ToArray());
        Assert.Equal("NotRegistered", Shown(page, "LicenseStatus"));
        Assert.Contains("Validation check failed.", Alerts(page));

        page = await SaveAsync(browser, AllOn.Append(("SerialNumber", "21F23733613608")).ToArray());
        Assert.Equal("MaintenanceExpired", Shown(page, "LicenseStatus"));
        Assert.Contains("Maintenance Updates expired.", Alerts(page));

        // AllOn carries no SerialNumber, so SaveAsync sends it empty and the status falls back to
        // NotRegistered.
        page = await SaveAsync(browser, AllOn);
        Assert.Equal("NotRegistered", Shown(page, "LicenseStatus"));
        Assert.Contains("The plugin is not registered for http:127.0.0.1:5000.", Alerts(page));
    }

    [Fact]
    public async Task The_sitemap_logs_the_status_and_extend_trial_shows_the_servers_refusal()
    {
        using var host = new StoreHost();
        var browser = await host.InstalledAsync();
        await SaveAsync(browser, AllOn.Concat(new[] { ("showDebugInfo", "true"), ("SerialNumber", "21F23733613608") }).ToArray());
        await SitemapAsync(browser);

        var page = await (await browser.GetAsync("/Admin/ImageSitemapSettings/ExtendTrial")).Content.ReadAsStringAsync();

        Assert.Contains(NopHost.LicenceServerStandIn.Refusal, Alerts(page));
        Assert.Equal(("MaintenanceExpired", ""), (Shown(page, "LicenseStatus"), Shown(page, "TrialPeriodEnd")));
        var log = await browser.GetStringAsync("/Admin/ImageSitemapSettings/GetLogFile");
        Assert.Contains("ISL => MaintenanceExpired", log);
        Assert.Matches($@"RenewTrialPeriod: POST http://127\.0\.0\.1:\d+/ storeUrl=http:127\.0\.0\.1:5000 => 403 {NopHost.LicenceServerStandIn.Refusal}", log);
    }
}
