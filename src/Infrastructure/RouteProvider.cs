using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.ImageSitemap.Infrastructure;

/// <summary>
/// Routes of the image sitemap: the sitemap (or its index) and its numbered parts
/// </summary>
public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute("ImageSitemapXml", "sitemapimage.xml",
            new { controller = "ImageSitemap", action = "SitemapXml" });

        //the index links its parts by this route's name
        endpointRouteBuilder.MapControllerRoute("SitemapXml", "sitemapimage-{Id}.xml",
            new { controller = "ImageSitemap", action = "SitemapXml" });
    }

    public int Priority => 0;
}
