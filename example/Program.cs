// Example host: does the host application's part, and no more, so that the plug-in can be tried.
// Usage: example.exe PLUGIN [DEVICE [name=v1,v2,v3 ...]]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading;
using tgopencvplugin;
using tgplugins;

namespace example {
	static class Program {
		static int Main(string[] args) {
			// Every non-abstract type in the plug-in assembly that implements
			// PositionTrackerPlugin is created through a parameterless constructor, so such a type
			// without one makes Activator throw.
			List<PositionTrackerPlugin> plugins = typeof(OpenCVPositionTracker).Assembly.GetTypes()
				.Where(type => typeof(PositionTrackerPlugin).IsAssignableFrom(type) && !type.IsAbstract)
				.Select(type => (PositionTrackerPlugin)Activator.CreateInstance(type)).ToList();
			// With no arguments, or a first argument that equals no pluginName exactly, tracker
			// stays null and the available names are printed instead.
			PositionTrackerPlugin tracker = plugins.FirstOrDefault(plugin => args.Length > 0 && plugin.pluginName == args[0]);
			if (tracker == null) {
				Console.WriteLine("Plug-ins: " + string.Join(", ", plugins.Select(plugin => plugin.pluginName)));
				return 1;
			}
			string[] devices = tracker.listDevices();
			if (devices == null) {
				Console.WriteLine("No camera found.");
				return 1;
			}
			Console.WriteLine("Cameras: " + string.Join(", ", devices));
			Dictionary<string, object> additionalParams = new Dictionary<string, object>();
			// Arguments from the third on are name=values pairs: "lowRange=0,150,0" becomes the
			// key lowRange with the float array {0, 150, 0}. Invariant culture makes the dot the
			// decimal separator. An argument without '=' throws at nameValues[1].
			foreach (string arg in args.Skip(2)) {
				string[] nameValues = arg.Split('=');
				additionalParams[nameValues[0]] = nameValues[1].Split(',').Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray();
			}
			// A missing device argument passes null. Quality is 0.5, and both preview and extra
			// drawing are asked for.
			tracker.setup(args.Length > 1 ? args[1] : null, 0.5f, true, true, additionalParams);
			Console.WriteLine(tracker.configDescription());
			Console.WriteLine("Instructions: " + tracker.getInstructions());
			tracker.start();
			// Ten polls 300 ms apart give about three seconds of tracking. preview.png is
			// overwritten whenever a frame comes back, and each Bitmap is disposed after saving.
			for (int i = 0; i < 10; i++) {
				Thread.Sleep(300);
				Console.WriteLine("Position: " + string.Join(" ", tracker.getCurrentPosition(false).Select(value => value.ToString("0.000", CultureInfo.InvariantCulture))));
				using (Bitmap preview = tracker.getPreviewFrame()) {
					if (preview != null) {
						preview.Save("preview.png", ImageFormat.Png);
					}
				}
			}
			tracker.stop();
			Console.WriteLine("Newest preview saved as preview.png");
			return 0;
		}
	}
}
