/*
 * Serves a generated image sitemap as an XML file in answer to a public request, and returns 403
 * when the plugin's Enabled setting is off. The action first asks the injected status service for
 * its status and logs the result, then has the model factory prepare the sitemap for the requested
 * id and returns the file at the path the factory reports. Any failure while preparing the sitemap
 * is logged and answered with 503. Debug messages go through the private log helper, which writes
 * only when the debug setting was on when the controller was built.
 */
using MelveVo.Plugin.Misc.ImageSitemap.Factories;
using MelveVo.Plugin.Misc.ImageSitemap.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ImageSitemap.Controllers
{
    public class ImageSitemapController : BasePublicController
    {
        #region Fields

        private readonly ISitemapImageModelFactory _sitemapImageModelFactory;
        private readonly ILogger _logger;
        private readonly ImageSitemapSettings _imageSitemapSettings;
        private readonly TestDataPlugin _testDataPlugin;

        private readonly MelveVo.Plugin.Misc.ImageSitemap.Logger.ZENDATRALogger _zendatraLogger;

        /// <summary>
        /// Read once from settings in the constructor, so a later settings change only affects
        /// controller instances created after it.
        /// </summary>
        private bool _showDebugInfo;

        #endregion

        #region Ctor

        public ImageSitemapController(ISitemapImageModelFactory sitemapImageModelFactory, ILogger logger, ImageSitemapSettings imageSitemapSettings, TestDataPlugin testDataPlugin,
            MelveVo.Plugin.Misc.ImageSitemap.Logger.ZENDATRALogger zendatraLogger)
        {
            _sitemapImageModelFactory = sitemapImageModelFactory;
            _logger = logger;
            _imageSitemapSettings = imageSitemapSettings;
            _testDataPlugin = testDataPlugin;
            _showDebugInfo = _imageSitemapSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Methods

        [CheckAccessClosedStore(true)]
        [CheckLanguageSeoCode(true)]
        public virtual async Task<IActionResult> SitemapXml(int? id)
        {
            if (!_imageSitemapSettings.Enabled)
                return StatusCode(StatusCodes.Status403Forbidden);

            // A failed status lookup is swallowed so it never stops the sitemap from being served,
            // and the inner empty catch keeps a failing error log from escaping too.
            try
            {
                var license = await _testDataPlugin.GetLicenseStatusAsync();
                await log($"ISL => {license}");
            }
            catch (Exception exc)
            {
                try { await _logger.ErrorAsync(exc.Message, exc); } catch { }
            }

            await log($"GetSitemap id => {id}");
            try
            {
                // A request without an id is passed to the factory as 0.
                var model = await _sitemapImageModelFactory.PrepareSitemapXmlModelAsync(id ?? 0);

                // The file is read from disk when the response is written, so the path must point
                // to an existing file.
                return PhysicalFile(model.SitemapXmlPath, MimeTypes.ApplicationXml);
            }
            catch (Exception exc)
            {
                await log($"GetSitemap Exception LanguageId {id} => {exc.Message}");
                await _logger.ErrorAsync("ImageSitemap Error creating sitemap XML file", exc);

                return StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
        }

        /// <summary>
        /// Returns at once when debug output is off; otherwise each message is awaited, so debug
        /// logging adds to the request time.
        /// </summary>
        async Task log(string message)
        {
            if (!_showDebugInfo)
                return;
            await _zendatraLogger.LogMessageAsync(message);
        }

        #endregion
    }
}
