/*
 * Builds an image sitemap XML document for the current store from categories, manufacturers and
 * products that have pictures. GenerateAsync collects entries through GenerateUrlsAsync, which
 * calls each per-entity getter that ImageSitemapSettings enables. Each entry pairs a page URL from
 * the URL helper with image URLs, and each image gets a title and caption made from setting
 * templates with their tokens replaced. The entries are split into pages of
 * NopSeoDefaults.SitemapMaxUrlNumber, and the stream receives either one page or an index that
 * links to the numbered pages. The store and protocol are looked up once and cached on the
 * instance, and the constructor fixes which tokens each template uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Seo;
using MelveVo.Plugin.Misc.ImageSitemap.Logger;
using Nop.Core.Domain.Media;

namespace MelveVo.Plugin.Misc.ImageSitemap.Services
{
    /// <summary>
    /// Represents a generator of sitemap.xml file
    /// </summary>
    public class SitemapImageGenerator : ISitemapImageGenerator
    {
        #region Fields

        private readonly IRepository<Picture> _pictureRepository;
        private readonly IStoreContext _storeContext;
        private readonly ICategoryService _categoryService;
        private readonly IProductService _productService;
        private readonly IManufacturerService _manufacturerService;
        private readonly IPictureService _pictureService;
        private readonly ILocalizationService _localizationService;
        private readonly IUrlRecordService _urlRecordService;
        private readonly IUrlHelperFactory _urlHelperFactory;
        private readonly IActionContextAccessor _actionContextAccessor;
        private readonly ImageSitemapSettings _imageSitemapSettings;

        /// <summary>
        /// Lists of the tokens that occur in the Title and Caption templates. The constructor fills
        /// them once, so ReplaceTokensAsync only replaces what each template uses.
        /// </summary>
        private readonly IList<string> _titleTokens;
        private readonly IList<string> _captionTokens;

        private readonly ZENDATRALogger _zendatraLogger;

        /// <summary>
        /// Copied from the settings at construction, so Log does not see later changes to the
        /// settings object.
        /// </summary>
        private bool _showDebugInfo;
        /// <summary>
        /// Filled lazily by GetStoreAsync and GetHttpProtocolAsync. Null means not yet loaded;
        /// after the first load, the value is reused for the life of the instance.
        /// </summary>
        private Store _store;
        private string _protocol;

        #endregion

        #region Ctor

        public SitemapImageGenerator(
            IRepository<Picture> pictureRepository,
            IStoreContext storeContext,
            ICategoryService categoryService,
            IProductService productService,
            IManufacturerService manufacturerService,
            IPictureService pictureService,
            ILocalizationService localizationService,
            IUrlRecordService urlRecordService,
            IUrlHelperFactory urlHelperFactory,
            IActionContextAccessor actionContextAccessor,
            ImageSitemapSettings imageSitemapSettings,
            ZENDATRALogger zendatraLogger)
        {
            _pictureRepository = pictureRepository;
            _storeContext = storeContext;
            _categoryService = categoryService;
            _productService = productService;
            _manufacturerService = manufacturerService;
            _pictureService = pictureService;
            _localizationService = localizationService;
            _urlRecordService = urlRecordService;
            _urlHelperFactory = urlHelperFactory;
            _actionContextAccessor = actionContextAccessor;
            _imageSitemapSettings = imageSitemapSettings;
            _showDebugInfo = _imageSitemapSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;

            //basic tokens
            var tokens = new[] { "%Image.ProductName%", "%Image.ProductSku%", "%Image.ProductManufacturerPartNumber%", "%Image.CategoryName%", "%Image.ManufacturerName%", "%Store.URL%", "%Store.Name%" };

            // A basic token is kept for a template only when the template is not blank and
            // contains the token as an exact, case-sensitive substring. For example, a Title of
            // "%Store.Name% - %Image.ProductName%" gives a title list of %Image.ProductName% then
            // %Store.Name%, in the token array's order.
            _titleTokens = new List<string>();
            _captionTokens = new List<string>();
            foreach (var token in tokens)
            {
                if (!string.IsNullOrWhiteSpace(_imageSitemapSettings.Title) && _imageSitemapSettings.Title.Contains(token))
                    _titleTokens.Add(token);

                if (!string.IsNullOrWhiteSpace(_imageSitemapSettings.Caption) && _imageSitemapSettings.Caption.Contains(token))
                    _captionTokens.Add(token);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes to the ZENDATRALogger only when debug output was enabled in the settings;
        /// otherwise the message is dropped.
        /// </summary>
        private async Task Log(string message)
        {
            if (_showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Keeps only characters allowed in XML 1.0 text: tab, line feed, carriage return, U+0020
        /// to U+D7FF, U+E000 to U+FFFD, and both halves of a valid surrogate pair. The pair test
        /// looks at the character at the index and at the one before it. A matched high and low
        /// surrogate therefore both survive, while a lone surrogate is removed. A null input throws
        /// from Where.
        /// </summary>
        private string RemoveInvalidXmlChars(string input)
        {
            var filtered = input.Where((value, index) =>
                (value >= 0x20 && value <= 0xD7FF) ||
                (value >= 0xE000 && value <= 0xFFFD) ||
                char.IsSurrogatePair(input, index) || (index > 0 && char.IsSurrogatePair(input, index - 1)) ||
                value == '\t' || value == '\n' || value == '\r');
            return new string(filtered.ToArray());
        }

        /// <summary>
        /// Get the URL helper
        /// </summary>
        /// <returns>URL helper</returns>
        protected virtual IUrlHelper GetUrlHelper()
        {
            // Builds a new helper from the current action context on each call. Each getter asks
            // for it once and reuses it for its whole entity loop.
            return _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext);
        }

        /// <summary>
        /// Get the store
        /// </summary>
        /// <returns>Store</returns>
        protected virtual async Task<Store> GetStoreAsync()
        {
            // Caches the store after the first lookup. Token replacement can ask for the store for
            // every picture, so later calls reuse this value.
            if (_store is null)
                _store = await _storeContext.GetCurrentStoreAsync();

            return _store;
        }

        /// <summary>
        /// Get a protocol of HTTP connection to the current host
        /// </summary>
        /// <returns>Protocol name as string</returns>
        protected virtual async Task<string> GetHttpProtocolAsync()
        {
            if (_protocol is null)
            {
                var store = await GetStoreAsync();

                // The scheme follows the store's SslEnabled flag, not the incoming request. It is
                // passed to RouteUrl, so generated page and index locations are absolute URLs with
                // this scheme.
                if (!store.SslEnabled)
                    _protocol = Uri.UriSchemeHttp;
                else
                    _protocol = Uri.UriSchemeHttps;
            }

            return _protocol;
        }

        /// <summary>
        /// Tells ReplaceTokensAsync which kind of entity TokenValue.Name belongs to.
        /// </summary>
        protected enum EntityType
        {
            Category,
            Manufacturer,
            Product,
        }

        /// <summary>
        /// Values substituted for the entity tokens. They default to empty strings, so a token the
        /// entity lacks, such as a category's SKU, is replaced with empty text.
        /// </summary>
        protected class TokenValue
        {
            public TokenValue()
            {
                Name = "";
                Sku = "";
                ManufacturerPartNumber = "";
            }
            public string Name { get; set; }
            public string Sku { get; set; }
            public string ManufacturerPartNumber { get; set; }
        }

        /// <summary>
        /// Returns an empty string for a blank template; otherwise it replaces only the tokens
        /// listed for that template. Name fills %Image.ProductName% for every entity type.
        /// %Image.CategoryName% and %Image.ManufacturerName% get Name only for the matching type
        /// and empty text otherwise. Example: the template "%Image.CategoryName% at %Store.Name%"
        /// for a category named Shoes in a store named Demo gives "Shoes at Demo"; the same
        /// template for a product gives " at Demo".
        /// </summary>
        protected virtual async Task<string> ReplaceTokensAsync(string value, IList<string> tokens, TokenValue tokenValue, Picture picture, EntityType entityType)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            if (tokens.Any())
            {
                if (tokens.Contains("%Image.ProductName%"))
                    value = value.Replace("%Image.ProductName%", tokenValue.Name);

                if (tokens.Contains("%Image.ProductSku%"))
                    value = value.Replace("%Image.ProductSku%", tokenValue.Sku);

                if (tokens.Contains("%Image.ProductManufacturerPartNumber%"))
                    value = value.Replace("%Image.ProductManufacturerPartNumber%", tokenValue.ManufacturerPartNumber);

                if (tokens.Contains("%Image.CategoryName%"))
                    value = value.Replace("%Image.CategoryName%", entityType == EntityType.Category ? tokenValue.Name : "");

                if (tokens.Contains("%Image.ManufacturerName%"))
                    value = value.Replace("%Image.ManufacturerName%", entityType == EntityType.Manufacturer ? tokenValue.Name : "");

                // After the first call, these store lookups are served from the cache in
                // GetStoreAsync.
                if (tokens.Contains("%Store.URL%"))
                    value = value.Replace("%Store.URL%", (await GetStoreAsync()).Url);

                if (tokens.Contains("%Store.Name%"))
                    value = value.Replace("%Store.Name%", (await GetStoreAsync()).Name);

                if (tokens.Contains("%Picture.ExternalURL%"))
                {
                    var titleText = picture.TitleAttribute;

                    if (string.IsNullOrWhiteSpace(titleText))
                    {
                        switch (entityType)
                        {
                            case EntityType.Category:
                                titleText = string.Format(await _localizationService.GetResourceAsync("Media.Category.ImageLinkTitleFormat"), tokenValue.Name);
                                break;

                            case EntityType.Manufacturer:
                                titleText = string.Format(await _localizationService.GetResourceAsync("Media.Manufacturer.ImageLinkTitleFormat"), tokenValue.Name);
                                break;

                            case EntityType.Product:
                                titleText = string.Format(await _localizationService.GetResourceAsync("Media.Product.ImageLinkTitleFormat"), tokenValue.Name);
                                break;
                        }
                    }

                    value = value.Replace("%Picture.ExternalURL%", titleText);
                }

                if (tokens.Contains("%Picture.Alt%"))
                {
                    var alternateText = picture.AltAttribute;

                    if (string.IsNullOrWhiteSpace(alternateText))
                    {
                        switch (entityType)
                        {
                            case EntityType.Category:
                                alternateText = string.Format(await _localizationService.GetResourceAsync("Media.Category.ImageAlternateTextFormat"), tokenValue.Name);
                                break;

                            case EntityType.Manufacturer:
                                alternateText = string.Format(await _localizationService.GetResourceAsync("Media.Manufacturer.ImageAlternateTextFormat"), tokenValue.Name);
                                break;

                            case EntityType.Product:
                                alternateText = string.Format(await _localizationService.GetResourceAsync("Media.Product.ImageAlternateTextFormat"), tokenValue.Name);
                                break;
                        }
                    }

                    value = value.Replace("%Picture.Alt%", alternateText);
                }
            }

            return value;
        }

        /// <summary>
        /// One url element of the sitemap: a page location and the images listed under it. Products
        /// can carry several images; categories and manufacturers carry exactly one.
        /// </summary>
        protected class SitemapImageUrl
        {
            public SitemapImageUrl(string location, IList<ImageUrl> imageUrls)
            {
                Location = location;
                ImageUrls = imageUrls;
            }

            public string Location { get; set; }
            public IList<ImageUrl> ImageUrls;
        }

        /// <summary>
        /// The location, title and caption of one image element. Blank title or caption text is
        /// left out when written.
        /// </summary>
        protected class ImageUrl
        {
            public ImageUrl(string imageLocation, string imageTitle, string imageCaption)
            {
                ImageLocation = imageLocation;
                ImageTitle = imageTitle;
                ImageCaption = imageCaption;
            }

            public string ImageLocation { get; set; }
            public string ImageTitle { get; set; }
            public string ImageCaption { get; set; }
        }

        /// <summary>
        /// Generate URLs for XML sitemap
        /// </summary>
        /// <returns>URLs for XML sitemap</returns>
        protected virtual async Task<IList<SitemapImageUrl>> GenerateUrlsAsync()
        {
            // Entries come in a fixed order: categories, then manufacturers, then products. That
            // order decides how GenerateAsync splits them across the numbered sitemap pages.
            var sitemapUrls = new List<SitemapImageUrl>();

            if (_imageSitemapSettings.SitemapIncludeCategories)
                sitemapUrls.AddRange(await GetCategoryUrlsAsync());

            if (_imageSitemapSettings.SitemapIncludeManufacturers)
                sitemapUrls.AddRange(await GetManufacturerUrlsAsync());

            if (_imageSitemapSettings.SitemapIncludeProducts)
                sitemapUrls.AddRange(await GetProductUrlsAsync());

            return sitemapUrls;
        }

        /// <summary>
        /// Get category URLs for XML sitemap
        /// </summary>
        /// <returns>Category URLs</returns>
        protected virtual async Task<IEnumerable<SitemapImageUrl>> GetCategoryUrlsAsync()
        {
            // A category is kept only when it has a nonzero PictureId, the picture record exists,
            // and the picture yields a non-blank URL. showDefaultPicture false stops a placeholder
            // image from standing in. A category that fails any check becomes null and is filtered
            // out after the async projection.
            var urlHelper = GetUrlHelper();
            var store = await GetStoreAsync();
            var protocol = await GetHttpProtocolAsync();

            return await (await _categoryService.GetAllCategoriesAsync(storeId: store.Id))
                .SelectAwait(async category =>
                {
                    if (category.PictureId != 0)
                    {
                        var location = urlHelper.RouteUrl("Category", new { SeName = await _urlRecordService.GetSeNameAsync(category, returnDefaultValue: true) }, protocol);
                        var picture = await _pictureService.GetPictureByIdAsync(category.PictureId);

                        if (picture is not null)
                        {
                            var imageLocation = (await _pictureService.GetPictureUrlAsync(picture, showDefaultPicture: false, storeLocation: store.Url, defaultPictureType: PictureType.Entity)).Url;

                            if (!string.IsNullOrWhiteSpace(imageLocation))
                            {
                                var tokenValue = new TokenValue
                                {
                                    Name = await _localizationService.GetLocalizedAsync(category, x => x.Name),
                                };

                                // Title and caption use the same TokenValue but separate token
                                // lists, each matching its own template.
                                var imageTitle = await ReplaceTokensAsync(_imageSitemapSettings.Title, _titleTokens, tokenValue, picture, EntityType.Category);
                                var imageCaption = await ReplaceTokensAsync(_imageSitemapSettings.Caption, _captionTokens, tokenValue, picture, EntityType.Category);

                                return new SitemapImageUrl(location, new List<ImageUrl> { new ImageUrl(imageLocation, imageTitle, imageCaption) });
                            }
                        }
                    }

                    return null;
                })
                .Where(p => p is not null)
                .ToListAsync();
        }

        /// <summary>
        /// Get manufacturer URLs for XML sitemap
        /// </summary>
        /// <returns>Manufacturer URLs</returns>
        protected virtual async Task<IEnumerable<SitemapImageUrl>> GetManufacturerUrlsAsync()
        {
            // Uses the same filtering and token handling as categories, but with
            // EntityType.Manufacturer, so only %Image.ManufacturerName% receives the name.
            var urlHelper = GetUrlHelper();
            var store = await GetStoreAsync();
            var protocol = await GetHttpProtocolAsync();

            return await (await _manufacturerService.GetAllManufacturersAsync(storeId: store.Id))
                .SelectAwait(async manufacturer =>
                {
                    if (manufacturer.PictureId != 0)
                    {
                        var location = urlHelper.RouteUrl("Manufacturer", new { SeName = await _urlRecordService.GetSeNameAsync(manufacturer, returnDefaultValue: true) }, protocol);
                        var picture = await _pictureService.GetPictureByIdAsync(manufacturer.PictureId);

                        if (picture is not null)
                        {
                            var imageLocation = (await _pictureService.GetPictureUrlAsync(picture, showDefaultPicture: false, storeLocation: store.Url, defaultPictureType: PictureType.Entity)).Url;

                            if (!string.IsNullOrWhiteSpace(imageLocation))
                            {
                                var tokenValue = new TokenValue
                                {
                                    Name = await _localizationService.GetLocalizedAsync(manufacturer, x => x.Name),
                                };

                                var imageTitle = await ReplaceTokensAsync(_imageSitemapSettings.Title, _titleTokens, tokenValue, picture, EntityType.Manufacturer);
                                var imageCaption = await ReplaceTokensAsync(_imageSitemapSettings.Caption, _captionTokens, tokenValue, picture, EntityType.Manufacturer);

                                return new SitemapImageUrl(location, new List<ImageUrl> { new ImageUrl(imageLocation, imageTitle, imageCaption) });
                            }
                        }
                    }

                    return null;
                })
                .Where(p => p is not null)
                .ToListAsync();
        }

        /// <summary>
        /// Get products URLs for XML sitemap
        /// </summary>
        /// <returns>Product URLs</returns>
        protected virtual async Task<IEnumerable<SitemapImageUrl>> GetProductUrlsAsync()
        {
            var urlHelper = GetUrlHelper();
            var store = await GetStoreAsync();
            var protocol = await GetHttpProtocolAsync();

            // Searches only products that are visible individually in this store, ordered by
            // creation date. That order carries into the sitemap pages.
            return await (await _productService.SearchProductsAsync(storeId: store.Id, visibleIndividuallyOnly: true, orderBy: ProductSortingEnum.CreatedOn))
                .SelectAwait(async product =>
                {
                    // A product with no pictures produces no entry. So does a product whose
                    // pictures all have blank URLs, through the imageUrls check below.
                    var pictures = await _pictureService.GetPicturesByProductIdAsync(product.Id);
                    if (pictures.Any())
                    {
                        var location = urlHelper.RouteUrl("Product", new { SeName = await _urlRecordService.GetSeNameAsync(product, returnDefaultValue: true) }, protocol);

                        // Built once per product and shared by all of its pictures, so every image
                        // of a product gets the same name, SKU and part number values.
                        var tokenValue = new TokenValue
                        {
                            Name = await _localizationService.GetLocalizedAsync(product, x => x.Name),
                            Sku = product.Sku,
                            ManufacturerPartNumber = product.ManufacturerPartNumber
                        };

                        var imageUrls = new List<ImageUrl>();
                        foreach (var picture in pictures)
                        {
                            var imageLocation = (await _pictureService.GetPictureUrlAsync(picture, showDefaultPicture: false, storeLocation: store.Url, defaultPictureType: PictureType.Entity)).Url;

                            // A picture with no URL is skipped, but the product's other pictures
                            // are still listed.
                            if (string.IsNullOrWhiteSpace(imageLocation))
                                continue;

                            // Product text is stripped of invalid XML characters here.
                            // WriteSitemapAsync strips titles and captions again before writing,
                            // which also covers category and manufacturer text.
                            var imageTitle = RemoveInvalidXmlChars(await ReplaceTokensAsync(_imageSitemapSettings.Title, _titleTokens, tokenValue, picture, EntityType.Product));

                            var imageCaption = RemoveInvalidXmlChars(await ReplaceTokensAsync(_imageSitemapSettings.Caption, _captionTokens, tokenValue, picture, EntityType.Product));

                            imageUrls.Add(new ImageUrl(imageLocation, imageTitle, imageCaption));
                        }

                        if (imageUrls.Any())
                            return new SitemapImageUrl(location, imageUrls);
                    }

                    return null;
                })
                .Where(p => p is not null)
                .ToListAsync();
        }

        /// <summary>
        /// Write sitemap index
        /// </summary>
        /// <param name="stream">Sitemap stream</param>
        /// <param name="sitemapNumber">Sitemap number</param>
        protected virtual async Task WriteSitemapIndexAsync(Stream stream, int sitemapNumber)
        {
            // Index locations point at the ImageSitemap-indexed route with Id from 1 to
            // sitemapNumber. This matches the one-based id that GenerateAsync accepts.
            var urlHelper = GetUrlHelper();
            var protocol = await GetHttpProtocolAsync();

            // Disposing the XmlTextWriter flushes the document and also closes the underlying
            // stream, so the stream cannot be written to after this method returns.
            using (var writer = new XmlTextWriter(stream, Encoding.UTF8) { Formatting = Formatting.Indented })
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("sitemapindex");
                writer.WriteAttributeString("xmlns", "http://www.sitemaps.org/schemas/sitemap/0.9");

                for (var id = 1; id <= sitemapNumber; id++)
                {
                    var location = await XmlHelper.XmlEncodeAsync(urlHelper.RouteUrl("ImageSitemap-indexed", new { Id = id }, protocol));

                    writer.WriteStartElement("sitemap");
                    writer.WriteElementString("loc", location);
                    // lastmod is the current UTC date for every entry, not the date the listed
                    // content changed.
                    writer.WriteElementString("lastmod", DateTime.UtcNow.ToString("yyyy-MM-dd"));
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Write sitemap
        /// </summary>
        /// <param name="stream">Sitemap stream</param>
        /// <param name="sitemapUrls">URLs of sitemap</param>
        protected virtual async Task WriteSitemapAsync(Stream stream, IList<SitemapImageUrl> sitemapUrls)
        {
            // Geo location and license are sitewide settings. They are cleaned once here and then
            // repeated in every image element.
            string imageGeoLocation = "";
            if (!string.IsNullOrWhiteSpace(_imageSitemapSettings.GeoLocation))
                imageGeoLocation = RemoveInvalidXmlChars(_imageSitemapSettings.GeoLocation);

            string imageLicense = "";
            if (!string.IsNullOrWhiteSpace(_imageSitemapSettings.License))
                imageLicense = RemoveInvalidXmlChars(_imageSitemapSettings.License);

            using (var writer = new XmlTextWriter(stream, Encoding.UTF8) { Formatting = Formatting.Indented })
            {
                writer.WriteStartDocument();

                writer.WriteStartElement("urlset");
                writer.WriteAttributeString("xmlns", "http://www.sitemaps.org/schemas/sitemap/0.9");
                writer.WriteAttributeString("xmlns:image", "http://www.google.com/schemas/sitemap-image/1.1");

                foreach (var url in sitemapUrls)
                {
                    var location = url.Location;

                    // Entries with a blank location or no images are skipped, so a page can hold
                    // fewer url elements than sitemapUrls has items.
                    if (!string.IsNullOrWhiteSpace(location) && url.ImageUrls is not null && url.ImageUrls.Any())
                    {
                        writer.WriteStartElement("url");

                        writer.WriteElementString("loc", location);

                        foreach (var imageUrl in url.ImageUrls)
                        {
                            writer.WriteStartElement("image:image");

                            writer.WriteElementString("image:loc", imageUrl.ImageLocation);

                            // A blank title or caption is left out rather than written as an empty
                            // element.
                            if (!string.IsNullOrWhiteSpace(imageUrl.ImageTitle))
                                writer.WriteElementString("image:title", RemoveInvalidXmlChars(imageUrl.ImageTitle));

                            if (!string.IsNullOrWhiteSpace(imageUrl.ImageCaption))
                                writer.WriteElementString("image:caption", RemoveInvalidXmlChars(imageUrl.ImageCaption));

                            if (!string.IsNullOrWhiteSpace(imageGeoLocation))
                                writer.WriteElementString("image:geo_location", imageGeoLocation);

                            if (!string.IsNullOrWhiteSpace(imageLicense))
                                writer.WriteElementString("image:license", imageLicense);

                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Generate an XML sitemap
        /// </summary>
        /// <param name="id">Sitemap identifier; pass null to load the first sitemap</param>
        /// <returns>Generated sitemap</returns>
        public virtual async Task<string> GenerateAsync(int? id)
        {
            // The memory stream receives the whole document, and its bytes are then decoded as
            // UTF-8. ToArray still works after the writer has closed the stream. If nothing is
            // written, the result is an empty string.
            using var stream = new MemoryStream();

            await GenerateAsync(stream, id);

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Generate an XML sitemap
        /// </summary>
        /// <param name="stream">Sitemap stream</param>
        /// <param name="id">Sitemap identifier; pass null to load the first sitemap</param>
        public virtual async Task GenerateAsync(Stream stream, int? id)
        {
            var sitemapUrls = await GenerateUrlsAsync();

            // Entries are paged by integer division of their position by
            // NopSeoDefaults.SitemapMaxUrlNumber. With a maximum of N and 2N + 1 entries,
            // positions 0 to N - 1 form page one, positions N to 2N - 1 form page two, and the
            // last entry forms page three.
            var sitemaps = sitemapUrls.Select((url, index) => new { Index = index, Url = url })
                .GroupBy(group => group.Index / NopSeoDefaults.SitemapMaxUrlNumber)
                .Select(group => group.Select(url => url.Url).ToList())
                .ToList();

            // With no entries, nothing is written and the stream stays empty.
            if (!sitemaps.Any())
                return;

            // A given id selects a one-based page. An id of 0, or one past the last page, writes
            // nothing.
            if (id.HasValue)
            {
                if (id == 0 || id > sitemaps.Count)
                    return;

                await WriteSitemapAsync(stream, sitemaps.ElementAt(id.Value - 1));
                return;
            }

            // Without an id, once the entry count reaches the maximum, an index of page links is
            // written instead of urls. Below the maximum there is a single page, and it is written
            // directly.
            if (sitemapUrls.Count >= NopSeoDefaults.SitemapMaxUrlNumber)
                await WriteSitemapIndexAsync(stream, sitemaps.Count);
            else
                await WriteSitemapAsync(stream, sitemaps.First());
        }

        #endregion
    }
}
