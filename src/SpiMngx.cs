/*
 * Wraps plug-in DLLs for managed callers: SusiePlugin holds the library handle and eight function
 * pointers, and ImagePlugin and ArchivePlugin add overloads that forward with 0 as the second
 * argument. Plug-in data lives in local-memory blocks. LocalStream reads one block as a read-only
 * stream, BitmapInfo reads a BITMAPINFO at the start of a stream, and FileInfoCollection wraps
 * each record of a locked array in a FileInfo that points into it. ThrowIfError and ThrowIfInvalid
 * turn non-zero codes and null function pointers into SpiException.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace SpiMngx
{
	/// <summary>
	/// LocalStream, Stream の派生クラス。
	/// </summary>
	public sealed partial class LocalStream : Stream
	{
		public override bool CanRead
		{
			get
			{
				return true;
			}
		}
		public override bool CanWrite
		{
			get
			{
				return false;
			}
		}
		public override bool CanSeek
		{
			get
			{
				return true;
			}
		}
		public override long Length
		{
			get
			{
				return m_length;
			}
		}
		public override long Position
		{
			get
			{
				return m_position;
			}
			set
			{
				this.Seek(value, SeekOrigin.Begin);
			}
		}
		/// <summary>
		/// InternalClose clears the handle after freeing it, so closing twice frees only once.
		/// </summary>
		public override void Close()
		{
			InternalClose();
			GC.SuppressFinalize(this);
		}
		public override void Flush()
		{
		}
		public override unsafe int ReadByte()
		{
			if (m_position < m_length)
			{
				Byte value = *((Byte*)m_data + m_position);
				++m_position;
				return value;
			}
			return -1;
		}
		/// <summary>
		/// Accepts only offsets that fit in 32 bits and targets within 0..Length; anything else
		/// throws IOException. Any origin other than Begin or End counts from the current position.
		/// Example: with Length 100 and Position 40, Seek(-10, Current) gives 30, Seek(0, End)
		/// gives 100, and Seek(1, End) throws.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			Int32 pos = (Int32)offset;
			if (pos != offset)
				throw new IOException();
			switch (origin)
			{
				case SeekOrigin.Begin:
					break;
				default:
					pos += m_position;
					break;
				case SeekOrigin.End:
					pos += m_length;
					break;
			}
			if (pos < 0 || pos > m_length)
				throw new IOException();
			m_position = pos;
			return m_position;
		}
		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}
		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
		public unsafe IntPtr GetPointer()
		{
			return new IntPtr(m_data);
		}
		/// <summary>
		/// The stream takes over the handle, locks it through Attach, and frees it on Close.
		/// </summary>
		internal unsafe LocalStream(void* hLocal, Int32 length)
		{
			m_position = 0;
			Attach(new IntPtr(hLocal), length);
		}
		/// <summary>
		/// Locks the handle and keeps both the handle and the data pointer; it leaves the position
		/// as it is, which is why the constructor zeroes it first.
		/// </summary>
		internal unsafe IntPtr Attach(IntPtr hLocal, Int32 length)
		{
			m_hLocal = hLocal.ToPointer();
			m_data = Module.LocalLock(m_hLocal);
			m_length = length;
			return new IntPtr(m_data);
		}
		/// <summary>
		/// Clears the handle before unlocking it, so a later Close will not free the block and the
		/// returned handle becomes the caller's.
		/// </summary>
		public unsafe IntPtr Detach()
		{
			void *hLocal = m_hLocal;
			m_hLocal = null;
			if (hLocal != null)
				Module.LocalUnlock(hLocal);
			return new IntPtr(hLocal);
		}
		private unsafe void InternalClose()
		{
			if (m_hLocal != null)
			{
				Module.LocalFree(m_hLocal);
				m_hLocal = null;
			}
		}
		private Int32 m_position;
		private Int32 m_length;
		private unsafe void *m_hLocal;
		private unsafe void *m_data;
	}

	/// <summary>
	/// SpiException.
	/// </summary>
	public class SpiException : ApplicationException
	{
		public SpiException(Int32 code)
		{
			m_code = code;
		}
		public Int32 ErrorCode
		{
			get
			{
				return m_code;
			}
		}
		/// <summary>
		/// Plug-in result codes: AllRight is the only value ThrowIfError lets through, and
		/// ThrowIfInvalid raises NoFunction for a missing export.
		/// </summary>
		public const int NoFunction = -1;
		public const int AllRight = 0;
		public const int Abort = 1;
		public const int NotSupport = 2;
		public const int OutOfOrder = 3;
		public const int NoMemory = 4;
		public const int MemoryError = 5;
		public const int FileReadError = 6;
		public const int WindowError = 7;
		public const int OtherError = 8;
		public const int FileWriteError = 9;
		public const int EndOfFile = 10;
		private Int32 m_code;
	}

	/// <summary>
	/// PictureInfo struct.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PictureInfo
	{
		public Int32 left, top; // 画像を展開する位置（画像左上から何画素目から表示するか）
		public Int32 width, height; // 画像の幅高さ。
		public Int16 x_density, y_density;
		public Int16 colorDepth;
		/// <summary>
		/// With Pack = 1 the fields above take 4 × 4 + 3 × 2 = 22 bytes with no padding, so hInfo
		/// starts at offset 22.
		/// </summary>
		public IntPtr hInfo; // 情報なしは0
	}

	/// <summary>
	/// FileInfo class.
	/// </summary>
	public sealed class FileInfo
	{
		private unsafe SPI.fileInfo* m_info;
		private Boolean m_bManaged;

		unsafe internal SPI.fileInfo* GetFileInfo()
		{
			return m_info;
		}

		public unsafe FileInfo()
		{
			m_info = (SPI.fileInfo*)Module.@new((UInt32)sizeof(SPI.fileInfo));
			m_bManaged = true;
		}
		unsafe internal FileInfo(SPI.fileInfo *info)
		{
			m_info = info;
			m_bManaged = false;
		}
		/// <summary>
		/// The string properties read the record's byte fields as ANSI text up to the first zero
		/// byte.
		/// </summary>
		public unsafe String FileName
		{
			get
			{
				return Marshal.PtrToStringAnsi((IntPtr)m_info->filename);
			}
		}
		public unsafe String Path
		{
			get
			{
				return Marshal.PtrToStringAnsi((IntPtr)m_info->path);
			}
		}
		public unsafe String Method
		{
			get
			{
				return Marshal.PtrToStringAnsi((IntPtr)m_info->method);
			}
		}
		public unsafe Int32 FileSize
		{
			get
			{
				return m_info->filesize;
			}
		}
		public unsafe Int32 CompSize
		{
			get
			{
				return m_info->compsize;
			}
		}
		public unsafe Int32 Position
		{
			get
			{
				return m_info->position;
			}
		}
		public unsafe Int32 CRC
		{
			get
			{
				return m_info->crc;
			}
		}
		/// <summary>
		/// A zero timestamp yields DateTime(0). Otherwise localtime fills a shared tm buffer, which
		/// is read at once. tm_year counts from 1900, so 1900 is added unless the value already
		/// exceeds 1900, and tm_mon is zero-based, hence the + 1.
		/// </summary>
		public unsafe DateTime TimeStamp
		{
			get
			{
				if (m_info->timestamp != 0)
				{
					tm *t = Module.localtime(&m_info->timestamp);
					return new DateTime(t->tm_year > 1900 ? t->tm_year : t->tm_year+1900, t->tm_mon + 1, t->tm_mday, t->tm_hour, t->tm_min, t->tm_sec);
				}
				return new DateTime(0);
			}
		}
	}

	/// <summary>
	/// ArrayList から派生した FileInfo のコレクション。
	/// </summary>
	public sealed partial class FileInfoCollection : ArrayList, IDisposable
	{
		/// <summary>
		/// Locks hInfo and wraps each record in place, stopping at the first record whose method
		/// starts with a zero byte; that record is not added. Items point into the block and stay
		/// valid only while it does. If LocalLock fails, the method returns false without keeping
		/// the handle. Example: three records followed by a terminator give three items.
		/// </summary>
		unsafe internal Boolean CopyFrom(void* hInfo)
		{
			SPI.fileInfo* p = (SPI.fileInfo*)Module.LocalLock(hInfo);
			if (p == null) return false;
			m_hInfo = hInfo;
			if (p->method[0] != 0)
			{
				do
				{
					FileInfo info = new FileInfo(p);
					Add(info);
					++p;
				}
				while (p->method[0] != 0);
			}
			return true;
		}
		public unsafe FileInfoCollection()
		{
			m_hInfo = null;
		}
		public void Dispose()
		{
			InternalDispose();
			GC.SuppressFinalize(this);
		}

		// Indexer 宣言:

		[System.Runtime.CompilerServices.IndexerName("FileInfoItem")]
		public FileInfo this[int index]
		{
			get
			{
				// The typed indexer is published as FileInfoItem beside ArrayList's Item; the cast
				// throws InvalidCastException for any non-FileInfo added through the base list.
				return (FileInfo)(base[index]);
			}
			set
			{
				base[index] = value;
			}
		}
		
		unsafe void *m_hInfo;
}

	/// <summary>
	/// BitmapInfo.
	/// </summary>
	public sealed class BitmapInfo : IDisposable
	{
		/// <summary>
		/// Closing the stream frees the block that m_bmi points into, so no property may be read
		/// after Dispose.
		/// </summary>
		private void InternalDispose()
		{
			m_stream.Close();
		}
		public void Dispose()
		{
			InternalDispose();
			GC.SuppressFinalize(this);
		}
		public unsafe Int32 Width
		{
			get
			{
				return m_bmi->bmiHeader.biWidth;
			}
		}
		public unsafe Int32 Height
		{
			get
			{
				return m_bmi->bmiHeader.biHeight;
			}
		}
		public unsafe Int32 XPelsPerMeter
		{
			get
			{
				return m_bmi->bmiHeader.biXPelsPerMeter;
			}
		}
		public unsafe Int32 YPelsPerMeter
		{
			get
			{
				return m_bmi->bmiHeader.biYPelsPerMeter;
			}
		}
		public unsafe UInt16 BitCount
		{
			get
			{
				return m_bmi->bmiHeader.biBitCount;
			}
		}
		public unsafe UInt16 Planes
		{
			get
			{
				return m_bmi->bmiHeader.biPlanes;
			}
		}
		public unsafe UInt32 Compression
		{
			get
			{
				return m_bmi->bmiHeader.biCompression;
			}
		}
		public unsafe UInt32 ClrImportant
		{
			get
			{
				return m_bmi->bmiHeader.biClrImportant;
			}
		}
		public unsafe UInt32 ClrUsed
		{
			get
			{
				return m_bmi->bmiHeader.biClrUsed;
			}
		}
		public unsafe Color[] Palette
		{
			get
			{
				// Returns null above 8 bits per pixel. The count is biClrUsed unless that is 0 or
				// more than 1 << biBitCount, in which case the full table is used: 8 bpp gives 256
				// with biClrUsed 0 and 16 with biClrUsed 16.
				if (m_bmi->bmiHeader.biBitCount > 8)
					return null;
				UInt32 n = m_bmi->bmiHeader.biClrUsed;
				UInt32 maxColors = 1u << m_bmi->bmiHeader.biBitCount;
				if (n == 0 || n > maxColors)
					n = maxColors;
				Color[] colorList = new Color[n];
				// Entries follow the header directly. Blue, green, red and reserved bytes read on
				// little-endian memory as 0xXXRRGGBB, so FromArgb(int) gets the channels right and
				// the outer call sets alpha to 255.
				Int32 *pdst = (Int32*)(&m_bmi->bmiHeader + 1);
				for (UInt32 i = 0; i < n; ++i)
					colorList[i] = Color.FromArgb(255, Color.FromArgb(pdst[i]));
				return colorList;
			}
		}
		public LocalStream Stream
		{
			get
			{
				return m_stream;
			}
		}

		/// <summary>
		/// The stream's data must begin with a BITMAPINFO and stay attached while this object is
		/// used.
		/// </summary>
		internal unsafe BitmapInfo(LocalStream stream)
		{
			m_stream = stream;
			m_bmi = (tagBITMAPINFO*)stream.GetPointer();
		}

		private LocalStream m_stream;
		private unsafe tagBITMAPINFO *m_bmi;
}

	/// <summary>
	/// SusiePlugin のインターフェイスを実装した SusiePlugin クラス。。
	/// </summary>
	public partial class SusiePlugin : IDisposable
	{
		internal String mSpiName;
		internal unsafe HINSTANCE__* mhSpi;

		internal static unsafe void ThrowIfInvalid(void *func)
		{
			if (func == null)
				throw new SpiException(SpiException.NoFunction);
		}
		internal static void ThrowIfError(Int32 code)
		{
			if (code != SpiException.AllRight)
				throw new SpiException(code);
		}
		/// <summary>
		/// Resets the name and clears the handle and all eight function pointers; unloading a
		/// library is left to Free.
		/// </summary>
		internal unsafe void Init(String spiName)
		{
			mSpiName = spiName;
			mhSpi = null;
			lpGetPluginInfo = null;
			lpIsSupported = null;
			lpGetPictureInfo = null;
			lpGetPicture = null;
			lpGetPreview = null;
			lpGetArchiveInfo = null;
			lpGetFileInfo = null;
			lpGetFile = null;
		}
		private protected SusiePlugin(String spiName)
		{
			Init(spiName);
		}
		/// <summary>
		/// Moves the library handle out of spi and nulls it there, so spi's Free or Dispose no
		/// longer unloads the library. The copied function pointers stay usable while this object
		/// holds the handle.
		/// </summary>
		private protected unsafe SusiePlugin(SusiePlugin spi)
		{
			mSpiName = spi.mSpiName;
			mhSpi = spi.mhSpi;
			spi.mhSpi = null;
			lpGetPluginInfo = spi.lpGetPluginInfo;
			lpIsSupported = spi.lpIsSupported;
			lpGetArchiveInfo = spi.lpGetArchiveInfo;
			lpGetFile = spi.lpGetFile;
			lpGetFileInfo = spi.lpGetFileInfo;
			lpGetPicture = spi.lpGetPicture;
			lpGetPictureInfo = spi.lpGetPictureInfo;
			lpGetPreview = spi.lpGetPreview;
		}
		public virtual void Dispose()
		{
			Free();
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Unloads any current library before switching to spiPath, then returns the result of the
		/// parameterless Load.
		/// </summary>
		public SpiVer Load(String spiPath)
		{
			Free();
			mSpiName = spiPath;
			return this.Load();
		}
		/// <summary>
		/// Unloads once and clears the handle, so IsLoaded becomes false and repeated calls do
		/// nothing.
		/// </summary>
		public unsafe void Free()
		{
			if (mhSpi != null)
			{
				Module.FreeLibrary(mhSpi);
				mhSpi = null;
			}
		}
		public String SpiPath
		{
			get
			{
				return mSpiName;
			}
		}
		public unsafe Boolean IsLoaded
		{
			get
			{
				return mhSpi != null;
			}
		}
		public String Version
		{
			get
			{
				return GetPluginInfo(0);
			}
		}
		public String About
		{
			get
			{
				return GetPluginInfo(1);
			}
		}
		public Boolean IsSupported(String fileName)
		{
			return IsSupported(fileName, 0);
		}
		public void ConfigurationDlg()
		{
			ConfigurationDlg(IntPtr.Zero, 1);
		}
	}

	/// <summary>
	/// SusiePlugin のインターフェイスを実装した ImagePlugin クラス。。
	/// </summary>
	public partial class ImagePlugin : SusiePlugin, IDisposable
	{
		public ImagePlugin(String spiName) : base(spiName)
		{
		}
		public ImagePlugin()
		{
		}
		/// <summary>
		/// Only uncompressed data (biCompression 0) maps to a pixel format, and an unlisted depth
		/// such as 2 also gives Undefined. 16 bpp is taken as RGB555 and 32 bpp as ARGB.
		/// </summary>
		unsafe private protected PixelFormat GetPixelFormat(tagBITMAPINFOHEADER *bmih)
		{
			if (bmih->biCompression != 0)
				return PixelFormat.Undefined;
			PixelFormat pfm;
			switch (bmih->biBitCount)
			{
				case 1:
					pfm = PixelFormat.Format1bppIndexed;
					break;
				case 4:
					pfm = PixelFormat.Format4bppIndexed;
					break;
				case 8:
					pfm = PixelFormat.Format8bppIndexed;
					break;
				case 16:
					pfm = PixelFormat.Format16bppRgb555;
					break;
				case 24:
					pfm = PixelFormat.Format24bppRgb;
					break;
				case 32:
					pfm = PixelFormat.Format32bppArgb;
					break;
				default:
					pfm = PixelFormat.Undefined;
					break;
			}
			return pfm;
		}
		/// <summary>
		/// These overloads forward to the full versions with 0 as the second argument.
		/// </summary>
		public void SavePicture(String srcPath, String destPath, ImageFormat format)
		{
			SavePicture(srcPath, 0, destPath, format);
		}
		public String GetPictureText(String path)
		{
			return GetPictureText(path, 0);
		}
		public void GetPictureInfo(String path, ref PictureInfo pictInfo)
		{
			GetPictureInfo(path, 0, ref pictInfo);
		}
		public LocalStream GetPicture(String path, out BitmapInfo info)
		{
			return GetPicture(path, 0, out info);
		}
		public Image GetPicture(String path)
		{
			return GetPicture(path, 0);
		}
		public LocalStream GetPreview(String path, out BitmapInfo info)
		{
			return GetPreview(path, 0, out info);
		}
		public Image GetPreview(String path)
		{
			return GetPreview(path, 0);
		}
	}

	/// <summary>
	/// SusiePlugin のインターフェイスを実装した ArchivePlugin クラス。。
	/// </summary>
	public partial class ArchivePlugin : SusiePlugin, IDisposable
	{
		/// <summary>
		/// Takes over spi's loaded library and function pointers, leaving spi unloaded.
		/// </summary>
		internal ArchivePlugin(SusiePlugin spi) : base(spi)
		{
		}
		public ArchivePlugin(String spiName) : base(spiName)
		{
		}
		public ArchivePlugin()
		{
		}

		public FileInfoCollection GetArchiveInfo(String path)
		{
			return GetArchiveInfo(path, 0);
		}
		public FileInfo GetFileInfo(String path, String fileName)
		{
			return GetFileInfo(path, 0, fileName);
		}
	}
}
