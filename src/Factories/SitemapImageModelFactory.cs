/*
 * Builds and caches image sitemap XML files for the current store and working language, using the
 * store's categories, manufacturers and products that have pictures. PrepareSitemapXmlModelAsync
 * returns a recent enough file straight from disk; otherwise it takes a lock on the file path and
 * calls _CreateXmlFile. That method gathers image URLs, splits them round-robin into parts and
 * writes either one part, a single sitemap or an index of parts. Title and caption text for each
 * image comes from the configured templates through _BuildImageValue. The store and URL protocol
 * are looked up once and then reused by every step that needs them.
 */
using System.Text;
using System.Xml;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;

using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.ExportImport;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Models.Sitemap;

namespace MelveVo.Plugin.Misc.ImageSitemap.Factories
{
	/// <summary>
	/// Per-instance state (_store, _protocol and the token lists) is filled once and reused for
	/// every sitemap this instance builds, so settings or store changes made later are not seen by
	/// an existing instance.
	/// </summary>
	public class SitemapImageModelFactory : ISitemapImageModelFactory
	{
		#region Constants

		/// <summary>
		/// Format of every lastmod value written to the sitemap index, giving the UTC date only.
		/// </summary>
		private const string _dateFormat = "yyyy-MM-dd";
		/// <summary>
		/// Cache file name built from the store id, language id and part id, in that order; store
		/// 1, language 2 and id 0 give "sitemapimage-1-2-0.xml".
		/// </summary>
		private const string _sitemapNameFormat = "sitemapimage-{0}-{1}-{2}.xml";
		/// <summary>
		/// Search pattern that matches every name _sitemapNameFormat can produce, so
		/// DeleteOldSiteMapFiles removes all cached parts and indexes of all stores and languages.
		/// </summary>
		private const string _sitemapNameIndexFormat = "sitemapimage-*.xml";
		/// <summary>
		/// Largest number of URL entries a single part may hold; _CreateXmlFile divides the total
		/// by it to get the number of parts.
		/// </summary>
		private static readonly int _sitemapMaxUrlNumber = NopSeoDefaults.SitemapMaxUrlNumber;

		#endregion

		#region Fields

		private readonly IWorkContext _workContext;
		private readonly IStoreContext _storeContext;
		private readonly ICategoryService _categoryService;
		private readonly IProductService _productService;
		private readonly IManufacturerService _manufacturerService;
		private readonly IPictureService _pictureService;
		private readonly ILocalizationService _localizationService;
		private readonly IUrlRecordService _urlRecordService;
		private readonly INopFileProvider _fileProvider;
		private readonly INopUrlHelper _nopUrlHelper;
		private readonly IUrlHelperFactory _urlHelperFactory;
		private readonly IActionContextAccessor _actionContextAccessor;
		private readonly ILocker _locker;
		private readonly SitemapXmlSettings _sitemapXmlSettings;
		private readonly ImageSitemapSettings _imageSitemapSettings;

		/// <summary>
		/// Tokens that occur in the title and caption templates, worked out once in the constructor
		/// so _BuildImageValue only replaces tokens that are present.
		/// </summary>
		private IList<string> _titleTokens;
		private IList<string> _captionTokens;

		private readonly Logger.ZENDATRALogger _logger;
		/// <summary>
		/// Read once from the settings, so changing showDebugInfo has no effect on an instance that
		/// already exists.
		/// </summary>
		private bool _showDebugInfo;
		/// <summary>
		/// Current store, loaded on first use by _GetStore and then shared by all URL-building
		/// steps.
		/// </summary>
		private Store? _store;
		/// <summary>
		/// "https" or "http", chosen from the store's SslEnabled flag on first use and cached with
		/// the store.
		/// </summary>
		private string _protocol;

		#endregion

		#region Ctor

		public SitemapImageModelFactory(IWorkContext workContext,
			IStoreContext storeContext,
			ICategoryService categoryService,
			IProductService productService,
			IManufacturerService manufacturerService,
			IPictureService pictureService,
			ILocalizationService localizationService,
			IUrlRecordService urlRecordService,
			INopFileProvider nopFileProvider,
			INopUrlHelper nopUrlHelper,
			IUrlHelperFactory urlHelperFactory,
			IActionContextAccessor actionContextAccessor,
			ILocker locker,
			SitemapXmlSettings sitemapXmlSettings,
			ImageSitemapSettings imageSitemapSettings,
			Logger.ZENDATRALogger zendatraLogger)
		{
			_workContext = workContext;
			_storeContext = storeContext;
			_categoryService = categoryService;
			_productService = productService;
			_manufacturerService = manufacturerService;
			_pictureService = pictureService;
			_localizationService = localizationService;
			_urlRecordService = urlRecordService;
			_fileProvider = nopFileProvider;
			_nopUrlHelper = nopUrlHelper;
			_urlHelperFactory = urlHelperFactory;
			_actionContextAccessor = actionContextAccessor;
			_locker = locker;
			_sitemapXmlSettings = sitemapXmlSettings;
			_imageSitemapSettings = imageSitemapSettings;

			// Copies the debug flag so _LogMessageAsync can check it without going back to the
			// settings object.
			_showDebugInfo = _imageSitemapSettings.showDebugInfo;
			_logger = zendatraLogger;

			//Ini Tokens
			var tokens = new string[]
						{
							"productname",
							"sku",
							"gtin",
							"storeurl",
							"storename",
							"categoryname",
							"manufacturername",
							"caption", };

			_titleTokens = new List<string>();
			_captionTokens = new List<string>();
			// Each known token is matched against both templates with a case-sensitive substring
			// test. For the title "productname - storename", _titleTokens ends up holding
			// "productname" and "storename".
			foreach (var token in tokens)
			{
				// An empty or whitespace template adds no tokens, and _BuildImageValue then
				// returns "" for it.
				if (!string.IsNullOrWhiteSpace(_imageSitemapSettings.Title) && _imageSitemapSettings.Title.Contains(token))
					_titleTokens.Add(token);

				if (!string.IsNullOrWhiteSpace(_imageSitemapSettings.Caption) && _imageSitemapSettings.Caption.Contains(token))
					_captionTokens.Add(token);
			}
		}

		#endregion


		#region Utilities


		/// <summary>
		/// Logs message
		/// </summary>
		/// <param name="message"></param>
		private async Task _LogMessageAsync(string message)
		{
			// Messages are written only when debug output was switched on at construction time.
			if (_showDebugInfo)
				await _logger.LogMessageAsync(message);
		}

		/// <summary>
		/// Gets a URL helper
		/// </summary>
		/// <returns>A URL helper</returns>
		private IUrlHelper GetUrlHelper()
		{
			// Needs an active MVC action context, so index writing only works while a request is
			// being handled.
			return _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext);
		}

		/// <summary>
		/// Gets a store
		/// </summary>
		/// <returns></returns>
		private async Task<Store> _GetStore()
		{
			// The store is fetched once per instance. Later callers get the cached store even if
			// they run inside the lambdas that process categories, manufacturers or products.
			if (_store == null)
				_store = await _storeContext.GetCurrentStoreAsync();

			return _store;
		}

		/// <summary>
		/// Gets a protocol for URLs
		/// </summary>
		/// <returns></returns>
		private async Task<string> GetProtocol()
		{
			if (_protocol is null)
			{
				var store = await _GetStore();
				// Absolute URLs built for the sitemap and the index use this scheme, so a store
				// without SSL enabled gets http links.
				_protocol = store.SslEnabled ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
			}

			return _protocol;
		}

		/// <summary>
		/// Removes invalid XML chars from the input value
		/// </summary>
		/// <param name="value">input value</param>
		/// <returns></returns>
		private string _RemoveInvalidXmlChars(string value)
		{
			// From xml spec valid chars:
			// #x9 | #xA | #xD | [#x20-#xD7FF] | [#xE000-#xFFFD] | [#x10000-#x10FFFF]    
			// any Unicode character, excluding the surrogate blocks, FFFE, and FFFF.
			return new string(value.Where((ch, index) =>
				ch == 0x9 ||
				ch == 0xA ||
				ch == 0xD ||
				(ch >= 0x20 && ch <= 0xD7FF) ||
				(ch >= 0xE000 && ch <= 0xFFFD) ||
				char.IsSurrogatePair(value, index) || (index > 0 && char.IsSurrogatePair(value, index - 1))).ToArray());
		}


		/// <summary>
		/// Builds an image value based on the template and token values
		/// </summary>
		/// <param name="value">Template</param>
		/// <param name="tokens">Tokens</param>
		/// <param name="tokenValue">Token values</param>
		/// <param name="picture">Picture</param>
		/// <param name="entityType">Entity type</param>
		/// <returns></returns>
		private async Task<string> _BuildImageValue(string value, IList<string> tokens, TokenValue tokenValue, Picture? picture, EntityType entityType)
		{
			// A blank template gives an empty title or caption, and _WriteSitemapAsync then leaves
			// that element out.
			if (string.IsNullOrWhiteSpace(value))
				return "";

			// Tokens are replaced one after another with plain case-sensitive string replacement.
			// For a product named "Blue Mug", the template "productname - storename" becomes "Blue
			// Mug - " followed by the store name.
			if (tokens.Any())
			{
				if (tokens.Contains("productname"))
					value = value.Replace("productname", tokenValue.Name);
				if (tokens.Contains("sku"))
					value = value.Replace("sku", tokenValue.Sku);
				if (tokens.Contains("gtin"))
					value = value.Replace("gtin", tokenValue.Gtin);
				// The name is put in only when the entity really is a category. A product template
				// containing "categoryname" has that token replaced with an empty string, because
				// the product's own category is not looked up.
				if (tokens.Contains("categoryname"))
					value = value.Replace("categoryname", entityType == EntityType.Category ? tokenValue.Name : "");
				if (tokens.Contains("manufacturername"))
					value = value.Replace("manufacturername", entityType == EntityType.Manufacturer ? tokenValue.Name : "");
				if (tokens.Contains("adminComment"))
					value = value.Replace("adminComment", tokenValue.AdminComment);
				// The store URL is inserted exactly as it is stored on the store record, with no
				// protocol added.
				if (tokens.Contains("storeurl"))
				{
					var store = await _GetStore();
					value = value.Replace("storeurl", store.Url);
				}
				if (tokens.Contains("storename"))
				{
					var store = await _GetStore();
					value = value.Replace("storename", store.Name);
				}
				if (tokens.Contains("title"))
				{
					var title = picture.TitleAttribute;
					if (string.IsNullOrWhiteSpace(title))
						switch (entityType)
						{
							case EntityType.Category:
								title = string.Format(await _localizationService.GetResourceAsync("Categories.ImageLinkTitleFormat.Details"), tokenValue.Name);
								break;
							case EntityType.Product:
								title = string.Format(await _localizationService.GetResourceAsync("Media.Product.ImageLinkTitleFormat"), tokenValue.Name);
								break;
							case EntityType.Manufacturer:
								title = string.Format(await _localizationService.GetResourceAsync("Media.Manufacturer.ImageLinkTitleFormat"), tokenValue.Name);
								break;
						}

					value = value.Replace("title", title);
				}
				if (tokens.Contains("alttext"))
				{
					var alt = picture.AltAttribute;
					if (string.IsNullOrWhiteSpace(alt))
						switch (entityType)
						{
							case EntityType.Category:
								alt = string.Format(await _localizationService.GetResourceAsync("Media.Category.ImageAlternateTextFormat"), tokenValue.Name);
								break;
							case EntityType.Product:
								alt = string.Format(await _localizationService.GetResourceAsync("Media.Product.ImageAlternateTextFormat"), tokenValue.Name);
								break;
							case EntityType.Manufacturer:
								alt = string.Format(await _localizationService.GetResourceAsync("Media.Manufacturer.ImageAlternateTextFormat"), tokenValue.Name);
								break;
						}

					value = value.Replace("alttext", alt);
				}
			}
			return value;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Prepare sitemap
		/// </summary>
		/// <returns>Sitemap model</returns>
		public virtual async Task<SitemapXmlModel> PrepareSitemapXmlModelAsync(int id = 0)
		{
			// The working language and store feed into the file name, so each store and language
			// pair has its own cached files.
			var language = await _workContext.GetWorkingLanguageAsync();
			var store = await _storeContext.GetCurrentStoreAsync();
			var sitemapFileName = string.Format(_sitemapNameFormat, store.Id, language.Id, id);
			// The path sits in the standard sitemap directory, alongside the other sitemap files
			// that use a different name prefix.
			var fullPath = _fileProvider.GetAbsolutePath(NopSeoDefaults.SitemapXmlDirectory, sitemapFileName);

			//try to get sitemap XML content from the file system
			if (_fileProvider.FileExists(fullPath) && _fileProvider.GetLastWriteTimeUtc(fullPath) > DateTime.UtcNow.AddHours(-_sitemapXmlSettings.RebuildSitemapXmlAfterHours))
				return new SitemapXmlModel
				{
					SitemapXmlPath = fullPath
				};



			// The build runs under a lock keyed on the file path, and each store, language and
			// part has its own key. A false result is treated as another build of the same file
			// being in progress, and the call throws instead of waiting for it.
			if (!await _locker.PerformActionWithLockAsync(fullPath, TimeSpan.FromSeconds(_sitemapXmlSettings.SitemapBuildOperationDelay), async () => await _CreateXmlFile(fullPath, id)))
			{
				//get sitemap.xml file is being generated on another thread
				throw new InvalidOperationException();
			}

			// The returned path can name a file that was not written, for example when the
			// requested part id is higher than the number of parts.
			return new SitemapXmlModel
			{
				SitemapXmlPath = fullPath
			};
		}

		/// <summary>
		/// Deletes sitemaps from file system
		/// </summary>
		public virtual void DeleteOldSiteMapFiles()
		{
			// Only files matching _sitemapNameIndexFormat are removed, including those in
			// subdirectories, so the next request for each part rebuilds it.
			var directoryPath = _fileProvider.GetAbsolutePath(NopSeoDefaults.SitemapXmlDirectory);

			foreach (var filePath in _fileProvider.EnumerateFiles(directoryPath, _sitemapNameIndexFormat, true))
			{
				_fileProvider.DeleteFile(filePath);
			}
		}

		#endregion

		#region Sitemap index

		/// <summary>
		/// Write a sitemap index file
		/// </summary>
		/// <param name="stream">Sitemap file stream</param>
		/// <param name="sitemapNumber">Sitemap number</param>
		/// <returns>A task that represents the asynchronous operation</returns>
		protected virtual async Task WriteSitemapIndexAsync(Stream stream, int sitemapNumber)
		{
			var urlHelper = GetUrlHelper();
			//prepare already protocol to use in URLs
			var protocol = await GetProtocol();

			// CloseOutput is left at its default of false, so disposing the writer flushes it but
			// leaves the caller's memory stream open for copying.
			var writer = XmlWriter.Create(stream, new XmlWriterSettings
			{
				Async = true,
				Encoding = Encoding.UTF8,
				Indent = true,
				ConformanceLevel = ConformanceLevel.Auto
			});
			try
			{
				await writer.WriteStartDocumentAsync();

				await writer.WriteStartElementAsync(null, "sitemapindex", "http://www.sitemaps.org/schemas/sitemap/0.9");

				// Part ids start at 1, which matches the way _CreateXmlFile reads part id - 1; id
				// 0 is kept for this index itself.
				for (var id = 1; id <= sitemapNumber; id++)
				{
					// Each location goes through the "SitemapXml" route with the part id and the
					// cached protocol, giving an absolute URL that is then XML-encoded.
					var location = await XmlHelper.XmlEncodeAsync(urlHelper.RouteUrl("SitemapXml", new { Id = id }, protocol));

					await writer.WriteStartElementAsync("sitemap");
					await writer.WriteElementStringAsync("loc", location, "");
					// Every part gets the current UTC date as its lastmod, because the parts are
					// rebuilt together.
					await writer.WriteElementStringAsync("lastmod", DateTime.UtcNow.ToString(_dateFormat), "");
					await writer.WriteEndElementAsync();
				}

				await writer.WriteEndElementAsync();

				await writer.WriteEndDocumentAsync();
			}
			finally
			{
				// Disposing in finally flushes any buffered output and releases the writer even
				// when a write throws.
				if (writer != null)
					await writer.DisposeAsync();
			}
		}

		#endregion

		#region Lists of entities

		/// <summary>
		/// Decides which localized title and alt resource is used and whether the categoryname and
		/// manufacturername tokens get the entity name.
		/// </summary>
		private enum EntityType
		{
			Category = 0,
			Manufacturer = 1,
			Product = 2
		}

		/// <summary>
		/// Values that templates can insert. All fields start as empty strings, so categories and
		/// manufacturers, which set only Name, have their sku and gtin tokens removed rather than
		/// left in the text.
		/// </summary>
		private class TokenValue
		{
			public TokenValue()
			{
				Name = "";
				Sku = "";
				Gtin = "";
				AdminComment = "";
			}

			public string Name { get; set; }
			public string Sku { get; set; }
			public string Gtin { get; set; }
			public string AdminComment { get; set; }
		}

		/// <summary>
		/// One url element in the sitemap: the page location and the images shown for it.
		/// </summary>
		private class SitemapImageUrl
		{
			/// <summary>
			/// Entries with a null or empty list are skipped by _WriteSitemapAsync.
			/// </summary>
			public IList<ImageUrl> Image;

			public SitemapImageUrl(string loc, IList<ImageUrl> image)
			{
				Loc = loc;
				Image = image;
			}

			public string Loc { get; set; }
		}

		/// <summary>
		/// One image:image element; a blank title or caption is left out when the XML is written.
		/// </summary>
		private class ImageUrl
		{
			public ImageUrl(string loc, string title, string caption)
			{
				Loc = loc;
				Title = title;
				Caption = caption;
			}

			public string Loc { get; set; }
			public string Title { get; set; }
			public string Caption { get; set; }
		}

		/// <summary>
		/// Gets a list of all manufacturers
		/// </summary>
		/// <returns>A task that represents the asynchronous operation</returns>
		private async Task<IList<SitemapImageUrl>> _GetManufacturerUrlsAsync()
		{
			var store = await _GetStore();
			var protocol = await GetProtocol();

			// All visible manufacturers of the store are loaded in a single page, mapped
			// asynchronously to entries, and the null results are filtered out.
			return await (await _manufacturerService.GetAllManufacturersAsync(showHidden: false, storeId: store.Id,
					pageIndex: 0, pageSize: int.MaxValue))
				.SelectAwait(async manufacturer =>
				{
					// Only a manufacturer with a picture id above zero yields an entry, holding
					// its single picture.
					if (manufacturer.PictureId > 0)
					{
						var seName = await _urlRecordService.GetSeNameAsync(manufacturer);
						var url = await _nopUrlHelper.RouteGenericUrlAsync<Manufacturer>(new { SeName = seName }, protocol);
						var picture = await _pictureService.GetPictureByIdAsync(manufacturer.PictureId);
						if (picture != null)
						{
							// Size 0 asks for the picture at its stored size, and
							// showDefaultPicture false means a missing image gives no URL instead
							// of a placeholder.
							var pictureUrl = (await _pictureService.GetPictureUrlAsync(picture: picture, targetSize: 0, showDefaultPicture: false, storeLocation: store.Url)).Url;
							var tokenValue = new TokenValue
							{
								Name = await _localizationService.GetLocalizedAsync(manufacturer, manufacturer => manufacturer.Name),
							};
							// The title and caption are built before the URL check, but are used
							// only when the picture URL is not blank.
							var title = await _BuildImageValue(_imageSitemapSettings.Title, _titleTokens, tokenValue, picture, EntityType.Manufacturer);
							var caption = await _BuildImageValue(_imageSitemapSettings.Caption, _captionTokens, tokenValue, picture, EntityType.Manufacturer);
							if (!string.IsNullOrWhiteSpace(pictureUrl))
								return new SitemapImageUrl(url, new List<ImageUrl> { new ImageUrl(pictureUrl, title, caption) });
						}
					}
					// Manufacturers without a usable picture give null, which the Where that
					// follows removes.
					return null;
				}).Where(p => p != null).ToListAsync();
		}

		/// <summary>
		/// Get a list of all products
		/// </summary>
		/// <returns>A task that represents the asynchronous operation</returns>
		private async Task<IList<SitemapImageUrl>> _GetProductUrlsAsync()
		{
			var store = await _GetStore();
			var protocol = await GetProtocol();

			// All products of the store that are visible individually are loaded in one page,
			// ordered by creation date, which sets their order in the sitemap.
			return await (await _productService.SearchProductsAsync(pageSize: int.MaxValue,
					storeId: store.Id, visibleIndividuallyOnly: true, orderBy: ProductSortingEnum.CreatedOn))
				.SelectAwait(async product =>
				{
					// Products without pictures are dropped before any URL or name lookup takes
					// place.
					var pictures = await _pictureService.GetPicturesByProductIdAsync(product.Id);
					if (!pictures.Any())
						return null;

					var seName = await _urlRecordService.GetSeNameAsync(product);
					var url = await _nopUrlHelper.RouteGenericUrlAsync<Product>(new { SeName = seName }, protocol);
					// The localized product name, SKU and GTIN are set once and shared by every
					// picture of the product.
					var tokenValue = new TokenValue
					{
						Name = await _localizationService.GetLocalizedAsync(product, product => product.Name),
						Sku = product.Sku,
						Gtin = product.Gtin,
						AdminComment = product.AdminComment
		};
					var images = new List<ImageUrl>();


					foreach (var picture in pictures)
					{
						// Pictures whose URL comes back blank are skipped, while the rest of the
						// product's pictures are still used.
						var pictureUrl = (await _pictureService.GetPictureUrlAsync(picture: picture, targetSize: 0, showDefaultPicture: false, storeLocation: store.Url)).Url;
						if (string.IsNullOrWhiteSpace(pictureUrl))
							continue;

						var title = await _BuildImageValue(_imageSitemapSettings.Title, _titleTokens, tokenValue, picture, EntityType.Product);
						var caption = await _BuildImageValue(_imageSitemapSettings.Caption, _captionTokens, tokenValue, picture, EntityType.Product);

						// Product titles and captions are cleaned of invalid XML characters here,
						// so characters outside the XML ranges are dropped and a lone surrogate
						// half is removed while a complete pair is kept.
						images.Add(new ImageUrl(pictureUrl, _RemoveInvalidXmlChars(title), _RemoveInvalidXmlChars(caption)));
					}

					// A product whose picture URLs were all blank gives no entry.
					return images.Any() ? new SitemapImageUrl(url, images) : null;
				}).Where(p => p != null).ToListAsync();
		}
		/// <summary>
		/// Gets a list of all categories
		/// </summary>
		/// <returns>A task that represents the asynchronous operation</returns>
		private async Task<IList<SitemapImageUrl>> _GetCategoryUrlsAsync()
		{

			var store = await _GetStore();
			var protocol = await GetProtocol();

			var urls = new List<SitemapImageUrl>();
			// The false argument excludes hidden categories, so only categories visible in the
			// store are listed.
			foreach (var category in await _categoryService.GetAllCategoriesAsync(store.Id, false))
			{
				// A picture id of 0 means the category has no picture.
				if (category.PictureId == 0)
					continue;

				var picture = await _pictureService.GetPictureByIdAsync(category.PictureId);
				if (picture is null)
					continue;

				// Unlike manufacturers and products, each check here skips the category at once,
				// before its URL and name are looked up.
				var pictureUrl = (await _pictureService.GetPictureUrlAsync(picture: picture, targetSize: 0, showDefaultPicture: false, storeLocation: store.Url)).Url;
				if (string.IsNullOrWhiteSpace(pictureUrl))
					continue;

				var seName = await _urlRecordService.GetSeNameAsync(category);
				var url = await _nopUrlHelper.RouteGenericUrlAsync<Category>(new { SeName = seName }, protocol);
				var tokenValue = new TokenValue
				{
					Name = await _localizationService.GetLocalizedAsync(category, category => category.Name),
				};

				var title = await _BuildImageValue(_imageSitemapSettings.Title, _titleTokens, tokenValue, picture, EntityType.Category);
				var caption = await _BuildImageValue(_imageSitemapSettings.Caption, _captionTokens, tokenValue, picture, EntityType.Category);

				// Category titles and captions are not cleaned here; _WriteSitemapAsync cleans
				// them when it writes them.
				urls.Add(new SitemapImageUrl(url, new List<ImageUrl>{
					new ImageUrl(pictureUrl, title, caption)
				}));
			}
			return urls;
		}

		/// <summary>
		/// Gets a total list of image urls to render a sitemap
		/// </summary>
		/// <returns>A task that represents the asynchronous operation</returns>
		private async Task<IList<SitemapImageUrl>> _GetSitemapUrlsAsync()
		{
			// The list order is categories, then manufacturers, then products. _CreateXmlFile
			// deals entries out to the parts by their position in this list.
			var sitemapUrls = new List<SitemapImageUrl>();

			//init URLs for categories
			if (_imageSitemapSettings.SitemapIncludeCategories)
				sitemapUrls.AddRange(await _GetCategoryUrlsAsync());

			//init URLs for manufactuers
			if (_imageSitemapSettings.SitemapIncludeManufacturers)
				sitemapUrls.AddRange(await _GetManufacturerUrlsAsync());

			//init URLs for products
			if (_imageSitemapSettings.SitemapIncludeProducts)
				sitemapUrls.AddRange(await _GetProductUrlsAsync());

			return sitemapUrls;
		}

		/// <summary>
		/// Write sitemap file
		/// </summary>
		/// <param name="stream">Stream of sitemap</param>
		/// <param name="sitemapUrls">A list of sitemap URL</param>
		/// <returns>A task that represents the asynchronous operation</returns>
		private async Task _WriteSitemapAsync(Stream stream, IList<SitemapImageUrl> sitemapUrls)
		{
			// Geo location and license are global settings written on every image, so they are
			// cleaned once before the loop.
			var siteMapGeo = "";
			if (!string.IsNullOrWhiteSpace(_imageSitemapSettings.GeoLocation))
				siteMapGeo = _RemoveInvalidXmlChars(_imageSitemapSettings.GeoLocation);
			var siteMapLicense = "";
			if (!string.IsNullOrWhiteSpace(_imageSitemapSettings.License))
				siteMapLicense = _RemoveInvalidXmlChars(_imageSitemapSettings.License);

			var writer = XmlWriter.Create(stream, new XmlWriterSettings
			{
				Async = true,
				Encoding = Encoding.UTF8,
				Indent = true,
				ConformanceLevel = ConformanceLevel.Auto
			});
			try
			{
				await writer.WriteStartDocumentAsync();

				//urlset
				await writer.WriteStartElementAsync(null, "urlset", "http://www.sitemaps.org/schemas/sitemap/0.9");
				// Declares the image prefix on the root element, so the image-prefixed elements
				// written below resolve to the image sitemap namespace.
				await writer.WriteAttributeStringAsync("xmlns", "image", null, "http://www.google.com/schemas/sitemap-image/1.1");

				//loop through each URL and write the entries
				foreach (var sitemapUrl in sitemapUrls)
				{
					// Entries without a location or without images are skipped, so no url element
					// is left with nothing in it.
					if (string.IsNullOrWhiteSpace(sitemapUrl.Loc) || sitemapUrl.Image is null || !sitemapUrl.Image.Any())
						continue;

					await writer.WriteStartElementAsync("url");

					//url
					await writer.WriteElementStringAsync("loc", sitemapUrl.Loc, "");

					//images
					foreach (var image in sitemapUrl.Image)
					{
						// The null namespace means the writer looks up the "image" prefix declared
						// on the root element.
						await writer.WriteStartElementAsync("image", "image", null);
						await writer.WriteElementStringAsync("image", "loc", null, image.Loc);

						//fields
						if (!string.IsNullOrWhiteSpace(image.Title))
							await writer.WriteElementStringAsync("image", "title", null, _RemoveInvalidXmlChars(image.Title));

						if (!string.IsNullOrWhiteSpace(image.Caption))
							await writer.WriteElementStringAsync("image", "caption", null, _RemoveInvalidXmlChars(image.Caption));

						// The same geo location and license element is repeated on every image.
						if (!string.IsNullOrWhiteSpace(siteMapGeo))
							await writer.WriteElementStringAsync("image", "geo_location", null, siteMapGeo);

						if (!string.IsNullOrWhiteSpace(siteMapLicense))
							await writer.WriteElementStringAsync("image", "license", null, siteMapLicense);

						//end
						await writer.WriteEndElementAsync();
					}

					//end
					await writer.WriteEndElementAsync();
				}

				//end
				await writer.WriteEndElementAsync();

				await writer.WriteEndDocumentAsync();
			}
			finally
			{
				if (writer != null)
					await writer.DisposeAsync();
			}
		}

		#endregion

		#region Sitemap.xml
		/// <summary>
		/// Create a sitemap XML file
		/// </summary>
		/// <param name="id">Sitemap identifier</param>
		/// <param name="fullPath">Full path of file</param>
		/// <returns></returns>
		private async Task _CreateXmlFile(string fullPath, int id = 0)
		{
			// Every URL is gathered before splitting, so the number of parts is known and id 0 can
			// decide between a single sitemap and an index.
			var sitemapUrls = await _GetSitemapUrlsAsync();
			// Decimal division rounds up. For example, 7 URLs with a limit of 3 give 3 parts, and
			// an empty list gives 0 parts.
			var numberOfParts = (int)Math.Ceiling((decimal)sitemapUrls.Count / _sitemapMaxUrlNumber);

			// Entries are dealt out round-robin by index modulo the number of parts. With 7 URLs
			// and 3 parts, part 1 gets indexes 0, 3 and 6, part 2 gets 1 and 4, and part 3 gets 2
			// and 5. With no URLs, the modulo lambda never runs.
			var sitemaps = sitemapUrls
				.Select((url, index) => new { Index = index, Value = url })
				.GroupBy(group => group.Index % numberOfParts)
				.Select(group => group.Select(url => url.Value).ToList())
				.ToList();

			// With no URLs, only id 0 goes on and writes an empty urlset; a request for a numbered
			// part writes no file at all.
			if (sitemaps.Any() || id == 0)
			{
				await using var stream = new MemoryStream();
				if (id > 0)
				{
					// A part id above the number of parts returns without writing or deleting
					// anything.
					if (id > sitemaps.Count)
						return;

					await _WriteSitemapAsync(stream, sitemaps.ElementAt(id - 1));
				}
				else
				{
					// A single part is written directly as the sitemap, and more than one part
					// writes an index whose entries point at parts 1 to n.
					if (numberOfParts > 1)
						await WriteSitemapIndexAsync(stream, sitemaps.Count);
					else
						await _WriteSitemapAsync(stream, sitemapUrls);
				}

				// The XML is built in memory first, so an exception while gathering or writing
				// leaves any earlier file in place, and the old file is deleted only after the new
				// content is ready.
				if (_fileProvider.FileExists(fullPath))
					_fileProvider.DeleteFile(fullPath);
				using var fileStream = _fileProvider.GetOrCreateFile(fullPath);
				// The writers leave the memory stream positioned at its end, so without this
				// rewind the copy would write an empty file.
				stream.Position = 0;
				await stream.CopyToAsync(fileStream);
			}
		}
		#endregion
	}
}
