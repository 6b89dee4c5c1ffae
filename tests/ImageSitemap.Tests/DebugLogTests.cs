/*
 * Follows the plugin's debug log: with showDebugInfo off a sitemap request leaves nothing to
 * download, and with it on the log records the licence check and the sitemap part requested. The
 * admin downloads it as a plain text file, which also exists on disk under the content root, and
 * ClearLogFile empties it.
 */
using Xunit;
using static ImageSitemap.Tests.StoreHost;

namespace ImageSitemap.Tests;

public class DebugLogTests
{
    [Fact]
    public async Task The_log_holds_the_sitemap_requests_only_with_debug_info_on_and_is_downloaded_and_cleared()
    {
        using var host = new StoreHost();
        var browser = await host.InstalledAsync();
        await SaveAsync(browser, AllOn);
        await SitemapAsync(browser);

        var download = await browser.GetAsync("/Admin/ImageSitemapSettings/GetLogFile");
        // With debug info off, GetLogFile is expected to redirect back to Configure, so the
        // followed request ends on the settings screen.
        Assert.Equal("/Admin/ImageSitemapSettings/Configure", download.RequestMessage.RequestUri.AbsolutePath);

        await SaveAsync(browser, AllOn.Append(("showDebugInfo", "true")).ToArray());
        await SitemapAsync(browser, "/sitemapimage-1.xml");
        download = await browser.GetAsync("/Admin/ImageSitemapSettings/GetLogFile");

        Assert.Equal("text/plain", download.Content.Headers.ContentType.MediaType);
        Assert.Equal("MelveVoPlugin.Misc.ImageSitemap.log", download.Content.Headers.ContentDisposition.FileName);
        var log = await download.Content.ReadAsStringAsync();
        // Exactly two lines are allowed: a timestamped licence check, then the request for part 1.
        // Carriage returns are stripped so the pattern does not depend on the newline style.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d ISL => NotRegistered\n.* GetSitemap id => 1\n$", log.Replace("\r", ""));
        Assert.True(File.Exists(Path.Combine(host.ContentRoot, "Gravity_Logs", "MelveVoPlugin.Misc.ImageSitemap.log")));

        var page = await browser.GetAsync("/Admin/ImageSitemapSettings/ClearLogFile");

        Assert.Equal("/Admin/ImageSitemapSettings/Configure", page.RequestMessage.RequestUri.AbsolutePath);
        Assert.DoesNotContain("GetSitemap", await browser.GetStringAsync("/Admin/ImageSitemapSettings/GetLogFile"));
    }
}
