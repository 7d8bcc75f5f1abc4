using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The tests change the registry and the browser that the bridge picks, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrimevoThunderbirdTests
{
    public class SetupTests : IDisposable
    {
        const String BrimevoKey = @"HKEY_CURRENT_USER\SOFTWARE\Brimevo";
        const String ExtensionsKey = @"HKEY_CURRENT_USER\SOFTWARE\Mozilla\Thunderbird\Extensions";
        const String ExtensionName = "extThunderbird@brimevo";
        readonly Object SavedPath = Registry.GetValue(BrimevoKey, "Path", null);
        readonly Object SavedExtension = Registry.GetValue(ExtensionsKey, ExtensionName, null);

        // Runs the tool's Main in this process, so that the test reads the registry that it wrote.
        static void RunSetup(params String[] args)
        {
            Assembly setup = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupBrimevoMozillaThunderbird.exe"));
            // A new process of the tool starts with UninstallAll false; a run before may have set it.
            setup.GetType("SetupBrimevo_MozillaThunderbird.Program").GetField("UninstallAll").SetValue(null, false);
            setup.EntryPoint.Invoke(null, new Object[] { args });
        }

        [Fact]
        public void RegistersTheExtensionFolderUnderTheStoredPath()
        {
            Registry.SetValue(BrimevoKey, "Path", @"C:\Program Files\Brimevo");
            RunSetup();
            Assert.Equal(@"C:\Program Files\Brimevo\Plugin Brimevo MozillaThunderbird\MozillaThunderbird\Extension",
                Registry.GetValue(ExtensionsKey, ExtensionName, null));
        }

        [Fact]
        public void UninstallAllRemovesTheValueAndEndsQuietlyTheSecondTime()
        {
            RunSetup();
            Assert.NotNull(Registry.GetValue(ExtensionsKey, ExtensionName, null));
            RunSetup("UninstallAll");
            Assert.Null(Registry.GetValue(ExtensionsKey, ExtensionName, null));
            RunSetup("UninstallAll");
        }

        public void Dispose()
        {
            Restore("SOFTWARE\\Brimevo", "Path", SavedPath);
            Restore("SOFTWARE\\Mozilla\\Thunderbird\\Extensions", ExtensionName, SavedExtension);
        }

        static void Restore(String subKey, String name, Object saved)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
            {
                if (saved != null)
                {
                    key.SetValue(name, saved);
                }
                else
                {
                    key.DeleteValue(name, false);
                }
            }
        }
    }
}
