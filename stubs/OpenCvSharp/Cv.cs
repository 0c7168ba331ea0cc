// Replacement of OpenCvSharp 2's static class Cv: the calls that src/ makes, handed on to the C API
// of the machine's OpenCV 4.6 (Debian's libopencv-core406 and libopencv-imgproc406).
using System;
using System.Runtime.InteropServices;

namespace OpenCvSharp {
	public static class Cv {
		const string Core = "libopencv_core.so.406";
		const string Imgproc = "libopencv_imgproc.so.406";

		public static void InRangeS(IplImage src, CvScalar lower, CvScalar upper, IplImage dst) {
			cvInRangeS(src.Ptr, lower, upper, dst.Ptr);
		}

		public static void CvtColor(IplImage src, IplImage dst, ColorConversion code) {
			cvCvtColor(src.Ptr, dst.Ptr, (int)code);
		}

		public static void Smooth(IplImage src, IplImage dst, SmoothType type, int size) {
			cvSmooth(src.Ptr, dst.Ptr, (int)type, size, 0, 0, 0);
		}

		public static void Laplace(IplImage src, IplImage dst, ApertureSize apertureSize) {
			cvLaplace(src.Ptr, dst.Ptr, (int)apertureSize);
		}

		public static CvSeq<CvPoint> ApproxPoly(CvSeq<CvPoint> src, int headerSize, CvMemStorage storage,
		                                        ApproxPolyMethod method, double eps, bool recursive) {
			return new CvSeq<CvPoint>(cvApproxPoly(src.Ptr, headerSize, storage.Ptr, (int)method, eps, recursive ? 1 : 0));
		}

		public static double ContourPerimeter(CvSeq<CvPoint> contour) {
			return cvArcLength(contour.Ptr, CvSlice.WholeSeq, 1);
		}

		// Oriented: an outer contour has a negative area.
		public static double ContourArea(CvSeq<CvPoint> contour) {
			return cvContourArea(contour.Ptr, CvSlice.WholeSeq, 1);
		}

		public static void MinEnclosingCircle(CvSeq<CvPoint> points, out CvPoint2D32f center, out float radius) {
			cvMinEnclosingCircle(points.Ptr, out center, out radius);
		}

		public static double PointPolygonTest(CvSeq<CvPoint> contour, CvPoint2D32f pt, bool measureDist) {
			return cvPointPolygonTest(contour.Ptr, pt, measureDist ? 1 : 0);
		}

		public static CvCapture CreateCameraCapture(int index) {
			return CvCapture.FromCamera(index);
		}

		[DllImport(Core)] internal static extern IntPtr cvCreateImage(CvSize size, int depth, int channels);
		[DllImport(Core)] internal static extern void cvReleaseImage(ref IntPtr image);
		[DllImport(Core)] internal static extern IntPtr cvCloneImage(IntPtr image);
		[DllImport(Core)] internal static extern CvRect cvGetImageROI(IntPtr image);
		[DllImport(Core)] static extern void cvInRangeS(IntPtr src, CvScalar lower, CvScalar upper, IntPtr dst);
		[DllImport(Core)] internal static extern void cvNormalize(IntPtr src, IntPtr dst, double a, double b, int normType, IntPtr mask);
		[DllImport(Core)] internal static extern void cvConvertScaleAbs(IntPtr src, IntPtr dst, double scale, double shift);
		[DllImport(Core)] internal static extern IntPtr cvCreateMemStorage(int blockSize);
		[DllImport(Core)] internal static extern void cvReleaseMemStorage(ref IntPtr storage);
		[DllImport(Core)] internal static extern IntPtr cvGetSeqElem(IntPtr seq, int index);
		[DllImport(Imgproc)] static extern void cvCvtColor(IntPtr src, IntPtr dst, int code);
		[DllImport(Imgproc)] static extern void cvSmooth(IntPtr src, IntPtr dst, int type, int size1, int size2, double sigma1, double sigma2);
		[DllImport(Imgproc)] static extern void cvLaplace(IntPtr src, IntPtr dst, int apertureSize);
		[DllImport(Imgproc)] internal static extern IntPtr cvStartFindContours(IntPtr image, IntPtr storage, int headerSize, int mode, int method, CvPoint offset);
		[DllImport(Imgproc)] internal static extern IntPtr cvFindNextContour(IntPtr scanner);
		[DllImport(Imgproc)] internal static extern IntPtr cvEndFindContours(ref IntPtr scanner);
		[DllImport(Imgproc)] static extern IntPtr cvApproxPoly(IntPtr src, int headerSize, IntPtr storage, int method, double eps, int recursive);
		[DllImport(Imgproc)] static extern double cvArcLength(IntPtr curve, CvSlice slice, int isClosed);
		[DllImport(Imgproc)] static extern double cvContourArea(IntPtr contour, CvSlice slice, int oriented);
		[DllImport(Imgproc)] static extern int cvMinEnclosingCircle(IntPtr points, out CvPoint2D32f center, out float radius);
		[DllImport(Imgproc)] static extern double cvPointPolygonTest(IntPtr contour, CvPoint2D32f pt, int measureDist);
		[DllImport(Imgproc)] internal static extern void cvCircle(IntPtr img, CvPoint center, int radius, CvScalar color, int thickness, int lineType, int shift);
		[DllImport(Imgproc)] internal static extern void cvDrawContours(IntPtr img, IntPtr contour, CvScalar externalColor, CvScalar holeColor, int maxLevel, int thickness, int lineType, CvPoint offset);
	}
}
