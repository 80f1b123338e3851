/*
 * Fills the manager's image and archive lists from plug-in folders and answers file queries and
 * dialog filters from them. Init records the load flags first, since AddPlugins reads m_loadFlags
 * for each file to decide which kinds to keep and whether to unload them. The query methods read a
 * file's header once through SusiePlugin.QueryHeader and search a list with it. GetFileFilter
 * loads any unloaded plug-in just long enough to read its format strings.
 */
namespace SpiMngx
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Text;
    using Microsoft.Win32;

    public partial class SpiManager
    {
        /// <summary>
        /// Search paths are scanned before Susie's folder and the system folder, and each scan
        /// appends, so this is also the order of the lists.
        /// </summary>
        public void Init( LoadFlag loadFlags, string[] searchPath ) {
            m_loadFlags = loadFlags;
            if ( searchPath != null ) {
                foreach ( string path in searchPath ) {
                    AddPlugins( path );
                }
            }
            if ( ( loadFlags & LoadFlag.SusieDir ) != 0 ) {
                // A missing key is skipped. A Path value that is absent or not a string reaches
                // AddPlugins as null, which it ignores.
                using ( RegistryKey key = Registry.CurrentUser.OpenSubKey( @"Software\Takechin\Susie\Plug-in" ) ) {
                    if ( key != null ) {
                        AddPlugins( key.GetValue( "Path" ) as string );
                    }
                }
            }
            if ( ( loadFlags & LoadFlag.SystemDir ) != 0 ) {
                AddPlugins( GetSystemDirectory() );
            }
        }

        private static unsafe string GetSystemDirectory() {
            sbyte* buffer = stackalloc sbyte[260];
            uint length = Module.GetSystemDirectoryA( buffer, 260 );
            // A return of 0 means failure and 260 or more means the buffer was too small; both
            // give null.
            return length == 0 || length >= 260 ? null : new string( buffer, 0, (int)length );
        }

        /// <summary>
        /// Loads each *.spi in the folder and keeps those of the kinds that m_loadFlags asks for.
        /// </summary>
        private void AddPlugins( string folder ) {
            if ( folder == null || !Directory.Exists( folder ) ) {
                return;
            }
            foreach ( string file in Directory.GetFiles( folder, "*.spi" ) ) {
                // Each file is loaded as an ImagePlugin only to read its version; an archive
                // plug-in is then rebuilt as an ArchivePlugin from it.
                SusiePlugin plugin = new ImagePlugin( file );
                SpiVer ver = plugin.Load();
                if ( ver == SpiVer.Ver00IN && ( m_loadFlags & LoadFlag.Load00IN ) != 0 ) {
                    m_imagePlugins.Add( plugin );
                } else if ( ver == SpiVer.Ver00AM && ( m_loadFlags & LoadFlag.Load00AM ) != 0 ) {
                    plugin = new ArchivePlugin( plugin );
                    m_arcPlugins.Add( plugin );
                } else {
                    // Files that fail to load or are of a kind not asked for are freed and left
                    // out.
                    plugin.Free();
                    continue;
                }
                // With IfNeeded, a kept plug-in stays listed but unloaded.
                if ( ( m_loadFlags & LoadFlag.IfNeeded ) != 0 ) {
                    plugin.Free();
                }
            }
        }

        public unsafe SusiePlugin QueryPlugin( string fileName, int offset ) {
            return SusiePlugin.QueryHeader( fileName, offset, QueryPluginEx );
        }

        public unsafe ImagePlugin QueryImagePlugin( string fileName, int offset ) {
            return SusiePlugin.QueryHeader( fileName, offset, ( name, buffer ) => Module.FindImagePlugin( m_imagePlugins.GetEnumerator(), name, buffer ) );
        }

        public unsafe ArchivePlugin QueryArchivePlugin( string fileName, int offset ) {
            return SusiePlugin.QueryHeader( fileName, offset, ( name, buffer ) => Module.FindArchivePlugin( m_arcPlugins.GetEnumerator(), name, buffer ) );
        }

        /// <summary>
        /// "text|patterns|…": all the chosen kinds' patterns in one pair, then with Each a pair for each format.
        /// </summary>
        public string GetFileFilter( FilterFlag flags ) {
            ArrayList patterns = new ArrayList();
            StringBuilder each = new StringBuilder();
            if ( ( flags & FilterFlag.Image ) != 0 ) {
                AppendFormats( m_imagePlugins, patterns, each );
            }
            if ( ( flags & FilterFlag.Archive ) != 0 ) {
                AppendFormats( m_arcPlugins, patterns, each );
            }
            string filter = "Supported files|" + string.Join( ";", (string[])patterns.ToArray( typeof( string ) ) );
            return ( flags & FilterFlag.Each ) != 0 ? filter + each : filter;
        }

        private static void AppendFormats( ArrayList plugins, ArrayList patterns, StringBuilder each ) {
            foreach ( SusiePlugin plugin in plugins ) {
                // Only plug-ins this loop loaded itself are freed again.
                bool loaded = plugin.IsLoaded;
                if ( !loaded && plugin.Load() == SpiVer.Invalid ) {
                    continue;
                }
                string pattern;
                // Info numbers from 2 come in pairs, pattern then description, and the first
                // missing pattern ends the loop. A plug-in with two formats reads 2 to 5 and stops
                // at 6.
                for ( int n = 0; ( pattern = plugin.GetPluginInfo( 2 * n + 2 ) ) != null; ++n ) {
                    patterns.Add( pattern );
                    each.Append( '|' ).Append( plugin.GetPluginInfo( 2 * n + 3 ) ).Append( '|' ).Append( pattern );
                }
                if ( !loaded ) {
                    plugin.Free();
                }
            }
        }
    }
}
