// Replacement of OpenCvSharp 2's CvCapture with a plain stand-in of the camera, a device: camera N
// is the folder N under the folder named by the environment variable CAMERA_FRAMES, and its image
// files, in name order and repeating, are its frames. A missing or empty folder fails to open.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using OpenCvSharp.Utilities;

namespace OpenCvSharp {
	public class CvCapture : IDisposable {
		string[] files = new string[0];
		int next;
		CvSize size;

		CvCapture(int index) {
			string root = Environment.GetEnvironmentVariable("CAMERA_FRAMES");
			string folder = root == null ? null : Path.Combine(root, index.ToString());
			if (folder != null && Directory.Exists(folder)) {
				files = Directory.GetFiles(folder);
				Array.Sort(files, StringComparer.Ordinal);
			}
			if (files.Length == 0) {
				throw new IOException("Camera " + index + " has no frames.");
			}
			using (Bitmap first = new Bitmap(files[0])) {
				size = new CvSize(first.Width, first.Height);
			}
		}

		public static CvCapture FromCamera(int index) {
			return new CvCapture(index);
		}

		// The frames keep the size they have.
		public void SetCaptureProperty(CaptureProperty property, double value) {
		}

		public double GetCaptureProperty(CaptureProperty property) {
			return property == CaptureProperty.FrameWidth ? size.Width : property == CaptureProperty.FrameHeight ? size.Height : 0;
		}

		// The next frame as a new 3-channel 8-bit BGR image.
		public unsafe IplImage QueryFrame() {
			using (Bitmap frame = new Bitmap(files[next])) {
				next = (next + 1) % files.Length;
				IplImage image = new IplImage(new CvSize(frame.Width, frame.Height), BitDepth.U8, 3);
				BitmapData data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
				for (int y = 0; y < frame.Height; y++) {
					Util.CopyMemory((byte*)image.ImageData + y * image.WidthStep, (byte*)data.Scan0 + y * data.Stride, frame.Width * 3);
				}
				frame.UnlockBits(data);
				return image;
			}
		}

		public void Dispose() {
		}
	}
}
