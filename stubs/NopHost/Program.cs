// Stands in for nopCommerce 4.60's web host: it loads the plugin as nopCommerce does (manifest, startups,
// settings, routes, views) over the stand-in services of stubs/Nop, and serves /Admin in place of nopCommerce's admin.
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;
using NopHost;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

//the plugin, found by its manifest as nopCommerce finds it
var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(
    Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Plugins"), "plugin.json", SearchOption.AllDirectories).Single()));
// Single throws unless exactly one plugin.json lies under Plugins, so this host loads one plugin,
// whereas nopCommerce loads every plugin it finds.
var pluginTypes = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName)).GetTypes();
IEnumerable<T> CreateAll<T>() => pluginTypes.Where(type => typeof(T).IsAssignableFrom(type)).Select(type => (T)Activator.CreateInstance(type));
descriptor.PluginType = pluginTypes.Single(type => typeof(Nop.Services.Plugins.BasePlugin).IsAssignableFrom(type));
services.AddSingleton(descriptor);

services.AddControllersWithViews()
    .AddApplicationPart(descriptor.PluginType.Assembly)
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));
services.AddHttpContextAccessor();
services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();

services.AddSingleton(CatalogData.Load(builder.Configuration["catalog"]));
services.AddSingleton<ISettingService, SettingService>();
services.AddSingleton<ILocalizationService, LocalizationService>();
services.AddSingleton<NotificationService>();
services.AddSingleton<INotificationService>(provider => provider.GetRequiredService<NotificationService>());
services.AddSingleton<ILocker, Locker>();
services.AddSingleton<INopFileProvider, NopFileProvider>();
services.AddSingleton<IPermissionService, PermissionService>();
services.AddSingleton<IStoreService, StoreService>();
services.AddSingleton<IUrlRecordService, UrlRecordService>();
services.AddSingleton<Nop.Services.Logging.ILogger, Logger>();
services.AddScoped<IWebHelper, WebHelper>();
services.AddScoped<IStoreContext, WebStoreContext>();
services.AddScoped<IWorkContext, WebWorkContext>();
services.AddScoped<INopUrlHelper, NopUrlHelper>();
services.AddScoped<IPictureService, PictureService>();
services.AddScoped<CatalogService>();
services.AddScoped<ICategoryService>(provider => provider.GetRequiredService<CatalogService>());
services.AddScoped<IManufacturerService>(provider => provider.GetRequiredService<CatalogService>());
services.AddScoped<IProductService>(provider => provider.GetRequiredService<CatalogService>());

//every settings class, loaded for the current store
foreach (var type in pluginTypes.Concat(typeof(ISettings).Assembly.GetTypes()).Where(type => type.IsClass && typeof(ISettings).IsAssignableFrom(type)))
    services.AddScoped(type, provider => provider.GetRequiredService<ISettingService>()
        .LoadSettingAsync(type, provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);

// Only the plugin assembly's startups run; nopCommerce also runs its own framework startups, whose
// work the registrations above stand in for.
var startups = CreateAll<INopStartup>().OrderBy(startup => startup.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;
Directory.CreateDirectory(app.Services.GetRequiredService<INopFileProvider>().GetAbsolutePath(NopSeoDefaults.SitemapXmlDirectory));

//the host's own resources that the plugin's screen shows
await app.Services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
{
    ["Admin.Configuration.Settings.GeneralCommon.SitemapIncludeCategories"] = "Sitemap includes categories",
    ["Admin.Configuration.Settings.GeneralCommon.SitemapIncludeManufacturers"] = "Sitemap includes manufacturers",
    ["Admin.Configuration.Settings.GeneralCommon.SitemapIncludeProducts"] = "Sitemap includes products"
});
await app.Services.GetRequiredService<ISettingService>().SetSettingAsync(
    MelveVo.Plugin.Misc.ImageSitemap.Logger.TestDataPlugin.LicenceServerUrlSettingKey, LicenceServerStandIn.Start(app.Lifetime));

foreach (var startup in startups)
    startup.Configure(app);

app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
foreach (var routeProvider in CreateAll<IRouteProvider>().OrderByDescending(provider => provider.Priority))
    routeProvider.RegisterRoutes(app);

app.Run();
