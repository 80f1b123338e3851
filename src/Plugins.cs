/*
 * Calls into a loaded Susie plug-in DLL and turns what it hands back into managed objects. Load
 * maps the DLL with LoadLibraryA, caches the export addresses in the lp fields and keeps the
 * library only for the two accepted API versions. Later calls cast a cached address to one of the
 * function-pointer types above, and those that report errors pass the return code to ThrowIfError.
 * Each file name crosses as a temporary ANSI copy freed in a finally block. Blocks the plug-in
 * allocates for pictures, archive lists and extracted files are handed to a LocalStream or
 * FileInfoCollection once the call succeeds.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

// The plug-in's exports (../shared/susie-api.md); all are __stdcall.
using unsafe GetPluginInfoProc = delegate* unmanaged[Stdcall]<int, sbyte*, int, int>;
using unsafe IsSupportedProc = delegate* unmanaged[Stdcall]<sbyte*, void*, int>;
using unsafe GetPictureInfoProc = delegate* unmanaged[Stdcall]<sbyte*, int, uint, SpiMngx.PictureInfo*, int>;
using unsafe GetPictureProc = delegate* unmanaged[Stdcall]<sbyte*, int, uint, nint*, nint*, void*, int, int>;
using unsafe GetArchiveInfoProc = delegate* unmanaged[Stdcall]<sbyte*, int, uint, nint*, int>;
using unsafe GetFileInfoProc = delegate* unmanaged[Stdcall]<sbyte*, int, sbyte*, uint, SpiMngx.SPI.fileInfo*, int>;
using unsafe GetFileProc = delegate* unmanaged[Stdcall]<sbyte*, int, sbyte*, uint, void*, int, int>;
using unsafe ConfigurationDlgProc = delegate* unmanaged[Stdcall]<void*, int, int>;

namespace SpiMngx
{
	public sealed partial class LocalStream
	{
		/// <summary>
		/// Copies at most the bytes left between m_position and m_length and advances by that
		/// count. At the end it returns 0, which ends loops such as Stream.CopyTo. Example: length
		/// 4, position 3, count 8 gives n = 1.
		/// </summary>
		public override unsafe int Read(byte[] buffer, int offset, int count)
		{
			Int32 n = Math.Min(count, m_length - m_position);
			Marshal.Copy(new IntPtr((Byte*)m_data + m_position), buffer, offset, n);
			m_position += n;
			return n;
		}
	}

	public sealed partial class FileInfoCollection
	{
		/// <summary>
		/// Unlocks and frees the block the collection holds, then nulls the field so a second call
		/// does nothing.
		/// </summary>
		private unsafe void InternalDispose()
		{
			if (m_hInfo != null)
			{
				Module.LocalUnlock(m_hInfo);
				Module.LocalFree(m_hInfo);
				m_hInfo = null;
			}
		}
	}

	public partial class SusiePlugin
	{
		/// <summary>
		/// Export addresses cached by Load; each is null before Load and when the DLL lacks that
		/// export.
		/// </summary>
		internal unsafe void* lpGetPluginInfo, lpIsSupported, lpGetPictureInfo, lpGetPicture, lpGetPreview, lpGetArchiveInfo, lpGetFileInfo, lpGetFile;

		internal unsafe delegate T HeaderQuery<T>(SByte* fileName, void* buffer);

		private protected SusiePlugin()
		{
		}

		/// <summary>
		/// Hands the first 2 KB of the file from offset, zero past its end, and the ANSI file name to query.
		/// </summary>
		internal static unsafe T QueryHeader<T>(String fileName, Int32 offset, HeaderQuery<T> query)
		{
			// A new array is all zeros, so when the file ends before offset plus 2048, the bytes
			// past what Read returns stay zero.
			Byte[] buffer = new Byte[2048];
			using (FileStream stream = File.OpenRead(fileName))
			{
				stream.Position = offset;
				stream.Read(buffer, 0, buffer.Length);
			}
			SPI.String2A name;
			Module.InitString2A(&name, fileName);
			try
			{
				fixed (Byte* p = buffer)
					return query(Module.GetString2A(&name), p);
			}
			finally
			{
				Module.FreeString2A(&name);
			}
		}

		public unsafe SpiVer Load()
		{
			SPI.String2A name;
			Module.InitString2A(&name, mSpiName);
			mhSpi = Module.LoadLibraryA(Module.GetString2A(&name));
			Module.FreeString2A(&name);
			if (mhSpi == null)
				return SpiVer.Invalid;
			lpGetPluginInfo = Module.GetProcAddress(mhSpi, "GetPluginInfo");
			lpIsSupported = Module.GetProcAddress(mhSpi, "IsSupported");
			lpGetPictureInfo = Module.GetProcAddress(mhSpi, "GetPictureInfo");
			lpGetPicture = Module.GetProcAddress(mhSpi, "GetPicture");
			lpGetPreview = Module.GetProcAddress(mhSpi, "GetPreview");
			lpGetArchiveInfo = Module.GetProcAddress(mhSpi, "GetArchiveInfo");
			lpGetFileInfo = Module.GetProcAddress(mhSpi, "GetFileInfo");
			lpGetFile = Module.GetProcAddress(mhSpi, "GetFile");
			// Info 0 is the API version. Its first four bytes are read as one Int32 and compared
			// with the two SpiVer values. A return below 4 leaves spiVer Invalid.
			SByte* ver = stackalloc SByte[8];
			SpiVer spiVer = SpiVer.Invalid;
			if (lpGetPluginInfo != null && ((GetPluginInfoProc)lpGetPluginInfo)(0, ver, 8) >= 4)
				spiVer = (SpiVer)(*(Int32*)ver);
			// A missing GetPluginInfo export lands here too, since spiVer then stays Invalid.
			if (spiVer != SpiVer.Ver00IN && spiVer != SpiVer.Ver00AM)
			{
				Free();
				return SpiVer.Invalid;
			}
			return spiVer;
		}

		public unsafe String GetPluginInfo(Int32 infoNo)
		{
			ThrowIfInvalid(lpGetPluginInfo);
			SByte* buf = stackalloc SByte[1024];
			// The plug-in returns how many bytes it wrote; 0 means there is no such info number
			// and becomes null. SpiManager reads format pairs this way.
			Int32 length = ((GetPluginInfoProc)lpGetPluginInfo)(infoNo, buf, 1024);
			return length > 0 ? new String(buf, 0, length) : null;
		}

		public unsafe Boolean IsSupported(String fileName, Int32 offset)
		{
			return QueryHeader(fileName, offset, IsSupportedEx);
		}

		internal unsafe Boolean IsSupportedEx(SByte* fileName, void* buffer)
		{
			ThrowIfInvalid(lpIsSupported);
			return ((IsSupportedProc)lpIsSupported)(fileName, buffer) != 0;
		}

		public unsafe void ConfigurationDlg(IntPtr parent, Int32 fnc)
		{
			// Unlike the other exports, ConfigurationDlg is looked up on each call. With no
			// library loaded, func stays null and meets the same check as a missing export.
			void* func = mhSpi == null ? null : Module.GetProcAddress(mhSpi, "ConfigurationDlg");
			ThrowIfInvalid(func);
			ThrowIfError(((ConfigurationDlgProc)func)(parent.ToPointer(), fnc));
		}
	}

	public partial class ImagePlugin
	{
		public unsafe void GetPictureInfo(String path, Int32 offset, ref PictureInfo pictInfo)
		{
			ThrowIfInvalid(lpGetPictureInfo);
			SPI.String2A name;
			Module.InitString2A(&name, path);
			try
			{
				fixed (PictureInfo* info = &pictInfo)
					ThrowIfError(((GetPictureInfoProc)lpGetPictureInfo)(Module.GetString2A(&name), offset, 0, info));
			}
			finally
			{
				Module.FreeString2A(&name);
			}
		}

		public unsafe String GetPictureText(String path, Int32 offset)
		{
			PictureInfo info = new PictureInfo();
			GetPictureInfo(path, offset, ref info);
			if (info.hInfo == IntPtr.Zero)
				return null;
			// The text block is locked only long enough to copy it out as ANSI, then unlocked and
			// freed, so the caller owns just the managed string.
			String text = Marshal.PtrToStringAnsi(new IntPtr(Module.LocalLock(info.hInfo.ToPointer())));
			Module.LocalUnlock(info.hInfo.ToPointer());
			Module.LocalFree(info.hInfo.ToPointer());
			return text;
		}

		public unsafe LocalStream GetPicture(String path, Int32 offset, out BitmapInfo info)
		{
			return GetPictureEx(lpGetPicture, path, offset, out info);
		}

		public unsafe LocalStream GetPreview(String path, Int32 offset, out BitmapInfo info)
		{
			return GetPictureEx(lpGetPreview, path, offset, out info);
		}

		public unsafe Image GetPicture(String path, Int32 offset)
		{
			return CreateImage(lpGetPicture, path, offset);
		}

		public unsafe Image GetPreview(String path, Int32 offset)
		{
			return CreateImage(lpGetPreview, path, offset);
		}

		public void SavePicture(String srcPath, Int32 offset, String destPath, ImageFormat format)
		{
			using (Image image = GetPicture(srcPath, offset))
				image.Save(destPath, format);
		}

		/// <summary>
		/// Calls GetPicture or GetPreview: the bits as the stream, the header and palette as info.
		/// </summary>
		private unsafe LocalStream GetPictureEx(void* func, String path, Int32 offset, out BitmapInfo info)
		{
			ThrowIfInvalid(func);
			SPI.LocalHeap hBInfo, hBm;
			Module.InitLocalHeap(&hBInfo);
			Module.InitLocalHeap(&hBm);
			SPI.String2A name;
			Module.InitString2A(&name, path);
			try
			{
				// Flag 0 reads from the named file; the last two arguments pass no progress
				// callback and 0 as its data.
				ThrowIfError(((GetPictureProc)func)(Module.GetString2A(&name), offset, 0, &hBInfo.hLocal, &hBm.hLocal, null, 0));
				tagBITMAPINFOHEADER* bmih = (tagBITMAPINFOHEADER*)Module.LockLocalHeap(&hBInfo);
				// Only formats of 8 bits or fewer carry a palette, whose size is added to biSize
				// to give the info stream's length.
				UInt32 palette = bmih->biBitCount <= 8 ? Module.GetPaletteSize(bmih) : 0;
				info = new BitmapInfo(new LocalStream((void*)hBInfo.hLocal, (Int32)(bmih->biSize + palette)));
				// Clearing each handle as soon as a LocalStream holds it hands the block over, and
				// the finally block then sees 0 for it. A failure before that point leaves both
				// handles set there.
				hBInfo.hLocal = 0;
				LocalStream bits = new LocalStream((void*)hBm.hLocal, (Int32)Module.GetImageSize(bmih));
				hBm.hLocal = 0;
				return bits;
			}
			finally
			{
				Module.FreeString2A(&name);
				Module.FreeLocalHeap(&hBInfo);
				Module.FreeLocalHeap(&hBm);
			}
		}

		/// <summary>
		/// Copies the bottom-up DIB into a Bitmap, top row first, and frees the plug-in's blocks.
		/// </summary>
		private unsafe Image CreateImage(void* func, String path, Int32 offset)
		{
			BitmapInfo info;
			using (LocalStream bits = GetPictureEx(func, path, offset, out info))
			using (info)
			{
				tagBITMAPINFOHEADER* bmih = (tagBITMAPINFOHEADER*)info.Stream.GetPointer();
				Int32 width = bmih->biWidth, height = bmih->biHeight, stride = (Int32)Module.GetStride(bmih);
				Bitmap bitmap = new Bitmap(width, height, GetPixelFormat(bmih));
				Color[] colors = info.Palette;
				if (colors != null)
				{
					// Bitmap.Palette returns a copy, so the entries are edited on it and assigned
					// back. Only as many entries as both arrays hold are copied.
					ColorPalette palette = bitmap.Palette;
					for (Int32 i = 0; i < colors.Length && i < palette.Entries.Length; ++i)
						palette.Entries[i] = colors[i];
					bitmap.Palette = palette;
				}
				BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
				// DIB rows run bottom-up, so bitmap row y takes source row height - 1 - y.
				// Example: a 2 by 2 8-bit picture with stride 4 reads row 0 from byte 4 and row 1
				// from byte 0.
				for (Int32 y = 0; y < height; ++y)
					Buffer.MemoryCopy((Byte*)bits.GetPointer() + (height - 1 - y) * stride, (Byte*)data.Scan0 + y * data.Stride, data.Stride, stride);
				bitmap.UnlockBits(data);
				return bitmap;
			}
		}
	}

	public partial class ArchivePlugin
	{
		public unsafe FileInfoCollection GetArchiveInfo(String path, Int32 offset)
		{
			ThrowIfInvalid(lpGetArchiveInfo);
			SPI.LocalHeap hInfo;
			Module.InitLocalHeap(&hInfo);
			SPI.String2A name;
			Module.InitString2A(&name, path);
			try
			{
				ThrowIfError(((GetArchiveInfoProc)lpGetArchiveInfo)(Module.GetString2A(&name), offset, 0, &hInfo.hLocal));
				FileInfoCollection files = new FileInfoCollection();
				// The collection is given the plug-in's block, and the cleared handle keeps it out
				// of the finally block; a failure before this leaves the handle set there.
				files.CopyFrom((void*)hInfo.hLocal);
				hInfo.hLocal = 0;
				return files;
			}
			finally
			{
				Module.FreeString2A(&name);
				Module.FreeLocalHeap(&hInfo);
			}
		}

		public unsafe FileInfo GetFileInfo(String path, Int32 offset, String fileName)
		{
			ThrowIfInvalid(lpGetFileInfo);
			FileInfo info = new FileInfo();
			SPI.String2A src, name;
			Module.InitString2A(&src, path);
			Module.InitString2A(&name, fileName);
			try
			{
				// The plug-in fills the fileInfo struct that info.GetFileInfo() points at, and
				// info is returned once ThrowIfError has accepted the code.
				ThrowIfError(((GetFileInfoProc)lpGetFileInfo)(Module.GetString2A(&src), offset, Module.GetString2A(&name), 0, info.GetFileInfo()));
				return info;
			}
			finally
			{
				Module.FreeString2A(&src);
				Module.FreeString2A(&name);
			}
		}

		/// <summary>
		/// Extracts the entry to memory (flag 0x100).
		/// </summary>
		public unsafe LocalStream GetFile(String path, FileInfo info)
		{
			ThrowIfInvalid(lpGetFile);
			SPI.LocalHeap hFile;
			Module.InitLocalHeap(&hFile);
			SPI.String2A name;
			Module.InitString2A(&name, path);
			try
			{
				// The entry's Position locates it in the archive. With the memory flag, the
				// plug-in stores a block handle through the dest pointer instead of writing a
				// file.
				ThrowIfError(((GetFileProc)lpGetFile)(Module.GetString2A(&name), info.Position, (SByte*)&hFile.hLocal, 0x100, null, 0));
				// The stream's length comes from info.FileSize, so info is expected to be the
				// entry's own FileInfo.
				LocalStream stream = new LocalStream((void*)hFile.hLocal, info.FileSize);
				hFile.hLocal = 0;
				return stream;
			}
			finally
			{
				Module.FreeString2A(&name);
				Module.FreeLocalHeap(&hFile);
			}
		}
	}
}
