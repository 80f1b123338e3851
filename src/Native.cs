using System;
using System.Runtime.InteropServices;

namespace SpiMngx
{
	// Native types that the imports and helpers name; handle types stay empty.

	internal struct HINSTANCE__ { }
	internal struct HKEY__ { }
	internal struct _OVERLAPPED { }
	internal struct _SECURITY_ATTRIBUTES { }
	internal struct _WIN32_FIND_DATAA { }

	// The C runtime's struct tm, as far as FileInfo.TimeStamp reads it.
	internal struct tm
	{
		public Int32 tm_sec, tm_min, tm_hour, tm_mday, tm_mon, tm_year;
	}

	internal struct tagBITMAPINFOHEADER
	{
		public UInt32 biSize;
		public Int32 biWidth, biHeight;
		public UInt16 biPlanes, biBitCount;
		public UInt32 biCompression, biSizeImage;
		public Int32 biXPelsPerMeter, biYPelsPerMeter;
		public UInt32 biClrUsed, biClrImportant;
	}

	// The palette follows bmiHeader; BitmapInfo.Palette reads it from there.
	internal struct tagBITMAPINFO
	{
		public tagBITMAPINFOHEADER bmiHeader;
	}
}

namespace SpiMngx.SPI
{
	// A block that a plug-in allocates (HLOCAL).
	internal struct LocalHeap
	{
		public nint hLocal;
	}

	// An ANSI copy of a String, made by Module.InitString2A.
	internal unsafe struct String2A
	{
		public SByte* str;
	}

	// Susie's fileInfo, 428 bytes.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct fileInfo
	{
		public fixed SByte method[8];
		public Int32 position, compsize, filesize, timestamp;
		public fixed SByte path[200];
		public fixed SByte filename[200];
		public Int32 crc;
	}
}
