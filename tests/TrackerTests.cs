using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using OpenCvSharp;
using tgplugins;
using Xunit;

namespace tgopencvplugin.Tests {
	public class TrackerTests {
		/// <summary>
		/// Exposes the inherited processor field so a test can check that stop lets the worker
		/// thread end.
		/// </summary>
		class BallProbe : BallTracker {
			public Thread Processor { get { return processor; } }
		}

		[Fact]
		public void BallTrackerFollowsTheBallUntilStopped() {
			using (Cameras cameras = new Cameras()) {
				// Frames a0..a7 put the ball at x=480, right of the 320-pixel centre, and b0..b7
				// put it at x=100, left of it. Ordinal name order plays the "a" frames first.
				cameras.Ball(0, "a", 8, 480, Cameras.BallColour);
				cameras.Ball(0, "b", 8, 100, Cameras.BallColour);
				BallProbe tracker = new BallProbe();
				tracker.setup(null, 0.5f, false, false);
				cameras.Start(tracker);
				// Every axis is negated on delivery: the ball on the right gives a negative x.
				Assert.True(Cameras.Sees(tracker, p => p[0] < -0.2f));
				// The ball left of centre must then give x above 0.2, again within five seconds of
				// polling.
				Assert.True(Cameras.Sees(tracker, p => p[0] > 0.2f));
				tracker.stop();
				// After stop, the worker thread has one second to finish; Join returns false if it
				// is still running.
				Assert.True(tracker.Processor.Join(1000));
			}
		}

		[Fact]
		public void HostFindsEachTrackerUnderItsOwnName() {
			// This is the same reflection lookup as the example host, so the names checked are the
			// ones a host would offer.
			List<PositionTrackerPlugin> plugins = typeof(OpenCVPositionTracker).Assembly.GetTypes()
				.Where(type => typeof(PositionTrackerPlugin).IsAssignableFrom(type) && !type.IsAbstract)
				.Select(type => (PositionTrackerPlugin)Activator.CreateInstance(type)).ToList();
			// Sorting first makes the check independent of the order GetTypes returns.
			Assert.Equal(new[] { "BallTracker", "GlyphTracker" }, plugins.Select(plugin => plugin.pluginName).OrderBy(name => name));
			foreach (PositionTrackerPlugin plugin in plugins) {
				// The device is named the way listDevices names it. Only the start of
				// configDescription is checked: the plug-in name followed by a space.
				plugin.setup("Video Device 0", 0.5f, false, false);
				Assert.StartsWith(plugin.pluginName + " ", plugin.configDescription());
			}
			Assert.Null(new BallTracker().getInstructions());
			Assert.EndsWith(".pdf", new GlyphTracker().getInstructions());
		}

		[Fact]
		public void ExtraParametersOfSetupChooseTheBallColour() {
			using (Cameras cameras = new Cameras()) {
				// A pure green ball at the centre. The ranges below admit it, and the standard
				// tracker is expected to ignore it.
				cameras.Ball(0, "a", 1, 320, Color.FromArgb(0, 200, 0));
				// Given in reverse channel order: red, green, blue.
				float[] low = { 0, 150, 0 };
				float[] high = { 100, 255, 100 };
				BallTracker green = new BallTracker();
				BallTracker standard = new BallTracker();
				green.setup(null, 0.5f, false, false, new Dictionary<string, object> { { "lowRange", low }, { "highRange", high } });
				standard.setup(null, 0.5f, false, false);
				// Assert.Same checks reference identity: getParameter returns the very arrays
				// passed through additionalParams.
				Assert.Same(low, green.getParameter("lowRange"));
				Assert.Same(high, green.getParameter("highRange"));
				cameras.Start(green);
				cameras.Start(standard);
				// Any nonzero x shows that the green range found the ball.
				Assert.True(Cameras.Sees(green, p => p[0] != 0));
				// The default range leaves the standard tracker's position at three zeros.
				Assert.Equal(new float[3], standard.getCurrentPosition(false));
			}
		}

		[Fact]
		public void ResetStartsTheCalibrationOver() {
			using (Cameras cameras = new Cameras()) {
				// One frame, repeated, with the ball 160 pixels right of centre.
				cameras.Ball(0, "a", 1, 480, Cameras.BallColour);
				BallTracker tracker = new BallTracker();
				tracker.setup(null, 0.5f, false, false);
				cameras.Start(tracker);
				Assert.True(Cameras.Sees(tracker, p => p[0] < -0.9f));
				tracker.resetPosition();
				// After resetPosition, x must first come back above -0.5 and then sink below -0.9
				// again. This shows the value is rebuilt from a fresh start rather than kept.
				Assert.True(Cameras.Sees(tracker, p => p[0] > -0.5f));
				Assert.True(Cameras.Sees(tracker, p => p[0] < -0.9f));
			}
		}

		// A dark square with a light triangle, a third to a sixth of its area, centred at (x, 240).
		static void Glyph(Graphics g, int x) {
			g.FillRectangle(Brushes.Black, x - 40, 200, 80, 80);
			g.FillPolygon(Brushes.White, new[] { new Point(x, 215), new Point(x + 22, 253), new Point(x - 22, 253) });
		}

		[Fact]
		public void GlyphTrackerFollowsTheGlyphAndStaysBounded() {
			using (Cameras cameras = new Cameras()) {
				// As in the ball test, the glyph alternates between x=480 and x=100 as the "a" and
				// "b" frames repeat.
				cameras.Frames(0, "a", 8, g => Glyph(g, 480));
				cameras.Frames(0, "b", 8, g => Glyph(g, 100));
				GlyphTracker tracker = new GlyphTracker();
				tracker.setup(null, 0.5f, false, false);
				cameras.Start(tracker);
				Assert.True(Cameras.Sees(tracker, p => p[0] < -0.2f));
				// The next check must stay false for three seconds: no axis may exceed 2 in
				// magnitude while the glyph keeps jumping.
				Assert.True(Cameras.Sees(tracker, p => p[0] > 0.2f));
				// Some hundred frames.
				Assert.False(Cameras.Sees(tracker, p => p.Any(v => Math.Abs(v) > 2), 3000));
			}
		}

		[Fact]
		public void ListDevicesNamesEachCamera() {
			using (Cameras cameras = new Cameras()) {
				cameras.Ball(0, "a", 1, 320, Cameras.BallColour);
				cameras.Ball(1, "a", 1, 320, Cameras.BallColour);
				// Two camera folders, 0 and 1, are expected to give two names in index order.
				Assert.Equal(new[] { "Video Device 0", "Video Device 1" }, new GlyphTracker().listDevices());
			}
		}

		[Fact]
		public void PreviewShowsTheFrameWithTheRings() {
			using (Cameras cameras = new Cameras()) {
				cameras.Ball(0, "a", 1, 320, Cameras.BallColour);
				BallTracker tracker = new BallTracker();
				// Preview and extra drawing are both on, so the returned frame carries the rings.
				tracker.setup(null, 0.5f, true, true);
				cameras.Start(tracker);
				Bitmap preview = null;
				// The lambda ignores the position and stores each preview as a side effect, so
				// Sees simply polls until getPreviewFrame gives a frame.
				Assert.True(Cameras.Sees(tracker, p => (preview = tracker.getPreviewFrame()) != null));
				// The preview keeps the 640x480 size of the camera frames.
				Assert.Equal(new Size(640, 480), preview.Size);
				// The outer ring, in the colour of highRange, lies on the ball's edge.
				Assert.Equal(Color.FromArgb(255, 128, 128).ToArgb(), preview.GetPixel(340, 240).ToArgb());
			}
		}

		[Fact]
		public unsafe void ConvertToBitmapKeepsColoursAndStretchesFloats() {
			// Three 3x1 images cover each layout convertToBitmap handles: 8-bit grey, 8-bit
			// three-channel, and 32-bit float.
			using (IplImage grey = new IplImage(new CvSize(3, 1), BitDepth.U8, 1))
			using (IplImage colour = new IplImage(new CvSize(3, 1), BitDepth.U8, 3))
			using (IplImage floats = new IplImage(new CvSize(3, 1), BitDepth.F32, 1)) {
				byte* g = (byte*)grey.ImageData;
				byte* c = (byte*)colour.ImageData;
				float* f = (float*)floats.ImageData;
				for (int i = 0; i < 3; i++) {
					// Grey values are 7, 107 and 207, so pixel 2 must read back as (207, 207, 207)
					// through the indexed format.
					g[i] = (byte)(7 + 100 * i);
					c[3 * i] = 10;
					c[3 * i + 1] = 20;
					// Bytes are stored B, G, R, so pixel 2 holds B=10, G=20, R=60. It must read as
					// RGB (60, 20, 10), with the channels kept in place.
					c[3 * i + 2] = (byte)(30 * i);
					// The floats -1.5, -0.5 and 0.5 must be stretched so the lowest becomes black
					// and the highest white.
					f[i] = i - 1.5f;
				}
				Bitmap greyBitmap = OpenCVPositionTracker.convertToBitmap(grey);
				Assert.Equal(PixelFormat.Format8bppIndexed, greyBitmap.PixelFormat);
				Assert.Equal(Color.FromArgb(207, 207, 207).ToArgb(), greyBitmap.GetPixel(2, 0).ToArgb());
				Bitmap colourBitmap = OpenCVPositionTracker.convertToBitmap(colour);
				Assert.Equal(PixelFormat.Format24bppRgb, colourBitmap.PixelFormat);
				Assert.Equal(Color.FromArgb(60, 20, 10).ToArgb(), colourBitmap.GetPixel(2, 0).ToArgb());
				Bitmap floatBitmap = OpenCVPositionTracker.convertToBitmap(floats);
				Assert.Equal(Color.Black.ToArgb(), floatBitmap.GetPixel(0, 0).ToArgb());
				Assert.Equal(Color.White.ToArgb(), floatBitmap.GetPixel(2, 0).ToArgb());
			}
		}
	}
}
