using System;
using System.Globalization;
using System.Resources;
using System.Threading;
using weldaVo.Work.Tools.Properties;

namespace weldaVo.Work.Tools
{
    public static class LocalizableStringHandler
    {
        public static string Get(string id)
        {
            // get current culture
            var culture = GetDisplayCulture();

            // compare two-letter iso language name; this way it can cover names like 'pt' and 'pt-pr'
            ResourceManager resMgr;
            // Only the language part is matched, so "pt-BR" and "pt-PT" both use the Portuguese
            // resources. Unknown languages fall back to English.
            switch (culture.TwoLetterISOLanguageName.ToLowerInvariant())
            {
                case "de": // german (native: Deutsch)
                    resMgr = LocalizableResources_de.ResourceManager;
                    break;

                case "es": // spanish (native: Español)
                    resMgr = LocalizableResources_es.ResourceManager;
                    break;
                                        
                case "fr": // french (native: Français)
                    // if neutral culture, or region information is not available
                    // don't assume, use the generic resource instead
                    if (!culture.IsNeutralCulture && 
                        new RegionInfo(culture.Name).TwoLetterISORegionName.Equals("CA", StringComparison.OrdinalIgnoreCase))
                    {
                        // use french-canada (native: français - canada)
                        resMgr = LocalizableResources_fr_CA.ResourceManager;
                    }
                    else
                    {
                        // use generic french
                        resMgr = LocalizableResources_fr.ResourceManager;
                    }
                    break;

                case "pt": // portuguese (native: Português)
                    resMgr = LocalizableResources_pt.ResourceManager;
                    break;

                case "ja": // japanese (native: 日本語)
                    resMgr = LocalizableResources_ja.ResourceManager;
                    break;

                case "zh": // chinese (simplified) (native: 中文)
                    resMgr = LocalizableResources_zh.ResourceManager;
                    break;

                case "en": // english (native: English)
                default:
                    resMgr = LocalizableResources_en.ResourceManager;
                    break;
            }

            // get localized string
            return resMgr.GetString(id ?? "");
        }

        private static CultureInfo GetDisplayCulture()
        {
            var cult = Thread.CurrentThread.CurrentUICulture;

            try
            {
                // A locale set in the options overrides the UI thread culture. An invalid name is
                // logged and the thread culture is kept.
                string optionsLoc = WOptionsSettings.Locale;
                if (!string.IsNullOrEmpty(optionsLoc))
                {
                    cult = new CultureInfo(optionsLoc);
                }
            }
            catch(Exception ex)
            {
                Log.Warn("ignored invalid locale value, error: " + ex.Message);
            }

            return cult;
        }
    }
}
