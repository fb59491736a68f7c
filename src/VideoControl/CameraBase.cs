using CommonTypesParms;
using DrawingItems;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VideoControl
{
    /// <summary>
    /// Default camera panel. Every operation here does nothing, so a camera with no driver override
    /// still answers all calls. Read-only queries and most actions report true, while
    /// SetBrightness, SetGain, SetVideoProperties and UpdateOverlay report false, so callers can
    /// tell that those settings were not applied.
    /// </summary>
    public class CameraBase : UserControl, ICloneable
    {
        public delegate void contextPopup(int x, int y);
        /// <summary>
        /// A new control starts CLOSED until a driver changes State.
        /// </summary>
        protected hardwareState _State = hardwareState.CLOSED;
        protected drawingTool _drawTool = drawingTool.SELECT_CG;

        protected P3API.P3api api = null;
        /// <summary>
        /// Created in the constructor, so every instance has an Autofocus object even if no driver
        /// uses it.
        /// </summary>
        protected Autofocus focus = null; 

        /// <summary>
        /// Not read or written anywhere in this class; derived classes decide its meaning.
        /// </summary>
        protected bool absoluteValues = false;

        /// <summary>
        /// IsAviRunning reports this field, so a derived StartAvi and StopAvi must keep it in step
        /// with recording.
        /// </summary>
        protected bool aviRunning = false;

        /// <summary>
        /// constructor
        /// </summary>
        public CameraBase() 
        {
            focus = new Autofocus();
        }

        public object Clone()
        {
            return null;
        }

        public hardwareState State
        {
            get
            {
                return _State;
            }
            set
            {
                _State = value;
            }
        }

        /// <summary>
        /// Use invokemember to call a function in VisualWorks6P3 Form - in this case GetApiInterface, which returns a api 
        /// interface to the parent.  This allows the video control to use the API from P3Controls.  It might be better to
        /// move the API to a place where the video control can get access, but the parent is a convienent place to 
        /// instantiate the API to control.
        /// </summary>
        protected void GetParentsApiInterface()
        {
            // ParentForm is null until this control sits on a form, so call this only after the
            // control has been added to one; otherwise this line throws.
            Type t = ParentForm.GetType();

            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.DeclaredOnly;

            // The lookup uses the default search, so only a public method named GetApiInterface on
            // the parent form's type is found; the flags below are passed only to Invoke.
            System.Reflection.MethodInfo mi = t.GetMethod("GetApiInterface");
            // The parent's method is called with the single argument 1.
            object[] parms = new object[1] { 1 };

            // If the parent form has no such method, api keeps its current value, which is null
            // unless set elsewhere, so derived classes must allow for a missing API.
            if (mi != null)
            {
                object result = mi.Invoke(ParentForm, flags, null, parms, null);
                // A null result leaves api null; a result of any other type makes this cast throw.
                api = (P3API.P3api)result;
            }
        }

        public virtual void SetFluorescence(bool FluorOn)
        {
        }

        /// <summary>
        /// get a video frame - 
        /// if a a valid snapBrightness brightness value is passed in then switch back and forth between livevideo and fluoroscent brightness
        /// if a snapBrightness == 0, then switch back and forth between the fluor and current brightness
        /// when called with a valid snapBrightness, the first bitmap through will be at the current brightness value
        /// the next bitmap through will be fluor
        /// </summary>
        /// <param name="snapBrightness"></param>
        /// <returns></returns>
        public virtual bool GrabVideoFrame(float snapBrightness, float curBrightness)
        {
            return true;
        }

        public virtual int GetDevicesFound()
        {
            return 0;
        }

        /// <summary>
        /// Call this to initialized the video control after it has been created
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public virtual bool Initialize(int width, int height)
        {
            return true;
        }

        /// <summary>
        /// set the drawing tool to be used - essentially draw a circle or select per slide graphics
        /// </summary>
        /// <param name="tool"></param>
        /// <returns>true or false based on replying to a make drawing call.  Obviously, can't select a tool if there's no video control</returns>
        public virtual bool SetDrawingTool(drawingTool tool)
        {
            return true;
        }

        public virtual drawingTool GetDrawingTool()
        {
            return drawingTool.SELECT_CG;
        }


        public virtual void SetCustomCircle(object data)
        {
        }

        public virtual bool StartVideo()
        {
            return true;
        }

        public virtual bool StopVideo()
        {
            return true;
        }

        /// <summary>
        /// Unlike the other defaults, this reports real state rather than a constant.
        /// </summary>
        public virtual bool IsAviRunning()
        {
            return aviRunning;
        }

        public virtual bool StartAvi(string filename)
        {
            return true;
        }

        public virtual bool StopAvi()
        {
            return true;
        }

        /// <summary>
        /// The default reports a zero range with linear increments and a zero step; a caller that
        /// divides by delta must treat zero as "no adjustment available".
        /// </summary>
        public virtual bool GetBrightnessRange(out float min, out float max, out float currentvalue, out bool linearIncrements, out float delta)
        {
            min = max = currentvalue = delta = 0f;
            linearIncrements = true;

            return true;
        }

        /// <summary>
        /// set the live video brightness to value
        /// </summary>
        /// <param name="value">values should be between a min and max as report by GetBrightnessRange</param>
        /// <returns>true if successfull, false otherwise</returns>
        public virtual bool SetBrightness(float value)
        {
            return false;
        }

        /// <summary>
        /// Zero range and zero step mean the default camera has no adjustable gain.
        /// </summary>
        public virtual bool GetGainRange(out int min, out int max, out int currentvalue, out int delta)
        {
            min = max = currentvalue = delta = 0;
            return true;
        }

        public virtual bool SetGain(int value)
        {
            return false;
        }

        public virtual bool GetWhiteBalance(out bool bAuto)
        {
            bAuto = false;
            return true;
        }

        public virtual bool SetWhiteBalance(camVCDchoices vcdsel)
        {
            return true;
        }


        /// <summary>
        /// Gives back the default value of camVCDprops while still reporting success.
        /// </summary>
        public virtual bool GetVideoProperties(out camVCDprops camprops)
        {
            camprops = default(camVCDprops);

            return true;
        }

        public virtual bool SetVideoProperties(object prop)
        {
            return false;
        }

        public virtual bool ZoomLiveVideo(float zoomfactor)
        {
            return true;
        }

        public virtual bool ClearOverlay()
        {
            return true;
        }

        public virtual bool UpdateOverlay(object o, int xpos, int ypos, Color clr)
        {
            return false;
        }

        public virtual bool UpdateSelectedItems(bool drawSpots)
        {
            return true;
        }

        public virtual bool UpdateHighlightedItem(int cgIndex, int itemIndex)
        {
            return true;
        }

        public virtual bool UpdateItem(int cgIndex, int itemIndex, bool drawSpots)
        {
            return true;
        }

        public virtual bool UpdateItems(int cgIndex, bool drawSpots)
        {
            return true;
        }

        public virtual bool SaveImageToFile(string filename, int width, int height)
        {
            return true;
        }

        public virtual void GetVideoSelectionPoints(out int startx, out int starty, out int endx, out int endy)
        {
            startx = starty = endx = endy = 0;
        }

        public virtual void SetVideoSelectionPoints(int startx, int starty, int endx, int endy)
        {
        }

        /// <summary>
        /// A zoom of 1 with no offsets means an unzoomed image, so mapping between screen and video
        /// pixels is the identity.
        /// </summary>
        public virtual void GetZoomFactor(out float zoomfactor, out float offsetx, out float offsety, out float videoOffsetx, out float videoOffsety)
        {
            zoomfactor = 1.0f;
            offsetx = offsety = videoOffsetx = videoOffsety = 0.0f;
        }

        public virtual Bitmap SaveImage(int width, int height)
        {
            return new Bitmap(1, 1);
        }

        // return the focus and brightness index values
        public virtual bool GetFocusBrightness(out float focusValue, out float brightnessValue)
        {
            focusValue = brightnessValue = 0f;
            return true;
        }


        // Need an area which is the same size as the drawn rectangle as visible on the screen
        // return the focus and brightness index values
        // set the brightness value based on the adjusted brightness index value
        // return the brightnesss value which would generate the supplied brightnessIndex value
        public virtual bool SetAutoBrightness(float tgtBIndex, out float curBIndex, out float brightnessValue, int incStep)
        {
            brightnessValue = curBIndex = 0.0f;
            return true;
        }

        public virtual bool DrawCrossHairs(int pixelx, int pixely, Color c, bool getClickPoint)
        {
            return true;
        }

        public virtual bool DrawCrossHairs(int pixelx, int pixely, float micronDiam, Color c)
        {
            return true;
        }

        public virtual bool DrawCircleOnOverlay(int pixelx, int pixely, Color c, float micronRadius)
        {
            return true;
        }

        public virtual bool DrawSpotLocationIR(int pixelx, int pixely)
        {
            return true;
        }

        public virtual bool DrawSpotLocationUV(int pixelx, int pixely)
        {
            return true;
        }

        public virtual void DrawRuler(int ex, int ey, bool mouseup, bool erase, float zoomfactor)
        { 
        }

        public virtual void SetScale(bool enable)
        {
        }

        /// <summary>
        /// Laser locations are shown by default.
        /// </summary>
        private bool _showLaserLocations = true;
        public virtual bool ShowLaserLocations 
        {
            get
            {
                return _showLaserLocations;
            }
            set
            {
                _showLaserLocations = value;
            }
        }

        public virtual void DrawScale(int ex, int ey, int width, int height)
        {
        }

        public virtual bool GetNextMouseClick(out int clickedX, out int clickedY, out int button)
        {
            // Returns at once with zero coordinates and button 0 instead of waiting for a click.
            clickedX = clickedY = button = 0;
            return true;
        }
    }
}
