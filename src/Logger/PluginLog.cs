/*
 * Supplies the fixed key strings used to build and verify the plugin's registration codes, and
 * maps the running nopCommerce version to a release date. The registration check compares a
 * serial's maintenance period against that date, so each listed version string yields one fixed
 * date.
 */
using Nop.Core;
using System;

namespace MelveVo.Plugin.Misc.ImageSitemap.Logger
{
    public static class PluginLog
    {
        public static string SystemName
        {
            get { return "fnPluginImageSiteMap"; }
        }

        /// <summary>
        /// This key and the next are the two that EqualCode2 tries in turn: a code built with this
        /// one matches a single host, and a code built with the -All key is the general
        /// certificate.
        /// </summary>
        public static string SystemName2
        {
            get { return "tmiFnPluginImageSiteMap"; }
        }

        public static string SystemName2All
        {
            get { return "tmiFnPluginImageSiteMap-All"; }
        }

        public static string SystemName3
        {
            get { return "fnPluginImageSitemap-Key"; }
        }

        public static DateTime NopCommerceReleaseDate
        {
            get
            {
                // The version is matched exactly as text, so any version string not listed here
                // falls through to the default below.
                switch (NopVersion.CurrentVersion)
                {
                    case "4.10":
                        return new DateTime(2018, 7, 27);
                    case "4.00":
                        return new DateTime(2017, 11, 9);
                    case "3.90":
                        return new DateTime(2017, 3, 15);
                    case "3.80":
                        return new DateTime(2016, 8, 3);
                    case "3.70":
                        return new DateTime(2015, 12, 7);
                    case "3.60":
                        return new DateTime(2015, 6, 15);
                    case "3.50":
                        return new DateTime(2014, 12, 8);
                    case "3.40":
                        return new DateTime(2014, 7, 17);
                }
                return DateTime.UtcNow; // if we don't know a version, return it to be valid as long as possible.
            }
        }
    }
}
