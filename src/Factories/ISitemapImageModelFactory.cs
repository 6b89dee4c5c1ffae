using Nop.Web.Models.Sitemap;

namespace MelveVo.Plugin.Misc.ImageSitemap.Factories
{
	public interface ISitemapImageModelFactory
	{
		/// <summary>
		/// Prepare sitemap
		/// </summary>
		/// <param name="id">Sitemap identifier</param>
		/// <returns>Sitemap model</returns>
		Task<SitemapXmlModel> PrepareSitemapXmlModelAsync(int id = 0);

		/// <summary>
		/// Deletes sitemaps from file system
		/// </summary>
		void DeleteOldSiteMapFiles();
	}
}
