/*
 * Runs the NopHost web app in memory through WebApplicationFactory and gives the tests a browser
 * plus helpers for the settings form, the sitemap XML and the rendered page. Each instance parses
 * its own copy of the sample catalog, lets the test change it, and, when the host first builds,
 * writes it into a fresh temporary content root and hands its path and the permission switch to
 * the host as settings. Tests reach the host's services, such as the setting service, through
 * Services, and the content root is deleted on dispose.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MelveVo.Plugin.Misc.ImageSitemap;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace ImageSitemap.Tests;

/// <summary>The host stand-in, in-process, over the sample catalog (stubs/catalog.json) in a content root of its own</summary>
public class StoreHost : WebApplicationFactory<Program>
{
    public static readonly XNamespace Sitemap = "http://www.sitemaps.org/schemas/sitemap/0.9";
    public static readonly XNamespace Image = "http://www.google.com/schemas/sitemap-image/1.1";

    /// <summary>
    /// Read relative to the working directory, and parsed once per host, so one test's catalog
    /// changes never reach another.
    /// </summary>
    private readonly JsonNode _catalog = JsonNode.Parse(File.ReadAllText("catalog.json"));
    private readonly bool _withholdPermissions;

    public string ContentRoot { get; } = Directory.CreateTempSubdirectory("image-sitemap-").FullName;

    public StoreHost(Action<JsonNode> changeCatalog = null, bool withholdPermissions = false)
    {
        // This runs before ConfigureWebHost, which writes the catalog out when the host first
        // builds, so changes made here reach the host.
        changeCatalog?.Invoke(_catalog);
        _withholdPermissions = withholdPermissions;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        var catalogPath = Path.Combine(ContentRoot, "catalog.json");
        File.WriteAllText(catalogPath, _catalog.ToJsonString());
        // Program reads the catalog path under the configuration key catalog; the permission
        // switch goes in as the text True or False.
        builder.UseContentRoot(ContentRoot)
            .UseSetting("catalog", catalogPath)
            .UseSetting("WithholdPermissions", _withholdPermissions.ToString());
    }

    public ISettingService Settings => Services.GetRequiredService<ISettingService>();

    /// <summary>
    /// Store 0 gives the values for all stores, without any store's overrides.
    /// </summary>
    public Task<ImageSitemapSettings> PluginSettingsAsync(int storeId = 0) => Settings.LoadSettingAsync<ImageSitemapSettings>(storeId);

    /// <summary>
    /// The host name in the base address picks the store; with followRedirects false, redirects
    /// come back as they are.
    /// </summary>
    public HttpClient Browser(string host = "127.0.0.1:5000", bool followRedirects = true) =>
        CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri($"http://{host}/"), AllowAutoRedirect = followRedirects });

    /// <summary>A browser on the admin, after Install</summary>
    public async Task<HttpClient> InstalledAsync()
    {
        var browser = Browser();
        (await browser.PostAsync("/Admin/Home/Install", null)).EnsureSuccessStatusCode();
        return browser;
    }

    /// <summary>Posts the settings form as a browser does: text fields always, check boxes only when ticked</summary>
    public static async Task<string> SaveAsync(HttpClient browser, params (string Name, string Value)[] fields)
    {
        var form = fields.ToList();
        // Unticked check boxes are simply absent, and any missing text field is added as an empty
        // string, so a save that leaves out Title clears the stored title.
        foreach (var name in new[] { "Title", "Caption", "GeoLocation", "License", "SerialNumber" }.Where(name => form.All(field => field.Name != name)))
            form.Add((name, ""));
        var response = await browser.PostAsync("/Admin/ImageSitemapSettings/Configure", new FormUrlEncodedContent(form.Select(field => KeyValuePair.Create(field.Name, field.Value))));
        // A failed render fails the test here; a refused form still answers 200 and shows the form
        // again.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The plugin enabled and every kind of page included, with no text fields; tests append fields
    /// or filter some out to vary it.
    /// </summary>
    public static readonly (string, string)[] AllOn =
        { ("Enabled", "true"), ("SitemapIncludeCategories", "true"), ("SitemapIncludeManufacturers", "true"), ("SitemapIncludeProducts", "true") };

    public static async Task<XDocument> SitemapAsync(HttpClient browser, string path = "/sitemapimage.xml")
    {
        var response = await browser.GetAsync(path);
        response.EnsureSuccessStatusCode();
        return XDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>The page's notifications and read-only values</summary>
    public static string[] Alerts(string page) => Regex.Matches(page, "class=\"alert alert-\\w+\">(.*?)</div>").Select(match => match.Groups[1].Value).ToArray();

    /// <summary>
    /// Gives an empty string both when the span is missing and when it is empty, so a check for ""
    /// cannot tell the two apart.
    /// </summary>
    public static string Shown(string page, string id) => Regex.Match(page, $"<span id=\"{id}\">(.*?)</span>").Groups[1].Value;

    protected override void Dispose(bool disposing)
    {
        // The base dispose stops the host first, so its files are no longer in use when the
        // content root is deleted.
        base.Dispose(disposing);
        if (Directory.Exists(ContentRoot))
            Directory.Delete(ContentRoot, true);
    }
}
