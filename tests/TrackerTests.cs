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
		class BallProbe : BallTracker {
			public Thread Processor { get { return processor; } }
		}

		[Fact]
		public void BallTrackerFollowsTheBallUntilStopped() {
			using (Cameras cameras = new Cameras()) {
				cameras.Ball(0, "a", 8, 480, Cameras.BallColour);
				cameras.Ball(0, "b", 8, 100, Cameras.BallColour);
				BallProbe tracker = new BallProbe();
				tracker.setup(null, 0.5f, false, false);
				cameras.Start(tracker);
				// Every axis is negated on delivery: the ball on the right gives a negative x.
				Assert.True(Cameras.Sees(tracker, p => p[0] < -0.2f));
				Assert.True(Cameras.Sees(tracker, p => p[0] > 0.2f));
				tracker.stop();
				Assert.True(tracker.Processor.Join(1000));
			}
		}

		[Fact]
		public void ListDevicesNamesEachCamera() {
			using (Cameras cameras = new Cameras()) {
				cameras.Ball(0, "a", 1, 320, Cameras.BallColour);
				cameras.Ball(1, "a", 1, 320, Cameras.BallColour);
				Assert.Equal(new[] { "Video Device 0", "Video Device 1" }, new GlyphTracker().listDevices());
			}
		}

		[Fact]
		public void PreviewShowsTheFrameWithTheRings() {
			using (Cameras cameras = new Cameras()) {
				cameras.Ball(0, "a", 1, 320, Cameras.BallColour);
				BallTracker tracker = new BallTracker();
				tracker.setup(null, 0.5f, true, true);
				cameras.Start(tracker);
				Bitmap preview = null;
				Assert.True(Cameras.Sees(tracker, p => (preview = tracker.getPreviewFrame()) != null));
				Assert.Equal(new Size(640, 480), preview.Size);
				// The outer ring, in the colour of highRange, lies on the ball's edge.
				Assert.Equal(Color.FromArgb(255, 128, 128).ToArgb(), preview.GetPixel(340, 240).ToArgb());
			}
		}

		[Fact]
		public unsafe void ConvertToBitmapKeepsColoursAndStretchesFloats() {
			using (IplImage grey = new IplImage(new CvSize(3, 1), BitDepth.U8, 1))
			using (IplImage colour = new IplImage(new CvSize(3, 1), BitDepth.U8, 3))
			using (IplImage floats = new IplImage(new CvSize(3, 1), BitDepth.F32, 1)) {
				byte* g = (byte*)grey.ImageData;
				byte* c = (byte*)colour.ImageData;
				float* f = (float*)floats.ImageData;
				for (int i = 0; i < 3; i++) {
					g[i] = (byte)(7 + 100 * i);
					c[3 * i] = 10;
					c[3 * i + 1] = 20;
					c[3 * i + 2] = (byte)(30 * i);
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
