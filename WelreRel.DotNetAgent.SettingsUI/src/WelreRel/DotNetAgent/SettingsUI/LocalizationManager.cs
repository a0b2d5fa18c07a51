/*
 * Returns localized UI strings from the assembly's embedded resources, using a language prefix
 * chosen once from the current culture and cached with the ResourceManager in static fields.
 */
using System;
using System.Security.Cryptography;
using System.Resources;
using System.Globalization;

namespace WelreRel.DotNetAgent.SettingsUI
{
	public class LocalizationManager
	{
		private static String languageRegion;

		private static ResourceManager resourceManager;

		public static String GetString (String key)
		{
			if (languageRegion == null)
			{
				{
					// For a specific culture such as fr-CA, Parent gives the neutral fr.
					String language = CultureInfo.CurrentCulture.Parent.Name;
					String region = RegionInfo.CurrentRegion.Name;

					languageRegion = language + "."+region + ".";

				    if (language.StartsWith("zh"))
				    {
					    languageRegion = "zh.CN."; // default support for sg region
				    }
				    else if (language.StartsWith("en"))
				    {
					    languageRegion = "en.US.";  // default support for au region
				    }
				    else if (languageRegion.StartsWith("ja"))
				    {
					    languageRegion = "ja.JP.";
				    }
				    else if (languageRegion.StartsWith("fr"))
				    {
					    languageRegion = "fr.FR.";
				    }
				    else if (languageRegion.StartsWith("de"))
				    {
					    languageRegion = "de.DE.";
				    }
				    else if (languageRegion.StartsWith("es"))
				    {
					    languageRegion = "es.ES.";
				    }
				    else if (languageRegion.StartsWith("nl"))
				    {
					    languageRegion = "nl.NL.";
				    }
				    else if (languageRegion.StartsWith("ar"))
				    {
					    languageRegion = "ar.SA.";
				    }
				    else
				    {
					    languageRegion = "en.US.";  // default en
				    }
				}
				
				try
				{
					resourceManager = new ResourceManager("WelreRel.DotNetAgent.SettingsUI.Properties.Resources", typeof(SettingsUI.Properties.Resources).Assembly);			
				}
				catch(Exception ){}
			}

			// A failed construction leaves this null and is never retried, because languageRegion
			// is already set; the key is then returned as is.
			if (resourceManager == null) return key;

			// Key Title with prefix de.DE. tries de.DE.Title, then Title; the result can still be
			// null.
			String propertyValue = resourceManager.GetString(languageRegion+key);
			if(string.IsNullOrEmpty(propertyValue))
			{
				propertyValue = resourceManager.GetString(key);
			}
			return propertyValue;
		}

	}	
}
