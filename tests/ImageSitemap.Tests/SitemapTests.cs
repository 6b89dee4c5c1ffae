/*
 * Checks the image sitemap at /sitemapimage.xml against the sample catalog: which pages it lists
 * and in what order, how title and caption templates expand, how Enabled and the include switches
 * gate it, how the generated file is cached, how it splits past 50,000 URLs, and how a second
 * store's overrides apply on that store's host name. Each test installs, saves settings through
 * the form, then parses the served XML with the sitemap and image namespaces from StoreHost.
 */
using System.Net;
using System.Text.Json.Nodes;
using Nop.Core.Domain.Common;
using Xunit;
using static ImageSitemap.Tests.StoreHost;

namespace ImageSitemap.Tests;

public class SitemapTests
{
    [Fact]
    public async Task Sitemap_lists_each_published_picture_with_the_title_and_caption_templates()
    {
        using var host = new StoreHost();
        var browser = await host.InstalledAsync();
        // In the templates the words productname, sku, storename, storeurl, gtin, categoryname and
        // manufacturername are replaced, while other text, such as " & " and the bars, stays as
        // written.
        await SaveAsync(browser, AllOn.Concat(new[] { ("Title", "productname & sku"), ("Caption", "storename storeurl gtin|categoryname|manufacturername"), ("GeoLocation", "Berlin"), ("License", "https://example.test/licence?a=1&b=2") }).ToArray());

        var urls = (await SitemapAsync(browser)).Root.Elements(Sitemap + "url").ToList();

        //the category and manufacturer with a picture, then the products visible individually, newest first
        Assert.Equal(new[] { "shoes", "acme", "blue-boot", "red-runner" },
            urls.Select(url => url.Element(Sitemap + "loc").Value.Replace("http://127.0.0.1:5000/", "")));
        // urls[3] is the red-runner product page, which has two pictures and so two image entries,
        // in picture order.
        var runner = urls[3].Elements(Image + "image").ToList();
        Assert.Equal(new[] { "http://127.0.0.1:5000/images/thumbs/0000003_red-runner.jpeg", "http://127.0.0.1:5000/images/thumbs/0000004_red-runner-side.jpeg" },
            runner.Select(image => image.Element(Image + "loc").Value));
        Assert.Equal("Red runner & RR-1", runner[0].Element(Image + "title").Value);
        // On a product page categoryname and manufacturername expand to nothing, so the caption
        // ends in two bare bars.
        Assert.Equal("Demo store http://127.0.0.1:5000/ 4006381333931||", runner[0].Element(Image + "caption").Value);
        Assert.Equal("Berlin", runner[1].Element(Image + "geo_location").Value);
        Assert.Equal("https://example.test/licence?a=1&b=2", runner[1].Element(Image + "license").Value);
        // A category has no sku, so the title keeps the ampersand and ends in a space.
        Assert.Equal("Shoes & ", urls[0].Element(Image + "image").Element(Image + "title").Value);
        Assert.Equal("Demo store http://127.0.0.1:5000/ |Shoes|", urls[0].Element(Image + "image").Element(Image + "caption").Value);
        // The category page fills only categoryname and the manufacturer page only
        // manufacturername; gtin is empty on both.
        Assert.Equal("Demo store http://127.0.0.1:5000/ ||Acme", urls[1].Element(Image + "image").Element(Image + "caption").Value);
    }

    [Theory]
    [InlineData("SitemapIncludeCategories", "acme blue-boot red-runner")]
    [InlineData("SitemapIncludeManufacturers", "shoes blue-boot red-runner")]
    [InlineData("SitemapIncludeProducts", "shoes acme")]
    [InlineData("SitemapIncludeCategories SitemapIncludeManufacturers SitemapIncludeProducts", "")]
    public async Task An_include_setting_turned_off_leaves_its_kind_out(string setting, string pages)
    {
        using var host = new StoreHost();
        var browser = await host.InstalledAsync();
        await SaveAsync(browser, AllOn.Where(field => !setting.Split(' ').Contains(field.Item1)).ToArray());

        var locs = (await SitemapAsync(browser)).Root.Elements(Sitemap + "url").Select(url => url.Element(Sitemap + "loc").Value);

        // Order matters; RemoveEmptyEntries makes the all-off row expect an empty urlset rather
        // than one URL for an empty page.
        Assert.Equal(pages.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(page => $"http://127.0.0.1:5000/{page}"), locs);
    }

    [Fact]
    public async Task A_disabled_plugin_answers_403()
    {
        using var host = new StoreHost();
        var browser = host.Browser();
        // Before install the route already exists and answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await browser.GetAsync("/sitemapimage.xml")).StatusCode);

        browser = await host.InstalledAsync();
        // This save leaves Enabled out, which turns it off, so even with products included the
        // sitemap is refused again.
        await SaveAsync(browser, ("SitemapIncludeProducts", "true"));

        Assert.Equal(HttpStatusCode.Forbidden, (await browser.GetAsync("/sitemapimage.xml")).StatusCode);
    }

    [Fact]
    public async Task The_file_is_reused_until_the_rebuild_hours_pass_or_the_admin_deletes_it()
    {
        using var host = new StoreHost();
        var browser = await host.InstalledAsync();
        await SaveAsync(browser, AllOn.Append(("Title", "first")).ToArray());
        // The first request writes the sitemap file, so the title saved next does not show while
        // that file stays fresh.
        await SitemapAsync(browser);
        await SaveAsync(browser, AllOn.Append(("Title", "second")).ToArray());
        async Task<string> TitleAsync() => (await SitemapAsync(browser)).Descendants(Image + "title").First().Value;

        Assert.Equal("first", await TitleAsync());

        var file = Directory.GetFiles(Path.Combine(host.ContentRoot, "wwwroot", "sitemaps"), "sitemapimage-*.xml").Single();
        // Backdating the file by one hour more than the default RebuildSitemapXmlAfterHours makes
        // it stale, so the next request rebuilds it. The hours come from a fresh
        // SitemapXmlSettings, so this relies on the store keeping the default.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-new SitemapXmlSettings().RebuildSitemapXmlAfterHours - 1));
        Assert.Equal("second", await TitleAsync());

        await SaveAsync(browser, AllOn.Append(("Title", "third")).ToArray());
        // DeleteSitemapFiles removes the cached file, so the title saved just before shows at
        // once.
        var page = await (await browser.GetAsync("/Admin/ImageSitemapSettings/DeleteSitemapFiles")).Content.ReadAsStringAsync();

        Assert.Contains("The sitemap cache has been cleared.", Alerts(page));
        Assert.Equal("third", await TitleAsync());
    }

    [Fact]
    public async Task Past_50000_urls_the_sitemap_is_an_index_of_parts_that_answer_at_their_route()
    {
        using var host = new StoreHost(catalog =>
        {
            catalog["categories"] = new JsonArray();
            catalog["manufacturers"] = new JsonArray();
            // 50,001 products, each with a picture, give 50,001 URLs, one past the sitemap
            // protocol's limit of 50,000 per file.
            catalog["products"] = new JsonArray(Enumerable.Range(1, 50_001).Select(id => (JsonNode)new JsonObject { ["id"] = id, ["name"] = $"p{id}" }).ToArray());
            catalog["productPictures"] = new JsonArray(Enumerable.Range(1, 50_001).Select(id => (JsonNode)new JsonObject { ["productId"] = id, ["pictureId"] = 1 }).ToArray());
        });
        var browser = await host.InstalledAsync();
        await SaveAsync(browser, AllOn);

        var index = await SitemapAsync(browser);

        Assert.Equal("sitemapindex", index.Root.Name.LocalName);
        var parts = index.Descendants(Sitemap + "loc").Select(loc => loc.Value).ToList();
        Assert.Equal(new[] { "http://127.0.0.1:5000/sitemapimage-1.xml", "http://127.0.0.1:5000/sitemapimage-2.xml" }, parts);
        var counts = new List<int>();
        foreach (var part in parts)
            counts.Add((await SitemapAsync(browser, part)).Root.Elements(Sitemap + "url").Count());
        // The URLs are split into two parts of near-equal size, 25,001 and 25,000, not a full part
        // of 50,000 and a part of 1.
        Assert.Equal(new[] { 25_001, 25_000 }, counts);
    }

    [Fact]
    public async Task A_stores_overridden_settings_shape_the_sitemap_on_that_stores_host()
    {
        // The second store is told apart by host name: requests to second.test are served as store
        // 2.
        using var host = new StoreHost(catalog => catalog["stores"].AsArray().Add(new JsonObject { ["id"] = 2, ["name"] = "Second store", ["url"] = "http://second.test/" }));
        var browser = await host.InstalledAsync();
        await SaveAsync(browser, AllOn.Concat(new[] { ("Title", "all stores"), ("Caption", "shared") }).ToArray());
        // With scope 2, the next save writes store-level values only for the fields flagged
        // _OverrideForStore.
        await browser.GetAsync("/Admin/Home/ChangeStoreScope?storeId=2");

        // Title and the products switch are overridden for store 2, the switch as unticked, so
        // store 2 leaves products out; Caption has no override flag, so store 2 keeps the shared
        // caption.
        var page = await SaveAsync(browser, ("Title", "second productname"), ("Title_OverrideForStore", "true"), ("Caption", "own caption"),
            ("SitemapIncludeProducts_OverrideForStore", "true"));

        Assert.Contains("name=\"Title_OverrideForStore\"", page);
        var second = (await SitemapAsync(host.Browser("second.test"))).Descendants(Image + "image").ToList();
        Assert.Equal("http://second.test/images/thumbs/0000001_shoes.jpeg", second[0].Element(Image + "loc").Value);
        // The first image on store 2 is the shoes category's picture, so productname expands to
        // the category name.
        Assert.Equal("second Shoes", second[0].Element(Image + "title").Value);
        Assert.Equal("shared", second[0].Element(Image + "caption").Value);
        Assert.DoesNotContain(second, image => image.Element(Image + "loc").Value.Contains("red-runner"));
        var first = await SitemapAsync(host.Browser());
        // The first store still uses the all-stores title and still lists products.
        Assert.Equal("all stores", first.Descendants(Image + "title").First().Value);
        Assert.Contains(first.Descendants(Image + "loc"), loc => loc.Value.Contains("red-runner"));
    }
}
