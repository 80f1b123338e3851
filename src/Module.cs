/*
 * Declares native entry points from kernel32, ADVAPI32 and MSVCRT and builds small helpers on them
 * for the plug-in wrappers. SPI.LocalHeap keeps one local-memory handle in hLocal, which the Init,
 * Lock, Free and Reset helpers set, lock and release. The bitmap helpers derive palette, row and
 * image sizes from a BITMAPINFOHEADER, and the string helpers work on ANSI byte buffers. The two
 * Find methods walk a plug-in collection, loading plug-ins on demand until one accepts a file.
 */
using System;
using System.Runtime.InteropServices;

namespace SpiMngx
{
	/// <summary>
	/// All members are static and take raw pointers, so callers need unsafe code and must keep
	/// every pointer valid for the duration of the call.
	/// </summary>
	unsafe internal class Module
	{
		// DllImport 宣言:

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern void* LocalLock(void *p0);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern void* LocalFree(void *p0);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern void Sleep(UInt32 p0);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 InterlockedExchange(int *p0, Int32 p1);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern UInt32 GetCurrentThreadId();

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 lstrlenA(SByte *p0);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 LocalUnlock(void *p0);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern SByte* lstrcpyA(SByte *p0, SByte *p1);

		[DllImport("MSVCRT.dll", EntryPoint = "??2@YAPAXI@Z", CallingConvention = CallingConvention.Cdecl), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern void* @new(UInt32 p0);

		[DllImport("MSVCRT.dll", EntryPoint = "??3@YAXPAX@Z", CallingConvention = CallingConvention.Cdecl), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern void delete(void *p0);

		[DllImport("MSVCRT.dll", CallingConvention = CallingConvention.Cdecl), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern tm* localtime(Int32 *p0);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 FreeLibrary(HINSTANCE__ *p0);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 CloseHandle(void *p0);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 ReadFile(void *p0, void *p1, UInt32 p2, UInt32 *p3, _OVERLAPPED *p4);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern UInt32 SetFilePointer(void *p0, Int32 p1, Int32 *p2, UInt32 p3);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern void* CreateFileA(SByte *p0, UInt32 p1, UInt32 p2, _SECURITY_ATTRIBUTES *p3, UInt32 p4, UInt32 p5, void *p6);

		[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 RegCloseKey(HKEY__ * p0);

		[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 RegQueryValueExA(HKEY__ *p0, SByte *p1, UInt32 *p2, UInt32 *p3, Byte *p4, UInt32 *p5);

		[DllImport("ADVAPI32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 RegOpenKeyExA(HKEY__ *p0, SByte *p1, UInt32 p2, UInt32 p3, HKEY__ **p4);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern HINSTANCE__* LoadLibraryA(SByte *p0);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern void* GetProcAddress(HINSTANCE__ *p0, String p1);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 WriteFile(void *p0, void *p1, UInt32 p2, UInt32 *p3, _OVERLAPPED *p4);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern Int32 FindNextFileA(void *p0, _WIN32_FIND_DATAA *p1);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern void* FindFirstFileA(SByte *p0, _WIN32_FIND_DATAA *p1);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern SByte* lstrcatA(SByte *p0, SByte *p1);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern SByte* lstrcpynA(SByte *p0, SByte *p1, Int32 p2);

		[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi), System.Security.SuppressUnmanagedCodeSecurityAttribute]
		public static extern UInt32 GetSystemDirectoryA(SByte *p0, UInt32 p1);

		/// <summary>
		/// Marks the holder empty without freeing anything, so a handle already stored in hLocal
		/// would be lost; use it only on fresh storage.
		/// </summary>
		public static unsafe SPI.LocalHeap* InitLocalHeap(SPI.LocalHeap *heap)
		{
			heap->hLocal = 0;
			return heap;
		}
		/// <summary>
		/// Frees only when a handle is held and then zeroes hLocal, so a second call does nothing.
		/// </summary>
		public static unsafe void FreeLocalHeap(SPI.LocalHeap *heap)
		{
			void* hLocal = (void*)heap->hLocal;
			if (hLocal != null)
			{
				LocalFree(hLocal);
				heap->hLocal = 0;
			}
		}
		/// <summary>
		/// Returns null for an empty holder instead of passing a zero handle to LocalLock;
		/// otherwise returns LocalLock's pointer.
		/// </summary>
		public static unsafe void* LockLocalHeap(SPI.LocalHeap *heap)
		{
			void* hLocal = (void*)heap->hLocal;
			if (hLocal == null)
				return null;
			return LocalLock(hLocal);
		}
		/// <summary>
		/// Unlike FreeLocalHeap, it calls LocalFree without checking for zero first, then clears
		/// hLocal.
		/// </summary>
		public static unsafe void ResetLocalHeap(SPI.LocalHeap *heap)
		{
			LocalFree((void*)heap->hLocal);
			heap->hLocal = 0;
		}
		/// <summary>
		/// Returns the palette size in bytes at four bytes per entry: biClrUsed times four when
		/// set, otherwise a full table up to 8 bits per pixel and nothing above. Example: 8 bpp
		/// with biClrUsed 0 gives 4 &lt;&lt; 8 = 1024, 24 bpp gives 0, and biClrUsed 16 gives 64.
		/// </summary>
		public static unsafe UInt32 GetPaletteSize(tagBITMAPINFOHEADER *bmih)
		{
			UInt32 clrUsed = bmih->biClrUsed;
			UInt32 size;
			if (clrUsed != 0)
				size = clrUsed << 2;
			else
				size = bmih->biBitCount <= 8 ? (UInt32)(4 << bmih->biBitCount) : 0;
			return size;
		}
		/// <summary>
		/// Rounds one row's bits up to whole bytes, then up to a multiple of four. Example: width
		/// 10 at 24 bpp is 240 bits, (240 + 7) &gt;&gt; 3 = 30 bytes, and (30 + 3) &amp; ~3 = 32.
		/// </summary>
		public static unsafe UInt32 GetStride(tagBITMAPINFOHEADER *bmih)
		{
			return (UInt32)(((bmih->biBitCount * bmih->biWidth + 7 >> 3) + 3) & ~3);
		}
		/// <summary>
		/// Covers the pixel rows only, without header or palette. Example: stride 32 and height 5
		/// give 160 bytes.
		/// </summary>
		public static unsafe UInt32 GetImageSize(tagBITMAPINFOHEADER *bmih)
		{
			return GetStride(bmih) * (UInt32)bmih->biHeight;
		}
		/// <summary>
		/// Appends a backslash unless the string already ends in a forward slash or a backslash,
		/// and returns the resulting length. The buffer needs room for one more byte plus the
		/// terminator. An empty string is left alone and 0 is returned. Example: C:\spi of length 6
		/// becomes C:\spi\ and 7 is returned.
		/// </summary>
		public static unsafe Int32 AppendPathSeparator(sbyte *path)
		{
			Int32 length = lstrlenA(path);
			if (length > 0)
			{
				SByte last = *(path + length - 1);
				switch (last)
				{
					case (SByte)'/':
						break;
					case (SByte)'\\':
						break;
					default:
						*(path + length) = (SByte)'\\';
						++length;
						*(length + path) = 0;
						break;
				}
			}
			return length;
		}

		/// <summary>
		/// Copies rhs into unmanaged ANSI memory and stores that pointer in the first pointer-sized
		/// slot of str. GetString2A reads the same slot, and FreeString2A must release it.
		/// </summary>
		public static unsafe SPI.String2A* InitString2A(SPI.String2A* str, String rhs)
		{
			IntPtr buffer = Marshal.StringToHGlobalAnsi(rhs);
			*(IntPtr *)str = buffer;
			return str;
		}
		public static unsafe void FreeString2A(SPI.String2A *str)
		{
			IntPtr buffer = *(IntPtr *)str;
			Marshal.FreeHGlobal(buffer);
		}
		/// <summary>
		/// Returns the stored pointer without copying, so it is valid only until FreeString2A runs.
		/// </summary>
		public static unsafe SByte* GetString2A(SPI.String2A *str)
		{
			return *(SByte **)str;
		}
		/// <summary>
		/// Advances the enumerator and returns the first plug-in whose IsSupportedEx accepts
		/// fileName and buffer, or null when none does or the sequence is empty. A plug-in that is
		/// already loaded is tested as is and stays loaded if it refuses. One that is not loaded is
		/// loaded for the test and freed again if it refuses. A plug-in whose Load returns
		/// SpiVer.Invalid is skipped.
		/// </summary>
		public static unsafe ImagePlugin FindImagePlugin(System.Collections.IEnumerator enumerator, SByte *fileName, void* buffer)
		{
			if (enumerator.MoveNext())
			{
				ImagePlugin spi;
				do
				{
					spi = (ImagePlugin)enumerator.Current;
					if (spi.IsLoaded)
					{
						if (spi.IsSupportedEx(fileName, buffer))
							return spi;
					}
					else
					{
						if (spi.Load() != SpiVer.Invalid)
						{
							if (spi.IsSupportedEx(fileName, buffer))
								return spi;
							spi.Free();
						}
					}
				}
				while (enumerator.MoveNext());
			}
			return null;
		}
		/// <summary>
		/// Same search as FindImagePlugin, but each element is cast to ArchivePlugin, so any other
		/// element type throws InvalidCastException when it is reached.
		/// </summary>
		public static unsafe ArchivePlugin FindArchivePlugin(System.Collections.IEnumerator enumerator, SByte *fileName, void* buffer)
		{
			if (enumerator.MoveNext())
			{
				ArchivePlugin spi;
				do
				{
					spi = (ArchivePlugin)enumerator.Current;
					if (spi.IsLoaded)
					{
						if (spi.IsSupportedEx(fileName, buffer))
							return spi;
					}
					else
					{
						if (spi.Load() != SpiVer.Invalid)
						{
							if (spi.IsSupportedEx(fileName, buffer))
								return spi;
							spi.Free();
						}
					}
				}
				while (enumerator.MoveNext());
			}
			return null;
		}
	}
}
