// Stands in for nopCommerce 4.60's domain classes: the entities and settings that the plugin and the stand-in services read.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    /// <summary>What the catalog entities share: a name, an SE name, published, and the stores they are limited to (none: all stores)</summary>
    public abstract class CatalogEntity : BaseEntity
    {
        public string Name { get; set; }
        public string SeName { get; set; }
        /// <summary>
        /// Starts as true in this stub, whereas nopCommerce's catalog entities start as false, so a
        /// JSON entry that leaves it out is shown.
        /// </summary>
        public bool Published { get; set; } = true;
        public int[] StoreIds { get; set; } = Array.Empty<int>();
    }

    public class Category : CatalogEntity
    {
        public int PictureId { get; set; }
    }

    public class Manufacturer : CatalogEntity
    {
        public int PictureId { get; set; }
    }

    public class Product : CatalogEntity
    {
        public string Sku { get; set; }
        public string Gtin { get; set; }
        public string AdminComment { get; set; }
        /// <summary>
        /// Also true by default here, whereas it is false on nopCommerce's Product.
        /// </summary>
        public bool VisibleIndividually { get; set; } = true;
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ProductPicture
    {
        public int ProductId { get; set; }
        public int PictureId { get; set; }
        public int DisplayOrder { get; set; }
    }

    public enum ProductSortingEnum
    {
        Position = 0,
        CreatedOn = 15
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public string SeoFilename { get; set; }
        public string TitleAttribute { get; set; }
        public string AltAttribute { get; set; }
    }

    public class MediaSettings : ISettings
    {
        public bool UseAbsoluteImagePath { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class SitemapXmlSettings : ISettings
    {
        public int RebuildSitemapXmlAfterHours { get; set; } = 48;
        public int SitemapBuildOperationDelay { get; set; } = 60;
    }
}

namespace Nop.Core.Domain.Security
{
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }
}
