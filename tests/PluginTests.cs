/*
 * Builds the test inputs in a per-process temporary folder and checks each plug-in call against
 * them. The static constructor of Files writes tiny inputs with known bytes, so tests can assert
 * exact sizes, pixels, texts and timestamps. Each test loads one plug-in from that folder and
 * disposes it after use.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Xunit;

namespace SpiMngx.Tests
{
    // Files made for the tests: a folder with both stand-in plug-ins and a *.spi that is no plug-in,
    // a PPM with a comment, a PGM without one, a text file and a ustar tar.
    public static class Files
    {
        /// <summary>
        /// The process id keeps concurrent runs from sharing a folder.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "spimngx-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Plugins = Path.Combine(Dir, "plugins");
        public static readonly string Pnm = Path.Combine(Plugins, "pnm.spi"), Tar = Path.Combine(Plugins, "tar.spi");
        public static readonly string Ppm = Path.Combine(Dir, "a.ppm"), Pgm = Path.Combine(Dir, "a.pgm");
        public static readonly string Text = Path.Combine(Dir, "a.txt"), Archive = Path.Combine(Dir, "a.tar");
        public static readonly long MTime = 1700000000;

        static Files()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "in", "sub"));
            Directory.CreateDirectory(Plugins);
            // The plug-ins come from a plugins folder beside the test assembly and overwrite
            // earlier copies.
            foreach (string spi in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins")))
                File.Copy(spi, Path.Combine(Plugins, Path.GetFileName(spi)), true);
            // Plain text under a .spi name fails LoadLibraryA, so Load returns Invalid for it.
            File.WriteAllText(Path.Combine(Plugins, "fake.spi"), "no plug-in");
            // A 3 by 2 RGB picture, row by row: red, green, blue, then yellow, cyan, gray 128. The
            // comment line, minus its #, is the picture text, leading space included.
            File.WriteAllBytes(Ppm, Concat("P6\n# made by hand\n3 2\n255\n", 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 0, 0, 255, 255, 128, 128, 128));
            // A 2 by 2 gray picture: top row 0 and 64, bottom row 128 and 255.
            File.WriteAllBytes(Pgm, Concat("P5 2 2 255\n", 0, 64, 128, 255));
            File.WriteAllText(Text, "plain text\n");
            File.WriteAllText(Path.Combine(Dir, "in", "one.txt"), "first");
            File.WriteAllBytes(Path.Combine(Dir, "in", "sub", "two.bin"), Concat("", 0, 1, 2, 255));
            // ustar and a fixed mtime keep the entries' layout and timestamp predictable. -C makes
            // the names relative: one.txt and sub/two.bin.
            Process tar = Process.Start(new ProcessStartInfo("tar", "--format=ustar --mtime=@" + MTime + " -cf " + Archive + " -C " + Path.Combine(Dir, "in") + " one.txt sub/two.bin") { UseShellExecute = false });
            tar.WaitForExit();
        }

        /// <summary>
        /// Returns the ASCII bytes of header followed by data.
        /// </summary>
        public static byte[] Concat(string header, params byte[] data)
        {
            byte[] head = Encoding.ASCII.GetBytes(header), all = new byte[head.Length + data.Length];
            head.CopyTo(all, 0);
            data.CopyTo(all, head.Length);
            return all;
        }
    }

    public class SusiePluginTests
    {
        [Fact]
        public void LoadTellsTheApiVersion()
        {
            using (ImagePlugin spi = new ImagePlugin(Files.Pnm))
            {
                Assert.Equal(SpiVer.Ver00IN, spi.Load());
                Assert.True(spi.IsLoaded);
                Assert.Equal("00IN", spi.Version);
                Assert.Contains("PGM/PPM", spi.About);
                // The PGM/PPM plug-in has two formats, info 2 to 5, so 6 is past its last pair.
                Assert.Null(spi.GetPluginInfo(6));
                // Load with a path reuses the object for another DLL, and the archive version
                // comes back even though this is an ImagePlugin object.
                Assert.Equal(SpiVer.Ver00AM, spi.Load(Files.Tar));
                Assert.Equal(SpiVer.Invalid, spi.Load(Path.Combine(Files.Plugins, "fake.spi")));
                Assert.False(spi.IsLoaded);
            }
        }

        [Fact]
        public void IsSupportedAsksThePlugin()
        {
            using (ImagePlugin spi = new ImagePlugin(Files.Pnm))
            {
                spi.Load();
                Assert.True(spi.IsSupported(Files.Ppm));
                // Plain text is not taken by the PGM/PPM plug-in.
                Assert.False(spi.IsSupported(Files.Text));
            }
        }

        [Fact]
        public void ConfigurationDlgNeedsTheExport()
        {
            using (ImagePlugin spi = new ImagePlugin(Files.Pnm))
            using (ArchivePlugin arc = new ArchivePlugin(Files.Tar))
            {
                spi.Load();
                arc.Load();
                spi.ConfigurationDlg();
                // The PGM/PPM plug-in exports ConfigurationDlg and the tar one does not, so only
                // the second call throws NoFunction.
                Assert.Equal(SpiException.NoFunction, Assert.Throws<SpiException>(() => arc.ConfigurationDlg()).ErrorCode);
            }
        }
    }

    public class ImagePluginTests
    {
        static ImagePlugin Load()
        {
            ImagePlugin spi = new ImagePlugin(Files.Pnm);
            spi.Load();
            return spi;
        }

        static void AssertPixels(Bitmap image)
        {
            // Checks three pixels of the PPM: top-left red, top-right blue, bottom-right gray.
            Assert.Equal(new Size(3, 2), image.Size);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), image.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), image.GetPixel(2, 0).ToArgb());
            Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), image.GetPixel(2, 1).ToArgb());
        }

        [Fact]
        public void PictureInfoAndText()
        {
            using (ImagePlugin spi = Load())
            {
                PictureInfo info = new PictureInfo();
                spi.GetPictureInfo(Files.Pgm, ref info);
                Assert.Equal(new[] { 2, 2, 8 }, new[] { info.width, info.height, (int)info.colorDepth });
                // The PPM's comment comes back with its leading space; the PGM has none and gives
                // null.
                Assert.Equal(" made by hand", spi.GetPictureText(Files.Ppm));
                Assert.Null(spi.GetPictureText(Files.Pgm));
            }
        }

        [Fact]
        public void GetPictureGivesTheFilesPixels()
        {
            using (ImagePlugin spi = Load())
            {
                using (Bitmap image = (Bitmap)spi.GetPicture(Files.Ppm))
                    AssertPixels(image);
                using (Bitmap image = (Bitmap)spi.GetPreview(Files.Pgm))
                {
                    Assert.Equal(PixelFormat.Format8bppIndexed, image.PixelFormat);
                    // The gray preview keeps 8-bit indexes with a gray palette, so value 64 reads
                    // as 64, 64, 64.
                    Assert.Equal(Color.FromArgb(64, 64, 64).ToArgb(), image.GetPixel(1, 0).ToArgb());
                    Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), image.GetPixel(0, 1).ToArgb());
                }
            }
        }

        [Fact]
        public void RawPictureIsABottomUpDib()
        {
            using (ImagePlugin spi = Load())
            {
                BitmapInfo info;
                using (LocalStream bits = spi.GetPicture(Files.Pgm, out info))
                using (info)
                {
                    Assert.Equal(new[] { 2, 2, 8 }, new[] { info.Width, info.Height, (int)info.BitCount });
                    Assert.Equal(256, info.Palette.Length);
                    Assert.Equal(Color.FromArgb(7, 7, 7), info.Palette[7]);
                    Assert.Equal(8, bits.Length);
                    byte[] rows = new byte[8];
                    Assert.Equal(8, bits.Read(rows, 0, 8));
                    // Stride is 4 for two 8-bit pixels, so the 8 bytes hold the bottom row 128,
                    // 255 first, then the top row 0, 64, each padded with two zeros.
                    Assert.Equal(new byte[] { 128, 255, 0, 0, 0, 64, 0, 0 }, rows);
                }
            }
        }

        [Fact]
        public void SavePictureWritesThePng()
        {
            string png = Path.Combine(Files.Dir, "saved.png");
            using (ImagePlugin spi = Load())
                spi.SavePicture(Files.Ppm, png, ImageFormat.Png);
            using (Bitmap image = new Bitmap(png))
                AssertPixels(image);
        }

        [Fact]
        public void ErrorsCarryThePluginsCode()
        {
            string broken = Path.Combine(Files.Dir, "broken.ppm");
            File.WriteAllText(broken, "P6\n3 x\n255\n");
            using (ImagePlugin spi = Load())
            {
                // A malformed size line and a non-picture file give the plug-in's own codes,
                // OutOfOrder and NotSupport.
                Assert.Equal(SpiException.OutOfOrder, Assert.Throws<SpiException>(() => spi.GetPicture(broken)).ErrorCode);
                Assert.Equal(SpiException.NotSupport, Assert.Throws<SpiException>(() => spi.GetPicture(Files.Text)).ErrorCode);
            }
        }
    }

    public class ArchivePluginTests
    {
        [Fact]
        public void ListFindAndExtract()
        {
            using (ArchivePlugin spi = new ArchivePlugin(Files.Tar))
            {
                spi.Load();
                using (FileInfoCollection files = spi.GetArchiveInfo(Files.Archive))
                {
                    Assert.Equal(2, files.Count);
                    // Root entries have an empty Path, and subfolder entries keep a trailing
                    // slash.
                    Assert.Equal(new[] { "", "one.txt", "sub/", "two.bin" }, new[] { files[0].Path, files[0].FileName, files[1].Path, files[1].FileName });
                    Assert.Equal(new[] { 5, 4 }, new[] { files[0].FileSize, files[1].FileSize });
                    Assert.Equal("tar", files[1].Method);
                    // The tar's fixed mtime comes back as local time.
                    Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(Files.MTime).LocalDateTime, files[1].TimeStamp);
                }
                SpiMngx.FileInfo info = spi.GetFileInfo(Files.Archive, "sub/two.bin");
                Assert.Equal(4, info.FileSize);
                using (LocalStream data = spi.GetFile(Files.Archive, info))
                using (MemoryStream copy = new MemoryStream())
                {
                    data.CopyTo(copy);
                    Assert.Equal(new byte[] { 0, 1, 2, 255 }, copy.ToArray());
                    // A seek before the start throws and leaves the position at the end.
                    Assert.Throws<IOException>(() => data.Seek(-5, SeekOrigin.End));
                    Assert.Equal(4, data.Position);
                }
                // A name not in the archive gives OtherError.
                Assert.Equal(SpiException.OtherError, Assert.Throws<SpiException>(() => spi.GetFileInfo(Files.Archive, "none.txt")).ErrorCode);
            }
        }
    }
}
