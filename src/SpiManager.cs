/*
 * Keeps two separate lists of plugin objects, one for image plugins and one for archive plugins.
 * Each constructor creates both lists empty through _Init, then passes the load flags and search
 * paths to the two-argument Init. Lookups by file name try the image list first and fall back to
 * the archive list. LoadAll and FreeAll walk the archive list before the image list, and Dispose
 * frees every plugin.
 */
namespace SpiMngx
{
    using System;
    using System.Collections;

    public partial class SpiManager : IDisposable
    {
        /// <summary>
        /// ImagePlugins returns this list itself, not a copy, so callers who change it change the
        /// manager's own list.
        /// </summary>
        private protected ArrayList m_imagePlugins;
        private protected ArrayList m_arcPlugins;
        private protected LoadFlag m_loadFlags;

        public SpiManager( LoadFlag loadFlags, string[] searchPath ) {
            _Init( loadFlags, searchPath );
        }

        public SpiManager( string[] searchPath ) {
            _Init( LoadFlag.Default, searchPath );
        }

        public SpiManager( LoadFlag loadFlags ) {
            _Init( loadFlags, null );
        }

        public SpiManager() {
            _Init( LoadFlag.Default, null );
        }

        public ArrayList Plugins {
            get {
                // Builds a new list on each call, with image plugins first and archive plugins
                // after them, so changes to the result do not reach the manager.
                ArrayList plugins = new ArrayList( m_imagePlugins );
                plugins.AddRange( m_arcPlugins );
                return plugins;
            }
        }

        public ArrayList ImagePlugins {
            get { return m_imagePlugins; }
        }

        public ArrayList ArchivePlugins {
            get { return m_arcPlugins; }
        }

        public void Init( string[] searchPath ) {
            Init( LoadFlag.Default, searchPath );
        }

        public void Init( LoadFlag loadFlags ) {
            // The cast gives null a type, so this call goes to the Init overload that takes a
            // string array.
            Init( loadFlags, (string[])null );
        }

        /// <summary>
        /// Each constructor calls this once, and it creates both lists before Init runs.
        /// </summary>
        private void _Init( LoadFlag loadFlags, string[] searchPath ) {
            m_arcPlugins = new ArrayList();
            m_imagePlugins = new ArrayList();
            Init( loadFlags, searchPath );
        }

        public virtual void Dispose() {
            FreeAll();
            GC.SuppressFinalize( this );
        }

        public void LoadAll() {
            foreach ( SusiePlugin plugin in m_arcPlugins ) {
                // Load is called only for plugins not yet loaded, so a repeated LoadAll skips
                // plugins that are already loaded.
                if ( !plugin.IsLoaded ) {
                    plugin.Load();
                }
            }
            foreach ( SusiePlugin plugin in m_imagePlugins ) {
                if ( !plugin.IsLoaded ) {
                    plugin.Load();
                }
            }
        }

        public void FreeAll() {
            foreach ( SusiePlugin plugin in m_arcPlugins ) {
                // Free is called on every plugin, whether or not it was loaded.
                plugin.Free();
            }
            foreach ( SusiePlugin plugin in m_imagePlugins ) {
                plugin.Free();
            }
        }

        public SusiePlugin QueryPlugin( string fileName ) {
            return QueryPlugin( fileName, 0 );
        }

        public ImagePlugin QueryImagePlugin( string fileName ) {
            return QueryImagePlugin( fileName, 0 );
        }

        public ArchivePlugin QueryArchivePlugin( string fileName ) {
            return QueryArchivePlugin( fileName, 0 );
        }

        private unsafe SusiePlugin QueryPluginEx( sbyte* fileName, void* buffer ) {
            // The archive list is searched only when no image plugin matches, and the result is
            // null when neither list matches.
            SusiePlugin plugin = Module.FindImagePlugin( m_imagePlugins.GetEnumerator(), fileName, buffer );
            if ( plugin == null ) {
                plugin = Module.FindArchivePlugin( m_arcPlugins.GetEnumerator(), fileName, buffer );
            }
            return plugin;
        }

        public string GetFileFilter() {
            return GetFileFilter( FilterFlag.Default );
        }
    }

    [Flags]
    public enum FilterFlag : int
    {
        Image = 1,
        Archive = 2,
        Each = 16,
        /// <summary>
        /// Default is 1 | 2 | 16 = 19.
        /// </summary>
        Default = Image | Archive | Each,
    }

    [Flags]
    public enum LoadFlag : int
    {
        IfNeeded = 1,
        Load00IN = 4096,
        Load00AM = 8192,
        SusieDir = 65536,
        SystemDir = 131072,
        /// <summary>
        /// Default is 1 | 4096 | 8192 | 65536 | 131072 = 208897.
        /// </summary>
        Default = IfNeeded | Load00IN | Load00AM | SusieDir | SystemDir,
    }

    public enum SpiVer : int
    {
        Invalid = 0,
        Ver00AM = 1296117808,
        Ver00IN = 1313419312,
    }
}
