// Example: Example.exe PLUGIN-FOLDER FILE — shows the plug-ins found, then opens FILE with the
// one that takes it: a picture is saved as FILE-NAME.png, an archive's entries are written out,
// both in the current folder.
using System;
using System.Drawing.Imaging;
using System.IO;
using SpiMngx;

class Program
{
    /// <summary>
    /// Returns 2 for a wrong argument count and 0 otherwise. An exception from a plug-in call is
    /// not caught here and ends the program.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example.exe PLUGIN-FOLDER FILE");
            return 2;
        }
        using (SpiManager manager = new SpiManager(new[] { args[0] }))
        {
            foreach (SusiePlugin plugin in manager.Plugins)
                Console.WriteLine("plug-in: {0} ({1})", plugin.SpiPath, plugin is ArchivePlugin ? "archive" : "picture");
            Console.WriteLine("filter: {0}", manager.GetFileFilter());

            string file = args[1];
            // A result that is neither an ImagePlugin nor an ArchivePlugin, null included, falls
            // through to the last branch.
            SusiePlugin found = manager.QueryPlugin(file);
            if (found is ImagePlugin image)
            {
                PictureInfo info = new PictureInfo();
                image.GetPictureInfo(file, ref info);
                Console.WriteLine("picture: {0} x {1}, {2} bits", info.width, info.height, info.colorDepth);
                // The PNG keeps the source's name without its extension, so a.ppm becomes a.png,
                // and is written to the current folder.
                string png = Path.GetFileNameWithoutExtension(file) + ".png";
                image.SavePicture(file, png, ImageFormat.Png);
                Console.WriteLine("wrote {0}", png);
            }
            else if (found is ArchivePlugin archive)
            {
                using (FileInfoCollection entries = archive.GetArchiveInfo(file))
                {
                    foreach (SpiMngx.FileInfo entry in entries)
                    {
                        // Entry paths are relative, such as sub/ for sub/two.bin, so extracted
                        // files land under the current folder.
                        string dest = Path.Combine(entry.Path, entry.FileName);
                        Console.WriteLine("{0}  {1} bytes  {2:yyyy-MM-dd HH:mm:ss}", dest, entry.FileSize, entry.TimeStamp);
                        // Entries at the archive's root have an empty path and need no folder.
                        if (entry.Path.Length > 0)
                            Directory.CreateDirectory(entry.Path);
                        // GetFile extracts the entry to memory; both streams are disposed after
                        // each copy.
                        using (LocalStream data = archive.GetFile(file, entry))
                        using (FileStream output = File.Create(dest))
                            data.CopyTo(output);
                    }
                }
            }
            else
                Console.WriteLine("no plug-in takes {0}", file);
        }
        return 0;
    }
}
