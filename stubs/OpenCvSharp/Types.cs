// Replacement of the OpenCvSharp 2 value types and enums that src/ uses (no version of that API is
// served here). The structs are laid out as OpenCV's C structs, so they pass by value to its C API,
// and the enums carry OpenCV's values.
using System;
using System.Runtime.InteropServices;

namespace OpenCvSharp {
	[StructLayout(LayoutKind.Sequential)]
	public struct CvScalar {
		public double Val0, Val1, Val2, Val3;

		public CvScalar(double val0, double val1, double val2) {
			Val0 = val0;
			Val1 = val1;
			Val2 = val2;
			Val3 = 0;
		}
	}

	// An RGB colour; it stands where a BGR scalar is asked for.
	public struct CvColor {
		public static readonly CvColor Red = new CvColor(255, 0, 0);
		public static readonly CvColor White = new CvColor(255, 255, 255);
		public static readonly CvColor Green = new CvColor(0, 128, 0);
		public static readonly CvColor Blue = new CvColor(0, 0, 255);
		public static readonly CvColor Purple = new CvColor(128, 0, 128);
		public static readonly CvColor Azure = new CvColor(240, 255, 255);
		public byte R, G, B;

		public CvColor(byte r, byte g, byte b) {
			R = r;
			G = g;
			B = b;
		}

		public static implicit operator CvScalar(CvColor color) {
			return new CvScalar(color.B, color.G, color.R);
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CvPoint {
		public int X, Y;

		public CvPoint(int x, int y) {
			X = x;
			Y = y;
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CvPoint2D32f {
		public float X, Y;

		public CvPoint2D32f(float x, float y) {
			X = x;
			Y = y;
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CvSize {
		public int Width, Height;

		public CvSize(int width, int height) {
			Width = width;
			Height = height;
		}

		public static bool operator ==(CvSize a, CvSize b) {
			return a.Width == b.Width && a.Height == b.Height;
		}

		public static bool operator !=(CvSize a, CvSize b) {
			return !(a == b);
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CvRect {
		public int X, Y, Width, Height;

		public CvSize Size { get { return new CvSize(Width, Height); } }
	}

	// The slice of a whole sequence (CV_WHOLE_SEQ).
	[StructLayout(LayoutKind.Sequential)]
	internal struct CvSlice {
		public static readonly CvSlice WholeSeq = new CvSlice { StartIndex = 0, EndIndex = 0x3fffffff };
		public int StartIndex, EndIndex;
	}

	public enum CaptureProperty { FrameWidth = 3, FrameHeight = 4 }
	public enum BitDepth { U8 = 8, F32 = 32, F64 = 64 }
	public enum ImageOrigin { BottomLeft = 1 }
	public enum NormType { MinMax = 32 }
	public enum ContourRetrieval { Tree = 3 }
	public enum ContourChain { ApproxSimple = 2 }
	public enum ColorConversion { BgrToGray = 6 }
	public enum SmoothType { Gaussian = 2 }
	public enum ApertureSize { Size7 = 7 }
	public enum ApproxPolyMethod { DP = 0 }
	public enum LineType { AntiAlias = 16 }
}

namespace OpenCvSharp.Utilities {
	public static class Util {
		public static unsafe void CopyMemory(void* dst, void* src, int count) {
			Buffer.MemoryCopy(src, dst, count, count);
		}
	}
}
