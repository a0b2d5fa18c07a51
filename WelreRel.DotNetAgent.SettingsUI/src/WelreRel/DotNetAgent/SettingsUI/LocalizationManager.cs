using System;
using System.Security.Cryptography;
using System.Resources;
using System.Globalization;

namespace WelreRel.DotNetAgent.SettingsUI
{
	/// <summary>
	/// Maps the system culture to one supported language-region prefix, then reads text whose
	/// resource name is that prefix followed by the key.
	/// </summary>
	public class LocalizationManager
	{
		private static String language_Region;

		private static ResourceManager resourceManager;

		public static String GetString (String key)
		{
			if (language_Region == null)
			{
				{
					String Language = CultureInfo.CurrentCulture.Parent.Name;
					String Region = RegionInfo.CurrentRegion.Name;

					// Any language not matched below is replaced by "en.US.".
					language_Region = Language + "."+Region + ".";

				    // Tests the parent culture name, so every zh or en region collapses to one
				    // prefix.
				    if (Language.StartsWith("zh"))
				    {
					    language_Region = "zh.CN."; // default support for sg region
				    }
				    else if (Language.StartsWith("en"))
				    {
					    language_Region = "en.US.";  // default support for au region
				    }
				    else if (language_Region.StartsWith("ja"))
				    {
					    language_Region = "ja.JP.";
				    }
				    else if (language_Region.StartsWith("fr"))
				    {
					    language_Region = "fr.FR.";
				    }
				    else if (language_Region.StartsWith("de"))
				    {
					    language_Region = "de.DE.";
				    }
				    else if (language_Region.StartsWith("es"))
				    {
					    language_Region = "es.ES.";
				    }
				    else if (language_Region.StartsWith("nl"))
				    {
					    language_Region = "nl.NL.";
				    }
				    else if (language_Region.StartsWith("ar"))
				    {
					    language_Region = "ar.SA.";
				    }
				    else
				    {
					    language_Region = "en.US.";  // default en
				    }
				}
				
				try
				{
					resourceManager = new ResourceManager("WelreRel.DotNetAgent.SettingsUI.Properties.Resources", typeof(SettingsUI.Properties.Resources).Assembly);			
				}
				catch(Exception ){}
			}

			// Shows the raw key when the resource manager could not be created.
			if (resourceManager == null) return key;

			String properyValue = resourceManager.GetString(language_Region+key);
			// An empty or missing prefixed entry falls back to the plain key name.
			if(string.IsNullOrEmpty(properyValue))
			{
				properyValue = resourceManager.GetString(key);
			}
			return properyValue;
		}

	}	
}
