// Replacement of OpenCvSharp 2's IplImage: owns an image of OpenCV's C API and reads its header.
using System;
using System.Runtime.InteropServices;

namespace OpenCvSharp {
	/// <summary>
	/// No finalizer here: an image that is never disposed keeps its native memory, unlike
	/// OpenCvSharp, whose disposable objects release it on finalization.
	/// </summary>
	public class IplImage : IDisposable {
		// The C struct IplImage, as far as the fields read here.
		[StructLayout(LayoutKind.Sequential)]
		struct Header {
			public int nSize, ID, nChannels, alphaChannel, depth, colorModel, channelSeq, dataOrder, origin, align, width, height;
			public IntPtr roi, maskROI, imageId, tileInfo;
			public int imageSize;
			public IntPtr imageData;
			public int widthStep;
		}

		internal IntPtr Ptr;

		internal IplImage(IntPtr ptr) {
			Ptr = ptr;
		}

		public IplImage(CvSize size, BitDepth depth, int channels) : this(Cv.cvCreateImage(size, (int)depth, channels)) {
		}

		Header header { get { return Marshal.PtrToStructure<Header>(Ptr); } }
		public int Width { get { return header.width; } }
		public int Height { get { return header.height; } }
		public CvSize Size { get { return new CvSize(Width, Height); } }
		public int NChannels { get { return header.nChannels; } }
		public BitDepth Depth { get { return (BitDepth)header.depth; } }
		public ImageOrigin Origin { get { return (ImageOrigin)header.origin; } }
		public int WidthStep { get { return header.widthStep; } }
		public IntPtr ImageData { get { return header.imageData; } }
		public int ImageSize { get { return header.imageSize; } }
		public CvRect ROI { get { return Cv.cvGetImageROI(Ptr); } }
		public bool IsDisposed { get { return Ptr == IntPtr.Zero; } }

		public IplImage Clone() {
			return new IplImage(Cv.cvCloneImage(Ptr));
		}

		public void Normalize(IplImage dst, double a, double b, NormType normType) {
			Cv.cvNormalize(Ptr, dst.Ptr, a, b, (int)normType, IntPtr.Zero);
		}

		public void ConvertScaleAbs(IplImage dst) {
			Cv.cvConvertScaleAbs(Ptr, dst.Ptr, 1, 0);
		}

		public void DrawCircle(CvPoint center, int radius, CvScalar color, int thickness) {
			Cv.cvCircle(Ptr, center, radius, color, thickness, 8, 0);
		}

		public void DrawContours(CvSeq<CvPoint> contour, CvScalar externalColor, CvScalar holeColor,
		                         int maxLevel, int thickness, LineType lineType) {
			Cv.cvDrawContours(Ptr, contour.Ptr, externalColor, holeColor, maxLevel, thickness, (int)lineType, new CvPoint(0, 0));
		}

		// Releasing clears Ptr, so a second Dispose does nothing.
		public void Dispose() {
			Cv.cvReleaseImage(ref Ptr);
		}
	}
}
