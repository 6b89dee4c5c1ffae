// Stands in for nopCommerce 4.60's Nop.Services and data layer: in-memory settings, locale resources and notifications,
// and the catalog (stores, language, categories, manufacturers, products, pictures) read from a JSON file.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Data
{
    /// <summary>The catalog that nopCommerce keeps in its database, read from a JSON file</summary>
    public class CatalogData
    {
        public Language Language { get; set; } = new() { Id = 1, Name = "English" };
        public List<Store> Stores { get; set; } = new();
        public List<Picture> Pictures { get; set; } = new();
        public List<Category> Categories { get; set; } = new();
        public List<Manufacturer> Manufacturers { get; set; } = new();
        public List<Product> Products { get; set; } = new();
        public List<ProductPicture> ProductPictures { get; set; } = new();

        [JsonIgnore]
        public Dictionary<int, Picture> PictureById { get; private set; }

        [JsonIgnore]
        public ILookup<int, ProductPicture> PicturesByProduct { get; private set; }

        public static CatalogData Load(string path)
        {
            var catalog = JsonSerializer.Deserialize<CatalogData>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            catalog.PictureById = catalog.Pictures.ToDictionary(picture => picture.Id);
            catalog.PicturesByProduct = catalog.ProductPictures.ToLookup(productPicture => productPicture.ProductId);
            return catalog;
        }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings;
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings;
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings;
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings;
        Task DeleteSettingAsync<T>() where T : ISettings;
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
        T GetSettingByKey<T>(string key, T defaultValue = default, int storeId = 0);
        Task ClearCacheAsync();
    }

    /// <summary>Settings as "settingsclass.property" keys per store id, 0 standing for all stores</summary>
    public class SettingService : ISettingService
    {
        private readonly ConcurrentDictionary<(string Key, int StoreId), string> _settings = new();

        private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        private static PropertyInfo GetProperty<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            (PropertyInfo)((MemberExpression)keySelector.Body).Member;

        private void Set(string key, Type type, object value, int storeId)
        {
            _settings[(key.ToLowerInvariant(), storeId)] = TypeDescriptor.GetConverter(type).ConvertToInvariantString(value);
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            return Task.FromResult((T)LoadSettingAsync(typeof(T), storeId).Result);
        }

        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(property => property.CanWrite))
            {
                var key = GetKey(type, property.Name);
                if (_settings.TryGetValue((key, storeId), out var value) || _settings.TryGetValue((key, 0), out value))
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
            }

            return Task.FromResult(settings);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings
        {
            foreach (var property in typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite))
                Set(GetKey(typeof(T), property.Name), property.PropertyType, property.GetValue(settings), storeId);

            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings
        {
            var property = GetProperty(keySelector);
            Set(GetKey(typeof(T), property.Name), typeof(TPropType), property.GetValue(settings), storeId);
            return Task.CompletedTask;
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
                _settings.TryRemove((GetKey(typeof(T), GetProperty(keySelector).Name), storeId), out _);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings
        {
            return Task.FromResult(_settings.ContainsKey((GetKey(typeof(T), GetProperty(keySelector).Name), storeId)));
        }

        public Task DeleteSettingAsync<T>() where T : ISettings
        {
            foreach (var key in _settings.Keys.Where(key => key.Key.StartsWith(GetKey(typeof(T), ""))))
                _settings.TryRemove(key, out _);

            return Task.CompletedTask;
        }

        public Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            Set(key, typeof(T), value, storeId);
            return Task.CompletedTask;
        }

        public T GetSettingByKey<T>(string key, T defaultValue = default, int storeId = 0)
        {
            return _settings.TryGetValue((key.ToLowerInvariant(), storeId), out var value)
                ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value)
                : defaultValue;
        }

        //the stand-in keeps no cache
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector) where TEntity : BaseEntity;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
    }

    /// <summary>Locale resources of the one language by name; entities have no localized values, so their own are given</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ConcurrentDictionary<string, string> _resources = new(StringComparer.OrdinalIgnoreCase);

        public Task<string> GetResourceAsync(string resourceKey)
        {
            return Task.FromResult(_resources.TryGetValue(resourceKey, out var value) ? value : resourceKey);
        }

        public Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector) where TEntity : BaseEntity
        {
            return Task.FromResult((TPropType)((PropertyInfo)((MemberExpression)keySelector.Body).Member).GetValue(entity));
        }

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var resource in resources)
                _resources[resource.Key] = resource.Value;

            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
        {
            foreach (var name in resourceNames)
                _resources.TryRemove(name, out _);

            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface ICategoryService
    {
        Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false);
    }

    public interface IManufacturerService
    {
        Task<IList<Manufacturer>> GetAllManufacturersAsync(int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
    }

    public interface IProductService
    {
        Task<IList<Product>> SearchProductsAsync(int pageSize = int.MaxValue, int storeId = 0, bool visibleIndividuallyOnly = false, ProductSortingEnum orderBy = ProductSortingEnum.Position);
    }

    /// <summary>The catalog's entities that a store shows: published, and not limited to other stores</summary>
    public class CatalogService : ICategoryService, IManufacturerService, IProductService
    {
        private readonly CatalogData _catalog;

        public CatalogService(CatalogData catalog)
        {
            _catalog = catalog;
        }

        private static IEnumerable<T> OfStore<T>(IEnumerable<T> entities, int storeId, bool showHidden) where T : CatalogEntity
        {
            return entities.Where(entity => (showHidden || entity.Published) && (storeId == 0 || entity.StoreIds.Length == 0 || entity.StoreIds.Contains(storeId)));
        }

        /// <summary>
        /// Keeps the order of the JSON file. nopCommerce sorts categories as a tree by parent and
        /// display order.
        /// </summary>
        public Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false)
        {
            return Task.FromResult<IList<Category>>(OfStore(_catalog.Categories, storeId, showHidden).ToList());
        }

        /// <summary>
        /// Keeps the order of the JSON file. nopCommerce orders manufacturers by display order,
        /// then by id.
        /// </summary>
        public Task<IList<Manufacturer>> GetAllManufacturersAsync(int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false)
        {
            return Task.FromResult<IList<Manufacturer>>(OfStore(_catalog.Manufacturers, storeId, showHidden)
                .Skip((int)Math.Min((long)pageIndex * pageSize, int.MaxValue)).Take(pageSize).ToList());
        }

        public Task<IList<Product>> SearchProductsAsync(int pageSize = int.MaxValue, int storeId = 0, bool visibleIndividuallyOnly = false, ProductSortingEnum orderBy = ProductSortingEnum.Position)
        {
            var products = OfStore(_catalog.Products, storeId, false).Where(product => !visibleIndividuallyOnly || product.VisibleIndividually);
            if (orderBy == ProductSortingEnum.CreatedOn)
                products = products.OrderByDescending(product => product.CreatedOnUtc);

            return Task.FromResult<IList<Product>>(products.Take(pageSize).ToList());
        }
    }
}

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<Picture> GetPictureByIdAsync(int pictureId);
        Task<IList<Picture>> GetPicturesByProductIdAsync(int productId);
        Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);
    }

    /// <summary>Pictures of the catalog; a picture's URL is made from its id and SEO file name, absolute only when MediaSettings say so</summary>
    public class PictureService : IPictureService
    {
        private readonly CatalogData _catalog;
        private readonly MediaSettings _mediaSettings;

        public PictureService(CatalogData catalog, MediaSettings mediaSettings)
        {
            _catalog = catalog;
            _mediaSettings = mediaSettings;
        }

        public Task<Picture> GetPictureByIdAsync(int pictureId)
        {
            return Task.FromResult(_catalog.PictureById.GetValueOrDefault(pictureId));
        }

        public Task<IList<Picture>> GetPicturesByProductIdAsync(int productId)
        {
            return Task.FromResult<IList<Picture>>(_catalog.PicturesByProduct[productId].OrderBy(productPicture => productPicture.DisplayOrder)
                .Select(productPicture => _catalog.PictureById.GetValueOrDefault(productPicture.PictureId)).Where(picture => picture != null).ToList());
        }

        /// <summary>
        /// For a missing picture, nopCommerce gives the default picture's URL when
        /// showDefaultPicture is true, and it adds the target size to a thumb's name. This stub
        /// ignores both arguments and always ends the name in .jpeg. It also keeps the underscore
        /// when SeoFilename is empty, where nopCommerce drops it.
        /// </summary>
        public Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null)
        {
            if (picture == null)
                return Task.FromResult(("", picture));

            var location = _mediaSettings.UseAbsoluteImagePath ? storeLocation : "/";
            return Task.FromResult(($"{location}images/thumbs/{picture.Id:0000000}_{picture.SeoFilename}.jpeg", picture));
        }
    }
}

namespace Nop.Services.Seo
{
    public static class NopSeoDefaults
    {
        public static int SitemapMaxUrlNumber => 50000;
        public static string SitemapXmlDirectory => "sitemaps";
    }

    public interface IUrlRecordService
    {
        Task<string> GetSeNameAsync(CatalogEntity entity);
    }

    /// <summary>The SE name that the catalog gives, else one made from the entity's name</summary>
    public class UrlRecordService : IUrlRecordService
    {
        /// <summary>
        /// nopCommerce reads the stored URL record here and does not make a name from the entity's
        /// Name.
        /// </summary>
        public Task<string> GetSeNameAsync(CatalogEntity entity)
        {
            return Task.FromResult(string.IsNullOrEmpty(entity.SeName)
                ? Regex.Replace(entity.Name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-')
                : entity.SeName);
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        IList<Store> GetAllStores();
    }

    public class StoreService : IStoreService
    {
        private readonly CatalogData _catalog;

        public StoreService(CatalogData catalog)
        {
            _catalog = catalog;
        }

        public IList<Store> GetAllStores() => _catalog.Stores;
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Keeps notifications until a page of the host takes them to show</summary>
    public class NotificationService : INotificationService
    {
        private readonly ConcurrentQueue<(string Type, string Message, bool Encode)> _pending = new();

        public void SuccessNotification(string message, bool encode = true) => _pending.Enqueue(("success", message, encode));

        public void ErrorNotification(string message, bool encode = true) => _pending.Enqueue(("error", message, encode));

        public IList<(string Type, string Message, bool Encode)> TakeNotifications()
        {
            var notifications = new List<(string Type, string Message, bool Encode)>();
            while (_pending.TryDequeue(out var notification))
                notifications.Add(notification);

            return notifications;
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord ManageSettings = new() { SystemName = "ManageSettings" };
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(PermissionRecord permission);
    }

    /// <summary>Grants every permission, unless the host is started with WithholdPermissions=true</summary>
    public class PermissionService : IPermissionService
    {
        private readonly IConfiguration _configuration;

        public PermissionService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<bool> AuthorizeAsync(PermissionRecord permission)
        {
            return Task.FromResult(!_configuration.GetValue<bool>("WithholdPermissions"));
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null);
    }

    /// <summary>Writes the log to the console</summary>
    public class Logger : ILogger
    {
        private readonly ILogger<Logger> _logger;

        public Logger(ILogger<Logger> logger)
        {
            _logger = logger;
        }

        public Task ErrorAsync(string message, Exception exception = null)
        {
            _logger.LogError(exception, message);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.ExportImport
{
    public static class XmlWriterExtensions
    {
        public static Task WriteStartElementAsync(this XmlWriter writer, string localName)
        {
            return writer.WriteStartElementAsync(null, localName, null);
        }

        public static Task WriteElementStringAsync(this XmlWriter writer, string localName, string value, string defaultValue)
        {
            return writer.WriteElementStringAsync(null, localName, null, string.IsNullOrEmpty(value) ? defaultValue : value);
        }
    }
}

namespace Nop.Services.Plugins
{
    public abstract class BasePlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Common
{
    public interface IMiscPlugin
    {
    }
}
