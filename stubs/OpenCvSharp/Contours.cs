// Replacement of the OpenCvSharp 2 classes for contours: memory storage, sequences and the contour
// scanner, over the C API of the machine's OpenCV 4.6.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OpenCvSharp {
	public static class CvContour {
		// sizeof(CvContour) on 64-bit.
		public const int SizeOf = 128;
	}

	public class CvMemStorage : IDisposable {
		internal IntPtr Ptr = Cv.cvCreateMemStorage(0);

		public void Dispose() {
			Cv.cvReleaseMemStorage(ref Ptr);
		}
	}

	// A sequence (CvSeq*) that lives in its memory storage.
	public class CvSeq<T> : IEnumerable<T> where T : struct {
		internal IntPtr Ptr;

		internal CvSeq(IntPtr ptr) {
			Ptr = ptr;
		}

		// CvSeq.total is the int at byte 40 on 64-bit.
		public int Total { get { return Marshal.ReadInt32(Ptr, 40); } }

		public IEnumerator<T> GetEnumerator() {
			for (int i = 0; i < Total; i++) {
				yield return Marshal.PtrToStructure<T>(Cv.cvGetSeqElem(Ptr, i));
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}

	// Enumerates the contours of an 8-bit, 1-channel image; the scan changes the image.
	public class CvContourScanner : IDisposable, IEnumerable<CvSeq<CvPoint>> {
		IntPtr ptr;

		public CvContourScanner(IplImage image, CvMemStorage storage, int headerSize, ContourRetrieval mode, ContourChain method) {
			ptr = Cv.cvStartFindContours(image.Ptr, storage.Ptr, headerSize, (int)mode, (int)method, new CvPoint(0, 0));
		}

		public IEnumerator<CvSeq<CvPoint>> GetEnumerator() {
			IntPtr seq;
			while ((seq = Cv.cvFindNextContour(ptr)) != IntPtr.Zero) {
				yield return new CvSeq<CvPoint>(seq);
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public void Dispose() {
			Cv.cvEndFindContours(ref ptr);
		}
	}
}
