/*
 * Lets a Video for Windows compressor's own configuration dialog edit a saved codec state, through
 * P/Invoke into msvfw32 and winmm. EditCodecData opens the compressor by FOURCC, loads the given
 * state, shows the dialog, then reads the state back, closing the handle in a finally block. The
 * FourCC helpers convert between the packed integer code and its four-character text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace AGKPal
{
	public static class Vfw
	{
		private const string VfwDll = "msvfw32.dll";
		private const string MMDll = "winmm.dll";
		const int ICERR_OK = 0;
		const int ICMF_CONFIGURE_QUERY = 1;
		const int ICMF_ABOUT_QUERY = 1;
		const int MMIO_TOUPPER = 0x00000010; // mmioStringToFOURCC

		[DllImport(VfwDll)]
		private static extern IntPtr ICOpen(int fccType, int fccHandler, ICMode wMode);

		[DllImport(VfwDll)]
		private static extern int ICClose(IntPtr hic);

		[DllImport(VfwDll)]
		private static extern int ICSendMessage(IntPtr hic, ICMsg msg, IntPtr dw1, IntPtr dw2);

		[DllImport(MMDll)]
		private static extern int mmioStringToFOURCC(string sz, int uFlags);



		//--------------------------------------------------
		// Interface


		//
		// Edit codec data
		//
		public static byte[] EditCodecData(int codec, byte[] codecData, Form parent)
		{
			string sCodec = FourCCToString(codec);
			// Both the type text vidc and the codec's own FOURCC text are uppercased by
			// MMIO_TOUPPER before the compressor is opened.
			IntPtr hic = ICOpen(mmioStringToFOURCC("vidc", MMIO_TOUPPER), mmioStringToFOURCC(sCodec, MMIO_TOUPPER), 0);
			try
			{
				// Set codec data if provided
				if (codecData != null)
				{
					unsafe
					{
						// The array is pinned so its address stays fixed while the codec reads the
						// state from it.
						fixed (byte* p = &codecData[0])
						{
							ICSetState(hic, new IntPtr(p), codecData.Length);
						}
					}
				}
				// Run configure dialog
				ICConfigure(hic, parent.Handle);

				// Get codec data just in case it was edited
				int size = ICGetStateSize(hic);
				// The state size comes from a request with a null buffer and size zero; a buffer
				// of that size is then filled by a second request.
				byte[] buf = new byte[size];
				unsafe
				{
					fixed (byte* p = &buf[0])
					{
						ICGetState(hic, new IntPtr(p), size);
					}
				}
				return buf;
			}
			finally
			{
				// Closing in finally releases the compressor even if the dialog or a state call
				// throws.
				ICClose(hic);
			}
		}


		//--------------------------------------------------
		// FourCC handling


		public static string FourCCToString(int fourcc)
		{
			// The lowest byte becomes the first character, so 0x64636261 gives abcd.
			StringBuilder sb = new StringBuilder(4);
			sb.Append((char)(fourcc & 0xff));
			fourcc>>=8;
			sb.Append((char)(fourcc & 0xff));
			fourcc>>=8;
			sb.Append((char)(fourcc & 0xff));
			fourcc>>=8;
			sb.Append((char)(fourcc & 0xff));
			return sb.ToString();
		}

		public static int StringToFourCC(string s)
		{
			// Flags of zero keep the case of the text as given.
			return mmioStringToFOURCC(s, 0);
		}
		


		//--------------------------------------------------
		// VfwWrapper


		private enum ICMode : uint
		{
			ICMODE_COMPRESS         = 0x00000001,
			ICMODE_DECOMPRESS		= 0x00000002,
			ICMODE_FASTDECOMPRESS	= 0x00000003,
			ICMODE_QUERY		    = 0x00000004,
			ICMODE_FASTCOMPRESS	    = 0x00000005,
			ICMODE_DRAW		        = 0x00000008,
		};

	
	
		private enum ICMsg : uint
		{
			DRV_USER	    = 0x4000,
			ICM_RESERVED	= 0x5000,
			ICM_GETSTATE	= 0x5000,		// Undocumented
			ICM_SETSTATE	= 0x5001,		// Undocumented
			ICM_GETINFO		= 0x5002,		// Undocumented
			ICM_CONFIGURE	= 0x5000+10,
			ICM_ABOUT		= 0x5000+11,
		};




		private static bool ICQueryConfigure(IntPtr hic)
		{
			// A window handle of -1 asks only whether a configure dialog exists, without showing
			// it.
			return ICSendMessage(hic, ICMsg.ICM_CONFIGURE, new IntPtr(-1), new IntPtr(ICMF_CONFIGURE_QUERY)) == ICERR_OK;
		}

		private static int ICConfigure(IntPtr hic, IntPtr hwnd)
		{
			return ICSendMessage(hic, ICMsg.ICM_CONFIGURE, hwnd, IntPtr.Zero);
		}

		private static int ICGetState(IntPtr hic, IntPtr buffer, int size)
		{
			return ICSendMessage(hic, ICMsg.ICM_GETSTATE, buffer, new IntPtr(size));
		}

		private static int ICGetStateSize(IntPtr hic)
		{
			return ICGetState(hic, IntPtr.Zero, 0);
		}

		private static int ICSetState(IntPtr hic, IntPtr buffer, int size)
		{
			return ICSendMessage(hic, ICMsg.ICM_SETSTATE, buffer, new IntPtr(size));
		}
	}
}
