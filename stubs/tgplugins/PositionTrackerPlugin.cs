// Stand-in of the host application's plug-in interface (the host is not served): it declares the
// members that the host calls and the trackers implement, and nothing more.
using System.Collections.Generic;
using System.Drawing;

namespace tgplugins {
	public interface PositionTrackerPlugin {
		string pluginName { get; }
		string[] listDevices();
		void setup(string deviceName, float quality, bool doPreview, bool drawExtras);
		void setup(string deviceName, float quality, bool doPreview, bool drawExtras,
		           Dictionary<string, object> additionalParams);
		bool start();
		void stop();
		string configDescription();
		Bitmap getPreviewFrame();
		void resetPosition();
		float[] getCurrentPosition(bool estimate);
		void setCurrentRotation(float[] rotationValues);
		object getParameter(string paramName);
		void setParameter(string paramName, object value);
		string getInstructions();
	}
}
