using System;

using Microsoft.Win32;


namespace SetupBrimevo_MozillaThunderbird
{
    class Program
    {
        /// <summary>
        /// Set only when the single argument is exactly "UninstallAll"; no arguments or any other
        /// arguments leave install mode.
        /// </summary>
        public static bool UninstallAll = false;
        public static String PathBrimevo;

        static void Main(string[] args)
        {
            if ((args.Length == 1) && (args[0].Equals("UninstallAll")))
            {
                UninstallAll = true;
            }

            // Returns null when the key or value is missing; concatenating null gives an empty
            // string, so the path then starts with the backslash.
            PathBrimevo = (String)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Brimevo", "Path", null);
            
            SetupMozillaThunderbird(UninstallAll);
        }

        public static void SetupMozillaThunderbird(bool uninstall)
        {
            try
            {
                String Path_Extension = PathBrimevo + "\\Plugin Brimevo MozillaThunderbird\\MozillaThunderbird\\Extension";

                //Check & setup
                if (!uninstall)
                {
                    // The extension id is the value name and the extension folder is its data,
                    // under the current user's Thunderbird extensions key.
                    Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Mozilla\Thunderbird\Extensions", "extThunderbird@brimevo", Path_Extension, RegistryValueKind.String);
                }
                else
                {
                    // OpenSubKey returns null when the key is absent; the resulting exception is
                    // swallowed by the catch below.
                    RegistryKey Key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Mozilla\\Thunderbird\\Extensions", true);
                    Key.DeleteValue("extThunderbird@brimevo");
                }
            }
            catch (Exception) 
            {
                //No have rights
            }
        }
    }
}
