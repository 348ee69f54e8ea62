/*
 * Changes ribbon command buttons found by ID (label, tooltip, macro and images read from a native
 * resource DLL) and can re-apply the current workspace. ReplaceToolbarRibbon queues each request
 * in m_RibbonData; if the ribbon palette set already exists it applies the queue at once,
 * otherwise it waits for RibbonPaletteSetCreated and the handler applies it then.
 * DoReplaceToolbarRibbon processes every queued entry and then clears the list, so a request is
 * applied at most once. Images are converted to WPF bitmaps, and pixels of RGB (192,192,192)
 * become transparent.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

using Autodesk.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Ribbon;

namespace AstCUIHandler
{
	/// <summary>
	/// One pending replacement request; a null or empty name, description or macro leaves that
	/// property unchanged, and images are replaced only when both bitmap names are given.
	/// </summary>
	internal class RibbonData
	{
		public string sRibbonButtonID;
		public string sResourceDllName;
		public string sNewSmallBitmap;
		public string sNewLargeBitmap;
		public string sNewName;
		public string sNewDescription;
		public string sNewCommandMacro;

		public RibbonData(
			string _sRibbonButtonID,
			string _sResourceDllName,
			string _sNewSmallBitmap,
			string _sNewLargeBitmap,
			string _sNewName,
			string _sNewDescription,
			string _sNewCommandMacro
		)
		{
			sRibbonButtonID = _sRibbonButtonID;
			sResourceDllName = _sResourceDllName;
			sNewSmallBitmap = _sNewSmallBitmap;
			sNewLargeBitmap = _sNewLargeBitmap;
			sNewName = _sNewName;
			sNewDescription = _sNewDescription;
			sNewCommandMacro = _sNewCommandMacro;
		}
	}

	[Guid("F0945D63-751B-4566-8E4D-8E889C412490"), ComVisible(true)]
	public class AstRibbonHandler : IAstRibbonHandler
	{
		#region Native Methods and constants
		/// <summary>
		/// Maps the module as a data file, so its resources can be read without running its code.
		/// </summary>
		const int LOAD_LIBRARY_AS_DATAFILE = 2;
		[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
		static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);
		[DllImport("kernel32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		static extern bool FreeLibrary(IntPtr hModule);
		#endregion

		/// <summary>
		/// Native entry point exported by acad.exe, receiving the expression as a byte array.
		/// </summary>
		[DllImport("acad.exe", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int ads_queueexpr([MarshalAs(UnmanagedType.LPArray)] byte[] command);

		/// <summary>
		/// Queue of pending RibbonData requests, filled by ReplaceToolbarRibbon and emptied by
		/// DoReplaceToolbarRibbon after each pass.
		/// </summary>
		private ArrayList m_RibbonData = new ArrayList();

		public AstRibbonHandler()
		{
		}

		/// <summary>
		/// The request is stored before the palette check, so a call that finds the ribbon also
		/// applies any earlier requests still queued.
		/// </summary>
		public void ReplaceToolbarRibbon(
			string sRibbonButtonID,
			string sResourceDllName,
			string sNewSmallBitmap,
			string sNewLargeBitmap,
			string sNewName,
			string sNewDescription,
			string sNewCommandMacro
		)
		{
			RibbonControl ribbonControl = null;
			RibbonPaletteSet ribbonPaletteSet = RibbonServices.RibbonPaletteSet;
			if (ribbonPaletteSet != null)
			{
				ribbonControl = ribbonPaletteSet.RibbonControl;
			}
			else
			{
				// The handler reads the queue only when it fires, so requests added before then
				// are included.
				RibbonServices.RibbonPaletteSetCreated += new EventHandler(RibbonServices_RibbonPaletteSetCreated);
			}

			// save the data, it might be used later if the palette set 
			// gets created
			RibbonData ribbonData = new RibbonData(
				sRibbonButtonID,
				sResourceDllName,
				sNewSmallBitmap,
				sNewLargeBitmap,
				sNewName,
				sNewDescription,
				sNewCommandMacro
			);
			m_RibbonData.Add(ribbonData);

			if (ribbonControl == null)
			{
				// The request stays queued until the palette set is created.
				return;
			}

			DoReplaceToolbarRibbon(ribbonControl);
		}

		/// <summary>
		/// Unsubscribes first so this handler runs for one creation only, then reads the palette
		/// set from RibbonServices rather than from sender.
		/// </summary>
		private void RibbonServices_RibbonPaletteSetCreated(object sender, EventArgs e)
		{
			// unsubscribe
			RibbonServices.RibbonPaletteSetCreated -= new EventHandler(RibbonServices_RibbonPaletteSetCreated);
			RibbonControl ribbonControl = null;

			RibbonPaletteSet ribbonPaletteSet = RibbonServices.RibbonPaletteSet;
			if (ribbonPaletteSet != null)
			{
				ribbonControl = ribbonPaletteSet.RibbonControl;
			}
			if (ribbonControl == null)
			{
				return;
			}
			// do the job with our local copies of data (stored by the caller)
			DoReplaceToolbarRibbon(ribbonControl);
		}

		/// <summary>
		/// Items not found, or found but not RibbonCommandButton, are skipped silently; an
		/// exception abandons the remaining entries, yet the list is still cleared.
		/// </summary>
		public void DoReplaceToolbarRibbon(RibbonControl ribbonControl)
		{
			if (ribbonControl == null)
			{
				return;
			}

			try
			{
				RibbonPanel ribbonPanel;
				RibbonTab ribbonTab;

				foreach (RibbonData ribbonData in m_RibbonData)
				{
					RibbonItem ribbonItem = ribbonControl.FindItem(ribbonData.sRibbonButtonID, true, out ribbonPanel, out ribbonTab);
					if ((ribbonItem != null) && (ribbonItem is RibbonCommandButton))
					{
						// update name and description
						if (!String.IsNullOrEmpty(ribbonData.sNewName))
						{
							ribbonItem.Text = ribbonData.sNewName;
						}
						if (!String.IsNullOrEmpty(ribbonData.sNewDescription))
						{
							ribbonItem.ToolTip = ribbonData.sNewDescription;
						}
						// The layout is refreshed right after the text and tooltip change, before
						// the macro and images are set.
						ribbonControl.UpdateLayout();
						// update command
						if (!String.IsNullOrEmpty(ribbonData.sNewCommandMacro))
						{
							((RibbonCommandButton)ribbonItem).Macro = ribbonData.sNewCommandMacro;
						}

						// update the bitmaps
						if (!String.IsNullOrEmpty(ribbonData.sNewSmallBitmap) && !String.IsNullOrEmpty(ribbonData.sNewLargeBitmap))
						{
							// load the resource dll
							IntPtr nativeLibrary = LoadLibraryEx(
								ribbonData.sResourceDllName, 
								IntPtr.Zero, 
								LOAD_LIBRARY_AS_DATAFILE
							);

							try
							{
								// get the small and large images
								BitmapSource smallImage = ConvertBitmap(
									System.Drawing.Bitmap.FromResource(
										nativeLibrary,
										ribbonData.sNewSmallBitmap		
									)
								);
								// The bitmap names are resource names inside the DLL; a missing
								// one throws and the inner catch skips both images.
								BitmapSource largeImage = ConvertBitmap(
									System.Drawing.Bitmap.FromResource(
										nativeLibrary,
										ribbonData.sNewLargeBitmap		
									)
								);
								// Image and LargeImage are assigned together, so this entry never
								// changes one without the other.
								if ((smallImage != null) && (largeImage != null))
								{
									// Replace ribbon buttons
									ribbonItem.Image = smallImage;
									ribbonItem.LargeImage = largeImage;
								}
							}
							catch (Exception)
							{
							}
							// try to free the resources even if the 
							// try block failed.
							FreeLibrary(nativeLibrary);
						}
					}
				}
			}
			catch (Exception)
			{
			}

			// Runs after success or a caught failure, so failed entries are not retried on the
			// next pass.
			m_RibbonData.Clear();
		}

		/// <summary>
		/// Round-trips through an in-memory BMP to get a WPF BitmapImage; the GDI+ bitmap passed in
		/// is disposed here and must not be reused by the caller.
		/// </summary>
		private static BitmapSource ConvertBitmap(System.Drawing.Bitmap dImg)
		{
			MemoryStream memoryBitmap = new MemoryStream();
			dImg.Save(memoryBitmap, ImageFormat.Bmp);
			dImg.Dispose();

			BitmapImage bitmapImage = new BitmapImage();
			bitmapImage.BeginInit();
			bitmapImage.StreamSource = new MemoryStream(memoryBitmap.ToArray());
			bitmapImage.EndInit();

			return MakeTransparentBitmap(bitmapImage, System.Drawing.Color.FromArgb(192, 192, 192));
		}

		/// <summary>
		/// After conversion to Bgra32 each pixel is 4 bytes ordered blue, green, red, alpha; a
		/// 16-pixel-wide image has 16*32/8 = 64 bytes per row, so a 16x16 image fills 1024 bytes.
		/// </summary>
		private static BitmapSource MakeTransparentBitmap(BitmapSource sourceImage, System.Drawing.Color transparentColor)
		{
			if (sourceImage.Format != PixelFormats.Bgra32)
			{
				sourceImage = new FormatConvertedBitmap(sourceImage, PixelFormats.Bgra32, null, 0);
			}

			int bytesInOneRow = sourceImage.PixelWidth * sourceImage.Format.BitsPerPixel / 8;
			byte[] pixelByteArray = new byte[sourceImage.PixelHeight * bytesInOneRow];
			sourceImage.CopyPixels(pixelByteArray, bytesInOneRow, 0);

			byte transparentRedComponent = transparentColor.R;
			byte transparentGreenComponent = transparentColor.G;
			byte transparentBlueComponent = transparentColor.B;

			// Steps one pixel (4 bytes) at a time; only exact RGB matches get alpha 0, and the
			// alpha of transparentColor is ignored.
			for (int byteIndex = 0; byteIndex < (sourceImage.PixelHeight * bytesInOneRow); byteIndex += (sourceImage.Format.BitsPerPixel / 8))
			{
				if (pixelByteArray[byteIndex] == transparentBlueComponent && pixelByteArray[byteIndex + 1] == transparentGreenComponent && pixelByteArray[byteIndex + 2] == transparentRedComponent)
				{
					pixelByteArray[byteIndex + 3] = 0;
				}
			}

			// Builds a new Bgra32 bitmap with the source size and DPI from the edited pixels.
			return BitmapSource.Create(sourceImage.PixelWidth, sourceImage.PixelHeight, sourceImage.DpiX, sourceImage.DpiY, PixelFormats.Bgra32, sourceImage.Palette, pixelByteArray, bytesInOneRow);
		}

		/// <summary>
		/// Sets WSCURRENT to the name it already holds by queuing a command expression; any failure
		/// is swallowed.
		/// </summary>
		public void RefreshCurrentWorkspace()
		{
			try
			{
				// get the name of the current workspace and set it
				string currentWorkspace = (string)Application.GetSystemVariable("WSCURRENT");
				// Backslashes and quotes are escaped so the name fits inside the quoted string in
				// the expression, e.g. My "WS" becomes My \"WS\"; a null name becomes empty.
				string escapedWorkspace = (currentWorkspace ?? String.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
				// The expression is sent as UTF-16 bytes, ended by a NUL character, to the native
				// queue call.
				UnicodeEncoding uc = new UnicodeEncoding();
				ads_queueexpr(uc.GetBytes("(Command \"WSCURRENT\"  \"" + escapedWorkspace + "\")\0"));
			}
			catch (Exception)
			{
			}
		}
	}
}
