using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

using OpenCvSharp;
using tgplugins;

namespace tgopencvplugin {
	
	/// <summary>
	/// This class attempts to detect a glyph, which is a small square
	/// shape with a star shape of three to six corners inside it.
	/// The location of the glyph is then translated into 3DOF coordinates
	/// changeable in the TrinusVR configuration.
	/// </summary>
	public class GlyphTracker : OpenCVPositionTracker {
		public static string PLUGIN_NAME = "GlyphTracker";
		//Plugin options.
		private Dictionary<string, object> parameters = new Dictionary<string, object>();

		public override string pluginName {
			get {
				return PLUGIN_NAME;
			}
		}
		
		/// <summary>
		/// Integer mean of the vertices, truncated; an empty sequence would divide by zero.
		/// </summary>
		private static void findCenter(CvSeq<CvPoint> points, out CvPoint2D32f result) {
			int pointCount = 0;
			int sumX = 0;
			int sumY = 0;
			foreach (CvPoint point in points) {
				sumX += point.X;
				sumY += point.Y;
				pointCount++;
			}
			result.X = sumX / pointCount;
			result.Y = sumY / pointCount;
		}

		public override object getParameter(string paramName) {
			if (parameters.ContainsKey(paramName)) {
				return parameters[paramName];
			}
			return null;
		}

		public override void setParameter(string paramName, object value) {
			if (parameters.ContainsKey(paramName)) {
				parameters[paramName] = value;
			}
		}

		public override string getInstructions()
		{
			return "https://www.vrstream.example/manual/camShapeManual.pdf";
		}

		protected override void processFrame() {
			CvSeq<CvPoint> bestCur = null;
			CvPoint2D32f bestCenter;
			bestCenter = new CvPoint2D32f();
			CvPoint2D32f lastCenter;
			lastCenter = new CvPoint2D32f();
			double lastSize = 0;
			// Number of star corners of the glyph currently tracked; a change of corner count
			// shifts centeredPosition.
			int bestPoints = 3;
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
			float[] minimum = {10.0f, 10.0f, 10.0f}; //Use numbers outside of expected bounds, to detect usage.
			using (CvCapture capture = CvCapture.FromCamera(deviceIndex)) {
				capture.SetCaptureProperty(CaptureProperty.FrameWidth, 640);
				capture.SetCaptureProperty(CaptureProperty.FrameHeight, 480);
				//Image sizes based on width and height of the camera.
				int[] sizes = new int[3];
				sizes[0] = (int)capture.GetCaptureProperty(CaptureProperty.FrameWidth) / 2;
				sizes[1] = (int)capture.GetCaptureProperty(CaptureProperty.FrameHeight) / 2;
				sizes[2] = sizes[0] * sizes[1] / 32;
				// At 640x480 this accepts contour areas between 400 and 14400.
				int[] area = { sizes[2] / 6, sizes[2] * 6};
				ArrayList squaresSmall = new ArrayList();
				ArrayList stars = new ArrayList();
				float[] arrSmall = new float[3];
				while (active) {
					//Start timing
					watch.Reset();
					watch.Start();
					checkReset(minimum, maximum);
					squaresSmall.Clear();
					stars.Clear();
					//Load a frame from the camera.
					using (IplImage src = capture.QueryFrame()) {
						using (IplImage imgGray = new IplImage(src.Size, BitDepth.U8, 1)) {
							//Keep the original image around.
							IplImage orgImage = src;
							//Convert the image to grayscale.
							Cv.CvtColor(src, imgGray, ColorConversion.BgrToGray);
							//Blur away some noise.
							Cv.Smooth(imgGray, imgGray, SmoothType.Gaussian, 9);
							//Filter!
							Cv.Laplace(imgGray, imgGray, ApertureSize.Size7);
							using (CvMemStorage tmpStorage = new CvMemStorage()) {
								//Iterate over the individual contours to find circles which match our glyph patterns.
								using (CvContourScanner contourScanner = new CvContourScanner(imgGray, tmpStorage, CvContour.SizeOf, ContourRetrieval.Tree, ContourChain.ApproxSimple)) {
									foreach (CvSeq<CvPoint> curContour in contourScanner) {
										// The 6% perimeter tolerance collapses noisy outlines to a
										// few corners, so squares come out with 4 vertices and
										// stars with 3 to 6.
										CvSeq<CvPoint> approx = Cv.ApproxPoly(curContour, CvContour.SizeOf, tmpStorage, ApproxPolyMethod.DP, Cv.ContourPerimeter(curContour) * 0.06, false);
										// The area is negated; only contours whose negated area
										// falls inside the range are kept.
										double contourArea = -Cv.ContourArea(approx);
										//Keep any contour which has the right size.
										if (contourArea > area[0] && contourArea < area[1]) {
											//Keep contours which look like a glyph.
											if (approx.Total == 4) {
												squaresSmall.Add(approx);
											} else if (approx.Total >= 3 && approx.Total <= 6) {
												stars.Add(approx);
											}
										}
									}
								}
								//Find the glyph(s).
								//The use of the "small" squares, gives a bit more stability in detection.
								//There still is a lot of slipping and jitters in setups with lots of background noise.
								bestCur = null;
								CvPoint2D32f bct = new CvPoint2D32f();
								CvPoint2D32f sct = new CvPoint2D32f();
								foreach (CvSeq<CvPoint> square in squaresSmall) {
									findCenter(square, out sct);
									foreach (CvSeq<CvPoint> star in stars) {
										findCenter(star, out bct);
										//Check if the centers are in a close neighborhood.
										if (Math.Abs(sct.X - bct.X) < 8 && Math.Abs(sct.Y - bct.Y) < 8) {
											//Ensure that only legitimately looking shapes are accepted.
											double curRatio = Cv.ContourArea(square) / Cv.ContourArea(star);
											// If the square-to-star area ratio is outside (3, 6),
											// this square's star search ends right away.
											if (!(curRatio > 3 && curRatio < 6)) break;
											//Use the area as a measurement for depth.
											double curSize = -Cv.ContourArea(square);
											//Ignore any movement caused by changing number of found
											// glyph numbers to avoid flickering of coordinates.
											if (star.Total != bestPoints && (bestPoints + star.Total != 11)) {
												bestPoints = star.Total;
												centeredPosition[0] -= bestCenter.X - bct.X;
												centeredPosition[1] -= bestCenter.Y - bct.Y;
												centeredPosition[2] -= (float)(lastSize - curSize);
											}
											lastSize = curSize;
											bestCur = square;
											break;
										}
									}
									if (bestCur != null) break;
								}
								//If there are no perfect glyphs, search for a small square containing the last center.
								if (bestCur == null) {
									foreach (CvSeq<CvPoint> square in squaresSmall) {
										if (Cv.PointPolygonTest(square, bestCenter, false) > 0) {
											bestCur = square;
											break;
										}
									}
								}
								if (bestCur != null) {
									lastCenter.X = bestCenter.X;
									lastCenter.Y = bestCenter.Y;
									findCenter(bestCur, out bestCenter);
									float curSizeSmall = (float)-Cv.ContourArea(bestCur);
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
									if (curSizeSmall < minimum[2]) {
										minimum[2] = curSizeSmall;
									}
									if (curSizeSmall > maximum[2]) {
										maximum[2] = curSizeSmall;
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
									arrSmall[2] =((curSizeSmall - minimum[2]) / (maximum[2] - minimum[2]) -.5f) * 2.0f;
									// The depth sample is doubled, so the depth can go beyond -1..1.
									arrSmall[2] *= 2;
								
									//Smooth noise.
									float alphaFactor = 0.25f;
									currentPosition[0] = currentPosition[0] * (1.0f - alphaFactor)
										+ arrSmall[0] * alphaFactor;
									currentPosition[1] = currentPosition[1] * (1.0f - alphaFactor)
										+ arrSmall[1] * alphaFactor;
									currentPosition[2] = currentPosition[2] * (1.0f - alphaFactor)
										+ arrSmall[2] * alphaFactor;
								}
								if (doOutline && previewBitmap == null) {
									if (bestCur != null) {
										orgImage.DrawContours(bestCur, CvColor.Red, CvColor.White, 0, 5, LineType.AntiAlias);
										CvColor color = CvColor.Green;
										// The ring color shows the corner count: green by default,
										// blue for 5 and purple for 6.
										switch (bestPoints) {
										case 5:
											color = CvColor.Blue;
											break;
										case 6:
											color = CvColor.Purple;
											break;
										}
										orgImage.DrawCircle(new CvPoint((int)bestCenter.X, (int)bestCenter.Y), 30, color, 10);
										// Draws the smoothed position, mapping -1..1 onto the
										// frame width and height.
										orgImage.DrawCircle(new CvPoint(
											(int)((0.5f + currentPosition[0] / 2.0f) * orgImage.Width),
											(int)((0.5f + currentPosition[1] / 2.0f) * orgImage.Height)),
											15, CvColor.Azure, 10);
									}
								}
							}
							if (doPreview && previewBitmap == null) {
								lock (previewLock) {
									previewBitmap = convertToBitmap(orgImage);
								}
							}
						}
					}
					//We need to sleep at least about a millisecond to give Mono some time.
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
