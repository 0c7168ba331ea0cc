using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

using OpenCvSharp;
using tgplugins;

namespace tgopencvplugin {
	
	/// <summary>
	/// Base class for the OpenCV based image trackers. this takes care
	/// of enumerating the image devices, starting a processing thread
	/// and providing the data to the TriLib2 core application.
	/// </summary>
	public abstract class OpenCVPositionTracker : PositionTrackerPlugin {
		
		/// <summary>
		/// Name of the base class; each tracker declares its own PLUGIN_NAME, which its override
		/// of pluginName returns.
		/// </summary>
		public static string PLUGIN_NAME = "CameraShapes";
		/// <summary>
		/// Shared by all tracker instances; filled by listDevices and searched by processFrame to
		/// turn deviceName back into a camera index.
		/// </summary>
		protected static string[] devices = null;

		protected object previewLock = new object();
		protected float[] centeredPosition= new float[3];
		protected float[] currentPosition = new float[3];
		protected float[] deliveredPosition = new float[3];
		protected bool doOutline = true;
		protected float quality = 0.5f;
		protected int[][] resolutions = {
			new int[]{320, 240}, new int[]{352, 288}, new int[]{640, 480}, new int[]{800, 600}, new int[]{1024, 768}, new int[]{1280, 720}
		};

		protected string deviceName;
		protected Bitmap previewBitmap;
		protected bool reset;

		protected bool doPreview;
		protected Thread processor;
		protected bool active;
		
		protected float[] rotationValues;

		/// <summary>
		/// Gets the state of the plugin option.
		/// </summary>
		/// <returns>
		/// The parameter.
		/// </returns>
		/// <param name='paramName'>
		/// Name of the paramater to query.
		/// </param>
		public abstract object getParameter(string paramName);
		
		/// <summary>
		/// Sets the state of the plugin option.
		/// </summary>
		/// <param name='paramName'>
		/// Name of the parameter to set.
		/// </param>
		/// <param name='value'>
		/// New value.
		/// </param>
		public abstract void setParameter(string paramName, object value);
		
		/// <summary>
		/// Get instructions for optimal usage. This can return an URL
		/// to a webpage.
		/// </summary>
		/// <returns>
		/// The instructions.
		/// </returns>
		public abstract string getInstructions();
		
		/// <summary>
		/// Mainloop to be running on the processing thread. here
		/// you should read out the video, do updats and outpus.
		/// </summary>
		protected abstract void processFrame();

		/// <summary>
		/// List all devices the plugin is able to use. for this it will check
		/// the OpenCV wrapper how many "Cameras" are accessible.
		/// </summary>
		/// <returns>
		/// The devices by number they are detected by OpenCV
		/// </returns>
		public string[] listDevices() {
			// Probes camera indices 0 to 10 in order and stops at the first one that throws, so
			// only a run of working indices starting at 0 is counted.
			CvCapture capt = null;
			int i = -1;
			for (; i < 10; i++) {
				try {
					capt = Cv.CreateCameraCapture(i + 1);
					capt.Dispose();
				} catch (Exception e) {
					if (capt != null) {
						try {
							capt.Dispose();
						} catch (Exception e2) {
							//Ignore this
						}
					}
					break;
				}
			}
			// If camera 0 already fails, i stays -1 and devices keeps its previous value, which
			// may be null.
			if (i >= 0) {
				// A failure at index k leaves i at k - 1, giving k entries; "Video Device j" maps
				// directly to camera index j.
				devices = new string[i + 1];
				for (int j = 0; j < devices.Length; j++) {
					devices[j] = "Video Device " + j;
				}
			}
			return devices;
		}

		public virtual string pluginName {
			get {
				return PLUGIN_NAME;
			}
		}
		
		public void setup(string deviceName, float quality, bool doPreview,
		                  bool drawExtras) {
			setup(deviceName, quality, doPreview, drawExtras, null);
		}
		
		public void setup(string deviceName, float quality, bool doPreview,
		                  bool drawExtras, Dictionary<string, object> additionalParams) {
			if (deviceName == null) {
				// With no device given, the first listed camera is used; if none are found
				// deviceName stays null.
				String[] devices = listDevices();
				if (devices != null && devices.Length > 0) {
					deviceName = devices[0];
				}
			}
			if (additionalParams != null) {
				foreach (KeyValuePair<string, object> param in additionalParams) {
					setParameter(param.Key, param.Value);
				}
			}
			this.deviceName = deviceName;
			this.quality = quality;
			this.doPreview = doPreview;
			// Outlines are only drawn on the preview image, so they are turned off whenever
			// preview is off.
			this.doOutline = drawExtras && doPreview;
		}
		
		/// <summary>
		/// processFrame runs on its own thread until stop() clears active; the loop checks active
		/// only between frames.
		/// </summary>
		public bool start() {
			active = true;
			processor = new Thread(new ThreadStart(this.processFrame));
			processor.Start();
			return true;
		}
		
		public void stop() {
			active = false;
		}
		
		public string configDescription() {
			return pluginName + " (q" + quality + ") " + deviceName + ", preview " + doPreview + ", outline " + doOutline;
		}
		
		/// <summary>
		/// Hands the bitmap over and clears the field; the processing thread only builds a new
		/// preview once this is null, so each frame is delivered at most once.
		/// </summary>
		public Bitmap getPreviewFrame() {
			Bitmap b;
			lock (previewLock) {
				b = previewBitmap;
				previewBitmap = null;
				return b;
			}
		}
		
		public void resetPosition() {
			reset = true;
		}

		/// <summary>
		/// Called by the processing loop on each frame: after resetPosition, the calibration starts
		/// over from the trackers' starting bounds and a zero position.
		/// </summary>
		protected void checkReset(float[] minimum, float[] maximum) {
			if (reset) {
				reset = false;
				for (int i = 0; i < 3; i++) {
					minimum[i] = 10.0f;
					maximum[i] = -5.0f;
					currentPosition[i] = 0;
				}
			}
		}
		
		/// <summary>
		/// Every axis is negated before delivery. The same array is returned on each call and
		/// overwritten on the next one.
		/// </summary>
		public float[] getCurrentPosition(bool estimate) {
			deliveredPosition[0] = -currentPosition[0];
			deliveredPosition[1] = -currentPosition[1];
			deliveredPosition[2] = -currentPosition[2];
			return deliveredPosition;
		}
		
		public void setCurrentRotation(float[] rotationValues) {
			this.rotationValues = rotationValues;
		}
		
		public static Bitmap convertToBitmap(IplImage src) {
			if (src == null) {
				throw new ArgumentNullException("src");
			}
			PixelFormat pixelFormat;
			// Picks the bitmap format from the channel count: 1 is gray, 3 is BGR and 4 is BGRA.
			switch (src.NChannels) {
			case 1:
				pixelFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
				break;
			case 3:
				pixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
				break;
			case 4:
				pixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
				break;
			default:
				throw new ArgumentException(
					"Number of channels must be 1, 3 or 4.", "src");
			}
			return convertToBitmap(src, pixelFormat);
		}

		/// <summary>
		/// Any error while copying is swallowed, so the caller may get a bitmap of the right size
		/// with unfilled pixels.
		/// </summary>
		public static Bitmap convertToBitmap(IplImage src, PixelFormat pf) {
			if (src == null) {
				throw new ArgumentNullException("src");
			}
			Bitmap dst = new Bitmap(src.ROI.Width, src.ROI.Height, pf);
			try {
				convertToBitmap(src, dst);
			} catch (Exception e) {
			}
			return dst;
		}
		
		public static unsafe void convertToBitmap(IplImage src, Bitmap dst) {
			if (src == null) {
				throw new ArgumentNullException("src");
			}
			if (dst == null) {
				throw new ArgumentNullException("dst");
			}
			if (src.IsDisposed) {
				throw new ArgumentException("The image is disposed.", "src");
			}
			if (src.ROI.Width != dst.Width ||
			   src.ROI.Height != dst.Height) {
				throw new ArgumentException("");
			}
			PixelFormat dstPixelFormat = dst.PixelFormat;
			// An indexed bitmap needs a palette; entry i is set to gray level i so 8-bit values
			// display as intensities.
			if (dstPixelFormat == PixelFormat.Format8bppIndexed) {
				ColorPalette dstPalette = dst.Palette;
				for (int i = 0; i < 256; i++) {
					dstPalette.Entries[i] = Color.FromArgb(i, i, i);
				}
				dst.Palette = dstPalette;
			}
			IplImage img;
			// Non-8-bit images are converted to an 8-bit copy first. Float images are stretched to
			// 0..255 by min/max before the conversion.
			if (src.Depth != BitDepth.U8) {
				img = new IplImage(src.Size, BitDepth.U8, src.NChannels);
				using (IplImage tmpSrc = src.Clone()) {
					if (src.Depth == BitDepth.F32 ||
					   src.Depth == BitDepth.F64) {
						tmpSrc.Normalize(tmpSrc, 255, 0, NormType.MinMax);
					}
					tmpSrc.ConvertScaleAbs(img);
				}
			} else {
				img = src;
			}
			int width = img.ROI.Width;
			int height = img.ROI.Height;
			Rectangle rect = new Rectangle(0, 0, width, height);
			BitmapData bitmapData = null;
			try {
				bitmapData = dst.LockBits(rect,
					ImageLockMode.WriteOnly, dstPixelFormat);
				byte* srcPtr = (byte*) img.ImageData.ToPointer();
				byte* dstPtr = (byte*) bitmapData.Scan0.ToPointer();
				int origX = img.ROI.X;
				int origY = img.ROI.Y;
				int step = img.WidthStep;
				// Bitmap rows are padded to 4 bytes, for example 641 * 3 = 1923 bytes rounds up to
				// 1924.
				int stride = (img.ROI.Width * img.NChannels + 3) / 4 * 4;
				int bitmapStride = bitmapData.Stride;
				int nChannels = img.NChannels;
				switch (dstPixelFormat) {
				case PixelFormat.Format1bppIndexed:
					int x = origX;
					byte bitByte = 0;
					for (int y = origY; y < height; y++) {
						// Packs 8 source pixels into each byte, most significant bit first; a zero
						// pixel clears the bit and any other value sets it.
						for (int xByte = 0; xByte < bitmapStride; xByte++) {
							if (x >= width) {
								continue;
							}
							for (int bitIndex = 0; bitIndex < 8; bitIndex++) {
								byte bitMask = (byte)(0x80 >> bitIndex);
								if (x < width && srcPtr[step * y + x] == 0) {
									bitByte &= (byte)(bitMask ^ 0xff);
								} else {
									bitByte |= bitMask;
								}
								x++;
							}
							dstPtr[xByte] = bitByte;
						}
						x = origX;
						dstPtr += bitmapStride;
					}
					break;
				case PixelFormat.Format24bppRgb:
				case PixelFormat.Format8bppIndexed:
				case PixelFormat.Format32bppArgb:
					// Copies row by row when the row padding differs or only an ROI is used;
					// otherwise one block copy of the whole image is enough.
					if (step != stride || img.ROI.Size != img.Size) {
						for (int y = 0; y < height; y++) {
							int srcOffset = (y + origY) * step + origX * nChannels;
							int dstOffset = y * stride;
							OpenCvSharp.Utilities.Util.CopyMemory(dstPtr + dstOffset, srcPtr + srcOffset, width * nChannels);
						}
					} else {
						OpenCvSharp.Utilities.Util.CopyMemory(dstPtr, srcPtr, img.ImageSize);
					}
					break;
				default:
					throw new NotSupportedException();
				}
			} finally {
				dst.UnlockBits(bitmapData);
			}
			// Bitmaps are top-down, so images with a bottom-left origin are flipped vertically.
			if (src.Origin == ImageOrigin.BottomLeft) {
				dst.RotateFlip(RotateFlipType.RotateNoneFlipY);
			}
			// Only the temporary 8-bit copy is disposed; the caller's image is left alone.
			if (img != src) {
				img.Dispose();
			}
		}
	}
}
