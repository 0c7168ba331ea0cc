using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

using OpenCvSharp;
using tgplugins;

namespace tgopencvplugin {
	
	/// <summary>
	/// This class attempts to detect a specific colored ball in the image.
	/// the location of the ball is then translated into 3DOF coordinates
	/// changeable in the TrinusVR configuration.
	/// </summary>
	public class BallTracker : OpenCVPositionTracker {
		/// <summary>
		/// Hides the base PLUGIN_NAME; pluginName returns this one.
		/// </summary>
		public static string PLUGIN_NAME = "BallTracker";

		//Thresholds used to convert our color image to a grayscale image
		//based on this fixed color range.
		private OpenCvSharp.CvScalar lowRange = new OpenCvSharp.CvScalar(75, 0, 151); //BGR or HSV color range
		/// <summary>
		/// A pixel passes only if every channel lies between lowRange and highRange.
		/// </summary>
		private OpenCvSharp.CvScalar highRange = new OpenCvSharp.CvScalar(128, 128, 255);
		//Smoothing factor for reducing noise. This is a weighting between the
		//previous and the current coordinates.
		private static float ALPHA_FACTOR = 0.25f;
		//Only count traqcks if the ball is between these sizes (radius in pixel).
		private static int MIN_RADIUS = 5;
		private static int MAX_RADIUS = 50;
		//Plugin options: the starting ranges, in the channel order that setParameter takes.
		private Dictionary<string, object> parameters = new Dictionary<string, object>() {
			{"lowRange", new float[] {151, 0, 75}}, {"highRange", new float[] {255, 128, 128}}
		};

		public override string pluginName {
			get {
				return PLUGIN_NAME;
			}
		}
		
		public override object getParameter (string paramName)
		{
			if (parameters.ContainsKey(paramName)) {
				return parameters[paramName];
			}
			return null;
		}
		
		public override void setParameter (string paramName, object value)
		{
			if (parameters.ContainsKey(paramName)) {
				parameters[paramName] = value;
			}
			// The incoming array is given in reverse channel order and is flipped into the scalar,
			// so vals[2] becomes the first channel.
			if (paramName.Equals("lowRange")) {
				float[] vals = (float[]) value;
				lowRange = new CvScalar(vals[2], vals[1], vals[0]);
			}
			if (paramName.Equals("highRange")) {
				float[] vals = (float[]) value;
				highRange = new CvScalar(vals[2], vals[1], vals[0]);
			}
			
		}
		
		public override string getInstructions ()
		{
			return null;
		}

		protected override void processFrame ()
		{
			// If deviceName is not in the list, the loop ends with deviceIndex equal to
			// devices.Length.
			int deviceIndex = 0;
			if (devices != null) {
				for (deviceIndex = 0; deviceIndex < devices.Length; deviceIndex++) {
					if (devices[deviceIndex].Equals(deviceName)) {
						break;
					}
				}
			}
			System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
			//Following four variables are used for normalization. The abosolute
			//coordinates have to be converted to the range (-1.0, 1.0) which
			//is envisioned by the TrinusVR calibration.
			float[] maximum = {-5.0f, -5.0f, -5.0f};
			// The first detection sets both min and max to the same value, which the checks
			// further down treat as degenerate and reset.
			float[] minimum = {10.0f, 10.0f, 10.0f}; //Use numbers outside of expected bounds, to detect usage.
			using (CvCapture capture = CvCapture.FromCamera(deviceIndex)) {
				capture.SetCaptureProperty(CaptureProperty.FrameWidth, 640);
				capture.SetCaptureProperty(CaptureProperty.FrameHeight, 480);
				//Image sizes based on width and height of the camera.
				int[] sizes = new int[3];
				// At 640x480 this gives a frame center of 320,240, and sizes[2] = 320 * 240 / 32 =
				// 2400.
				sizes[0] = (int)capture.GetCaptureProperty(CaptureProperty.FrameWidth) / 2;
				sizes[1] = (int)capture.GetCaptureProperty(CaptureProperty.FrameHeight) / 2;
				sizes[2] = sizes[0] * sizes[1] / 32;
				int[] area = { sizes[2] / 6, sizes[2] };
				float[] arrSmall = new float[3];
				while (active) {
					watch.Reset();
					watch.Start();
					checkReset(minimum, maximum);
					using (IplImage src = capture.QueryFrame()) {
						using (IplImage imgGray = new IplImage(src.Size, BitDepth.U8, 1)) {
							//Keep the original image around.
							IplImage orgImage = src;
							//Convert the image to grayscale, only keeping pixels from the relevant color
							//range, discarding all others.
							Cv.InRangeS(src, lowRange, highRange, imgGray);
							//Find the biggest circle of the right size.
							CvPoint2D32f bestCenter = new CvPoint2D32f(0, 0);
							float bestRadius = -1;
							using (CvMemStorage tmpStorage = new CvMemStorage()) {
								//Iterate over the individual contours to find the biggest circle which fits.
								using (CvContourScanner contourScanner = new CvContourScanner(imgGray, tmpStorage, CvContour.SizeOf, ContourRetrieval.Tree, ContourChain.ApproxSimple)) {
									foreach (CvSeq<CvPoint> curContour in contourScanner) {
										CvPoint2D32f curCenter;
										float curRadius;
										//Transform this contour into a circle and throw it away if it isn't the right size.
										Cv.MinEnclosingCircle(curContour, out curCenter, out curRadius);
										// Radii are bounded exclusively, so only a radius in (5,
										// 50) can be chosen; the largest such circle wins.
										if (curRadius > MIN_RADIUS && curRadius < MAX_RADIUS) {
											if (curRadius > bestRadius) {
												bestRadius = curRadius;
												bestCenter = curCenter;
											}
										}
									}
								}
							}
							// On this axis the circle radius stands in for depth.
							if (bestRadius > MIN_RADIUS) {
								if (bestCenter.X < minimum[0]) {
									minimum[0] = bestCenter.X;
								}
								if (bestCenter.X > maximum[0]) {
									maximum[0] = bestCenter.X;
								}
								if (bestCenter.Y < minimum[1]) {
									minimum[1] = bestCenter.Y;
								}
								if (bestCenter.Y > maximum[1]) {
									maximum[1] = bestCenter.Y;
								}
								if (bestRadius < minimum[2]) {
									minimum[2] = bestRadius;
								}
								if (bestRadius > maximum[2]) {
									maximum[2] = bestRadius;
								}
								//Check for bad max/ min values and restart.
								if (minimum[0] == maximum[0]) {
									minimum[0] = 1.0f;
									maximum[0] = -1.0f;
									continue;
								}
								if (minimum[1] == maximum[1]) {
									minimum[1] = 1.0f;
									maximum[1] = -1.0f;
									continue;
								}
								if (minimum[2] == maximum[2]) {
									minimum[2] = 1.0f;
									maximum[2] = -1.0f;
									continue;
								}
								//Normal case.
								arrSmall[0] = ((bestCenter.X - minimum[0]) / (maximum[0] - minimum[0]) -.5f) * 2.0f;
								arrSmall[1] = ((bestCenter.Y - minimum[1]) / (maximum[1] - minimum[1]) -.5f) * 2.0f;
								arrSmall[2] =((bestRadius - minimum[2]) / (maximum[2] - minimum[2]) -.5f) * 2.0f;
							
								//Smooth noise.
								currentPosition[0] = currentPosition[0] * (1.0f - ALPHA_FACTOR)
									+ arrSmall[0] * ALPHA_FACTOR;
								currentPosition[1] = currentPosition[1] * (1.0f - ALPHA_FACTOR)
									+ arrSmall[1] * ALPHA_FACTOR;
								currentPosition[2] = currentPosition[2] * (1.0f - ALPHA_FACTOR)
									+ arrSmall[2] * ALPHA_FACTOR;
							}
							// Only draws while the last preview has not been taken yet, so it does
							// not mark up a frame that will not be shown.
							if (doOutline && previewBitmap == null) {
								//Circle the ball (if one is detected).
								if (bestRadius > MIN_RADIUS) {
									// With no ball found, the rings are drawn at the frame center
									// instead.
									orgImage.DrawCircle(
										new CvPoint((int)bestCenter.X, (int)bestCenter.Y),
										(int)bestRadius / 2, lowRange, 5);
									orgImage.DrawCircle(
										new CvPoint((int)bestCenter.X, (int)bestCenter.Y),
										(int)bestRadius, highRange, 10);
								} else {
									orgImage.DrawCircle(
										new CvPoint(sizes[0], sizes[1]),
										10, lowRange, 5);
									orgImage.DrawCircle(
										new CvPoint(sizes[0], sizes[1]),
										20, highRange, 5);
								}
							}
							if (doPreview && previewBitmap == null) {
								lock (previewLock) {
									previewBitmap = convertToBitmap(orgImage);
								}
							}
						}
					}
					// Aims for about 16 ms per loop, roughly 60 frames per second, and always
					// sleeps at least 1 ms.
					if (16 - watch.ElapsedMilliseconds > 0) {
						Thread.Sleep((int)(16-watch.ElapsedMilliseconds));
					} else {
						Thread.Sleep(1);
					}
				}
			}
		}
	}
}
