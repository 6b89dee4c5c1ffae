// Stands in for nopCommerce 4.60's Nop.Web.Framework and Nop.Web: base controllers, filters, models, menu, routing and the web contexts.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        protected virtual IActionResult AccessDeniedView()
        {
            // Answers with a 403 status and plain text, whereas nopCommerce redirects to the
            // Security controller's AccessDenied action.
            return StatusCode(StatusCodes.Status403Forbidden, "Access denied");
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public abstract class BaseAdminController : Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Controllers
{
    public abstract class BasePublicController : Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    //the stand-in's store is never closed
    public class CheckAccessClosedStoreAttribute : Attribute
    {
        public CheckAccessClosedStoreAttribute(bool ignore = false)
        {
        }
    }

    //the stand-in's URLs carry no language code
    public class CheckLanguageSeoCodeAttribute : Attribute
    {
        public CheckLanguageSeoCodeAttribute(bool ignore = false)
        {
        }
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }
}

namespace Nop.Web.Models.Sitemap
{
    public record SitemapXmlModel : Framework.Models.BaseNopModel
    {
        public string SitemapXmlPath { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name taken from the locale resource of that name</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
        }

        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(DisplayNameValue).Result;
    }
}

namespace Nop.Web.Framework.Menu
{
    public class SiteMapNode
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public RouteValueDictionary RouteValues { get; set; }
        public string Url { get; set; }
        public IList<SiteMapNode> ChildNodes { get; set; } = new List<SiteMapNode>();
        public string IconClass { get; set; }
        public bool Visible { get; set; }
    }

    public interface IAdminMenuPlugin
    {
        Task ManageSiteMapAsync(SiteMapNode rootNode);
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public interface INopUrlHelper
    {
        Task<string> RouteGenericUrlAsync<TEntity>(object values = null, string protocol = null) where TEntity : BaseEntity;
    }

    /// <summary>An entity's page lies at /{SeName} of the requested host</summary>
    public class NopUrlHelper : INopUrlHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public NopUrlHelper(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public Task<string> RouteGenericUrlAsync<TEntity>(object values = null, string protocol = null) where TEntity : BaseEntity
        {
            var path = $"/{new RouteValueDictionary(values)["SeName"]}";
            return Task.FromResult(protocol == null ? path : $"{protocol}://{_httpContextAccessor.HttpContext.Request.Host}{path}");
        }
    }
}

namespace Nop.Web.Framework
{
    /// <summary>The current store is the one whose URL has the request's host, else the first;
    /// the store scope is the store chosen in the host's switch, and 0 (all stores) while there is only one</summary>
    public class WebStoreContext : IStoreContext
    {
        public const string StoreScopeSettingKey = "AdminAreaStoreScopeConfiguration";

        private readonly IStoreService _storeService;
        private readonly ISettingService _settingService;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebStoreContext(IStoreService storeService, ISettingService settingService, IHttpContextAccessor httpContextAccessor)
        {
            _storeService = storeService;
            _settingService = settingService;
            _httpContextAccessor = httpContextAccessor;
        }

        public Task<Store> GetCurrentStoreAsync()
        {
            var stores = _storeService.GetAllStores();
            var host = _httpContextAccessor.HttpContext?.Request.Host.Value;
            return Task.FromResult(stores.FirstOrDefault(store => string.Equals(new Uri(store.Url).Authority, host, StringComparison.OrdinalIgnoreCase)) ?? stores.FirstOrDefault());
        }

        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var stores = _storeService.GetAllStores();
            // Reads the scope from one setting shared by every user, whereas nopCommerce keeps it
            // as a generic attribute of the current customer, so each admin has their own scope.
            var storeId = _settingService.GetSettingByKey<int>(StoreScopeSettingKey);
            return Task.FromResult(stores.Count > 1 && stores.Any(store => store.Id == storeId) ? storeId : 0);
        }
    }

    public class WebWorkContext : IWorkContext
    {
        private readonly CatalogData _catalog;

        public WebWorkContext(CatalogData catalog)
        {
            _catalog = catalog;
        }

        /// <summary>
        /// Always gives the catalog's single language, whereas nopCommerce chooses the working
        /// language for each request and customer.
        /// </summary>
        public Task<Language> GetWorkingLanguageAsync() => Task.FromResult(_catalog.Language);
    }
}
