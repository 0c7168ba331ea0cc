using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using tgplugins;
using Xunit;

// The camera setting is an environment variable and the camera list is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tgopencvplugin.Tests {
	/// <summary>
	/// Camera frames that a test draws into a folder of its own, which the camera stand-in reads
	/// through CAMERA_FRAMES, and the trackers started on them.
	/// </summary>
	class Cameras : IDisposable {
		// Inside the ball's default colour range.
		public static readonly Color BallColour = Color.FromArgb(200, 50, 100);
		readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly List<PositionTrackerPlugin> started = new List<PositionTrackerPlugin>();

		public Cameras() {
			Environment.SetEnvironmentVariable("CAMERA_FRAMES", root);
		}

		// Saves `count` frames of camera `camera`, each a white 640x480 picture on which `draw` paints.
		public void Frames(int camera, string name, int count, Action<Graphics> draw) {
			string folder = Path.Combine(root, camera.ToString());
			Directory.CreateDirectory(folder);
			using (Bitmap frame = new Bitmap(640, 480))
			using (Graphics g = Graphics.FromImage(frame)) {
				g.Clear(Color.White);
				draw(g);
				for (int i = 0; i < count; i++) {
					frame.Save(Path.Combine(folder, name + i + ".png"));
				}
			}
		}

		// Frames of a ball of radius 20 centred at (x, 240).
		public void Ball(int camera, string name, int count, int x, Color colour) {
			Frames(camera, name, count, g => {
				using (Brush brush = new SolidBrush(colour)) {
					g.FillEllipse(brush, x - 20, 220, 40, 40);
				}
			});
		}

		public void Start(PositionTrackerPlugin tracker) {
			Assert.True(tracker.start());
			started.Add(tracker);
		}

		// Polls the delivered position until `seen` holds for it or the time runs out.
		public static bool Sees(PositionTrackerPlugin tracker, Func<float[], bool> seen, int millis = 5000) {
			Stopwatch watch = Stopwatch.StartNew();
			while (watch.ElapsedMilliseconds < millis) {
				if (seen(tracker.getCurrentPosition(false))) {
					return true;
				}
				Thread.Sleep(1);
			}
			return false;
		}

		// A tracker whose frames go away throws on its thread, which ends the whole run: the
		// trackers are stopped and finish their last frame first.
		public void Dispose() {
			foreach (PositionTrackerPlugin tracker in started) {
				tracker.stop();
			}
			Thread.Sleep(200);
			Directory.Delete(root, true);
		}
	}
}
