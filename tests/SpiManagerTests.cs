/*
 * Checks SpiManager against the folder that Files builds: which kinds Init keeps, how IfNeeded
 * defers loading, when the Susie and system folders are scanned, and the filter string. The folder
 * test writes a registry value and SystemRoot and removes both afterwards.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SpiMngx.Tests
{
    public class SpiManagerTests
    {
        const LoadFlag Both = LoadFlag.Load00IN | LoadFlag.Load00AM;

        /// <summary>
        /// True when any listed plug-in reports IsLoaded.
        /// </summary>
        static bool AnyLoaded(SpiManager manager)
        {
            foreach (SusiePlugin plugin in manager.Plugins)
                if (plugin.IsLoaded)
                    return true;
            return false;
        }

        [Fact]
        public void InitKeepsTheKindsAsked()
        {
            // The missing none folder is skipped and fake.spi is dropped, leaving one plug-in of
            // each kind.
            using (SpiManager manager = new SpiManager(Both, new[] { Files.Plugins, Path.Combine(Files.Dir, "none") }))
            {
                Assert.Equal(Files.Pnm, Assert.IsType<ImagePlugin>(Assert.Single(manager.ImagePlugins)).SpiPath);
                Assert.Equal(Files.Tar, Assert.IsType<ArchivePlugin>(Assert.Single(manager.ArchivePlugins)).SpiPath);
                Assert.Equal(2, manager.Plugins.Count);
                // Without IfNeeded, the kept plug-ins stay loaded.
                Assert.True(AnyLoaded(manager));
            }
            using (SpiManager manager = new SpiManager(LoadFlag.Load00IN, new[] { Files.Plugins }))
            {
                Assert.Single(manager.ImagePlugins);
                Assert.Empty(manager.ArchivePlugins);
            }
        }

        [Fact]
        public void IfNeededLoadsOnDemand()
        {
            using (SpiManager manager = new SpiManager(Both | LoadFlag.IfNeeded, new[] { Files.Plugins }))
            {
                Assert.False(AnyLoaded(manager));
                // Queries succeed although nothing is loaded, and plain text matches no plug-in.
                Assert.Same(manager.ImagePlugins[0], manager.QueryPlugin(Files.Ppm));
                Assert.Same(manager.ArchivePlugins[0], manager.QueryPlugin(Files.Archive));
                Assert.Null(manager.QueryPlugin(Files.Text));
                Assert.Null(manager.QueryArchivePlugin(Files.Ppm));
                Assert.NotNull(manager.QueryImagePlugin(Files.Pgm));
                // FreeAll unloads every plug-in and LoadAll loads them again.
                manager.FreeAll();
                Assert.False(AnyLoaded(manager));
                manager.LoadAll();
                Assert.True(((SusiePlugin)manager.ImagePlugins[0]).IsLoaded && ((SusiePlugin)manager.ArchivePlugins[0]).IsLoaded);
            }
        }

        [Fact]
        public void SusieAndSystemFoldersOnlyWithTheirFlags()
        {
            string root = Path.Combine(Files.Dir, "windows"), system = Path.Combine(root, "system32");
            Directory.CreateDirectory(system);
            File.Copy(Files.Tar, Path.Combine(system, "tar.spi"), true);
            // SystemRoot points at a folder whose system32 holds only tar.spi, and the Susie key's
            // Path points at the full plug-in folder.
            Environment.SetEnvironmentVariable("SystemRoot", root);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Takechin\Susie\Plug-in"))
                key.SetValue("Path", Files.Plugins);
            try
            {
                // The Susie folder yields both kinds and the system folder only the archive. With
                // neither flag and no search path, the manager stays empty.
                using (SpiManager manager = new SpiManager(Both | LoadFlag.SusieDir))
                    Assert.Equal(new[] { 1, 1 }, new[] { manager.ImagePlugins.Count, manager.ArchivePlugins.Count });
                using (SpiManager manager = new SpiManager(Both | LoadFlag.SystemDir))
                    Assert.Equal(new[] { 0, 1 }, new[] { manager.ImagePlugins.Count, manager.ArchivePlugins.Count });
                using (SpiManager manager = new SpiManager(Both))
                    Assert.Empty(manager.Plugins);
            }
            finally
            {
                // The key and SystemRoot are removed even when an assertion fails.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Takechin");
                Environment.SetEnvironmentVariable("SystemRoot", null);
            }
        }

        [Fact]
        public void FileFilter()
        {
            using (SpiManager manager = new SpiManager(Both | LoadFlag.IfNeeded, new[] { Files.Plugins }))
            {
                Assert.Equal("Supported files|*.pgm;*.ppm;*.tar|PGM picture|*.pgm|PPM picture|*.ppm|Tar archive|*.tar", manager.GetFileFilter());
                Assert.Equal("Supported files|*.pgm;*.ppm", manager.GetFileFilter(FilterFlag.Image));
                // Building the filter loads the plug-ins only briefly, so none stays loaded.
                Assert.False(AnyLoaded(manager));
            }
        }
    }
}
