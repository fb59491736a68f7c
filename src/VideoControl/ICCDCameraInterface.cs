/*
 * Declares the camera control operations: live video and AVI recording start and stop, video
 * properties, live zoom, overlay drawing and image saving. Every member except GetVideoProperties
 * returns a bool.
 */
using System.Drawing;

namespace VideoControl
{
	/// <summary>
	/// Summary description for ICCDCameraInterface.
	/// </summary>
	public interface ICCDCameraInterface
	{
		bool StartVideo();
		bool StopVideo();
		bool StartAvi(string filename);
		bool StopAvi();
		bool SetVideoProperties(object prop);
		object GetVideoProperties();
		bool ZoomLiveVideo(float zoomfactor);
		bool ClearOverlay();
		bool UpdateOverlay(object o, int xpos, int ypos, System.Drawing.Color clr);
		bool SaveImageToFile(string filename, int width, int height);
		/// <summary>
		/// offx and offy are inputs; the zoom factor and the two video offsets come back through
		/// out parameters.
		/// </summary>
		bool GetZoomFactor(out float zoomfactor, float offx, float offy, out float videoOffsetx, out float videoOffsety);
	}
}
