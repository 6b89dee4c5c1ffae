// Stands in for nopCommerce 4.60's Nop.Core: the contexts, helpers, file provider, locker and engine that the plugin calls.
using System.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Language> GetWorkingLanguageAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetStoreHost(bool useSsl);
    }

    /// <summary>Store location and host of the current request</summary>
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// nopCommerce appends the request's path base and gives an empty location when there is no
        /// request. This stub ignores the path base and reads HttpContext without checking it.
        /// </summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            return GetStoreHost(useSsl ?? _httpContextAccessor.HttpContext.Request.IsHttps);
        }

        public string GetStoreHost(bool useSsl)
        {
            return $"{(useSsl ? Uri.UriSchemeHttps : Uri.UriSchemeHttp)}://{_httpContextAccessor.HttpContext.Request.Host}/";
        }
    }

    public static class MimeTypes
    {
        public const string ApplicationXml = "application/xml";
        public const string TextPlain = "text/plain";
    }

    public static class NopVersion
    {
        public static string CurrentVersion => "4.60";
    }

    public static class XmlHelper
    {
        /// <summary>
        /// nopCommerce first removes characters that XML does not allow and then escapes the rest.
        /// This stub only calls SecurityElement.Escape, which also turns quotes and apostrophes
        /// into entities.
        /// </summary>
        public static Task<string> XmlEncodeAsync(string str)
        {
            return Task.FromResult(SecurityElement.Escape(str));
        }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>A settings class, loaded from the setting service per store</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Caching
{
    public interface ILocker
    {
        Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
    }

    /// <summary>One lock per resource name; a lock older than its expiration time no longer holds</summary>
    public class Locker : ILocker
    {
        private readonly Dictionary<string, DateTime> _locks = new();

        public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
        {
            lock (_locks)
            {
                if (_locks.TryGetValue(resource, out var expires) && expires > DateTime.UtcNow)
                    return false;
                _locks[resource] = DateTime.UtcNow + expirationTime;
            }

            try
            {
                await action();
                return true;
            }
            finally
            {
                lock (_locks)
                    _locks.Remove(resource);
            }
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        string GetAbsolutePath(params string[] paths);
        string MapPath(string path);
        bool FileExists(string filePath);
        DateTime GetLastWriteTimeUtc(string path);
        IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true);
        void DeleteFile(string filePath);
        Stream GetOrCreateFile(string path);
    }

    /// <summary>Paths under the web root (GetAbsolutePath) and the content root (MapPath); both slashes split a path</summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _contentRoot;
        private readonly string _webRoot;

        public NopFileProvider(IWebHostEnvironment environment)
        {
            _contentRoot = environment.ContentRootPath;
            _webRoot = environment.WebRootPath ?? Path.Combine(_contentRoot, "wwwroot");
        }

        private static string Combine(string root, IEnumerable<string> paths)
        {
            return Path.Combine(paths.SelectMany(path => path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)).Prepend(root).ToArray());
        }

        public string GetAbsolutePath(params string[] paths) => Combine(_webRoot, paths);

        /// <summary>
        /// nopCommerce drops a leading "~/" and keeps a trailing slash. This stub keeps "~" as a
        /// folder name and drops any trailing slash.
        /// </summary>
        public string MapPath(string path) => Combine(_contentRoot, new[] { path });

        public bool FileExists(string filePath) => File.Exists(filePath);

        public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

        public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true)
        {
            return Directory.EnumerateFiles(directoryPath, searchPattern, topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);
        }

        public void DeleteFile(string filePath) => File.Delete(filePath);

        public Stream GetOrCreateFile(string path) => File.Open(path, FileMode.OpenOrCreate);
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }

    /// <summary>Resolves services from the current request, else from the application's root</summary>
    public class NopEngine
    {
        public IServiceProvider ServiceProvider { get; set; }

        public T Resolve<T>() where T : class
        {
            return (new HttpContextAccessor().HttpContext?.RequestServices ?? ServiceProvider).GetService<T>();
        }
    }
}

namespace System.Linq
{
    public static class AsyncIEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}
