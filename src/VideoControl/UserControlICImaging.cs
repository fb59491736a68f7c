/*
 * Hosts the camera imaging control inside a user control and adds stage navigation, drawing-item
 * editing and laser actions on top of its live video. Mouse events are converted from camera
 * pixels to stage microns using the zoom factor, the pixel-per-micron scale and offsets from the
 * DIGraphics helper. They are then passed to that helper, which draws on the overlay bitmap that
 * each handler locks with GetGraphics and frees with ReleaseGraphics. Right clicks open one of
 * three context menus, and their items act on the point saved at mouse down through
 * FindDrawingItemNearLastPoint. Keys arrive both through the control's events and through an
 * application-wide message filter registered in Load and removed in Dispose. Camera properties are
 * read and written through the VCD property helpers, and frames are snapped to memory with retries
 * before they are saved or measured.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using TIS.Imaging;
using DrawingItemGraphics;
using CommonTypesParms;
using DrawingItems;

namespace VideoControl
{
	/// <summary>
	/// Camera-specific implementation of CameraBase. Many public overrides return false or do
	/// nothing when the camera control has no valid device, and several also bail out in simulation
	/// mode.
	/// </summary>
	public class UserControlICImaging : CameraBase
	{
		/// <summary>
		/// True when the container reported at least one cap location at load time. It decides
		/// whether the LCM Only menu items can be toggled. It is computed once in Load and not
		/// refreshed afterwards.
		/// </summary>
		bool CapsEnabled;
		/// <summary>
		/// Static, so it is shared by every instance and by the message filter. ProcessCmdKey sets
		/// it when Control is pressed; the filter clears it on Control release, and Ctrl+V clears
		/// it too. Ctrl+A, Ctrl+V and Ctrl+X act only while it is true, and HandleShortcutKeys uses
		/// it to move a whole frame instead of one step.
		/// </summary>
		public static bool ctrlKeyDown = false;

		private delegate void CursorSet();

		/// <summary>
		/// Pixel point of the last mouse down on the camera control, reported by GetNextMouseClick.
		/// DrawCrossHairs with getClickPoint resets it to (0, 0).
		/// </summary>
		private System.Drawing.Point startPoint;
		/// <summary>
		/// Pixel point that context-menu actions and laser location work from. It is set at mouse
		/// down and advanced on every Pan drag move, so each stage move covers only the new
		/// distance.
		/// </summary>
		private System.Drawing.Point lastPoint;
		/// <summary>
		/// Selection rectangle in pixels, exposed through Get/SetVideoSelectionPoints. Load sets
		/// its end to the control size, and GetUpperAndLowerBounds overwrites it with an item's
		/// bounds.
		/// </summary>
		private System.Drawing.Point startSelectionPoint;
		private System.Drawing.Point endSelectionPoint;
		/// <summary>
		/// MouseButtons value of the last mouse down, cast to int; it is 0 after DrawCrossHairs
		/// runs with getClickPoint.
		/// </summary>
		private int lastButton;
		private string imageFilename;

		/// <summary>
		/// Application-level filter that sees messages before they are dispatched to any control.
		/// Because of this, arrow keys reach HandleShortcutKeys even when a child control has
		/// focus, though that method still returns unless this control contains focus.
		/// PreFilterMessage returns false on every path, so no message is swallowed.
		/// </summary>
		public class TestMessageFilter : IMessageFilter
		{
			/// <summary>
			/// Assigned in Load just before the filter is registered; the filter reads it on every
			/// message it handles.
			/// </summary>
			public UserControlICImaging thisControl = null;

			public bool PreFilterMessage(ref Message m)
			{
				// For the first pair of message codes, WParam holds the key. Each arrow key maps
				// to a one-unit direction, with Up as negative y to match screen coordinates.
				if( (m.Msg == 256) || ( m.Msg == 260) )
				{
					if( m.WParam == (IntPtr)Keys.Right )
					{
						thisControl.HandleShortcutKeys( null, 1, 0 );
					}
					else if( m.WParam == (IntPtr)Keys.Left )
					{
						thisControl.HandleShortcutKeys( null, -1, 0 );
					}
					else if( m.WParam == (IntPtr)Keys.Up )
					{
						thisControl.HandleShortcutKeys( null, 0, -1 );
					}
					else if( m.WParam == (IntPtr)Keys.Down )
					{
						thisControl.HandleShortcutKeys( null, 0, 1 );
					}
				}
				else if( (m.Msg == 257) || ( m.Msg == 261) )
				{
					// For the second pair of codes, releasing Control clears the shared flag, so a
					// later Ctrl shortcut needs a fresh Control press.
					if( m.WParam == (IntPtr)Keys.ControlKey )
					{
						UserControlICImaging.ctrlKeyDown = false;
						return false;
					}
				}
				else if( m.Msg == 0x200 )
				{
					// For the mouse code while a button is held on the camera: once any move event
					// has been seen, ResetCursor reapplies the tool cursor. Cursors set with Win32
					// SetCursor are not stored in the Cursor property.
					if( thisControl.camMouseDown && ( thisControl != null ) )
					{
						if( thisControl.mouseMoveReceived )
						{
							thisControl.ResetCursor();
						}
						else if( !thisControl.mouseMoveReceived)
						{
							// Before any move event has been seen, a drawing in process pins the
							// pointer to the stored clamped position; otherwise the default cursor
							// is shown.
							if( thisControl.GetDrawingInProcess() )
							{
								SetCursorPos( thisControl.lastClampedXPos, thisControl.lastClampedYPos );
							}
							else
								thisControl.Cursor = Cursors.Default;
						}
					}
				}
				return false;
			}
		}
		/// <summary>
		/// Created in the constructor, registered in Load and removed in Dispose.
		/// </summary>
		private TestMessageFilter msgFilter;
		/// <summary>
		/// Drawing helper created in Load with the api. It holds selection, item drawing and offset
		/// calculation. It is null until Load runs, and the overlay and mouse methods use it
		/// without a null check, so Load must run first.
		/// </summary>
		private DrawingItemGraphics.DIGraphics dig;

		/// <summary>
		/// Screen position that the message filter passes to SetCursorPos while a drawing is in
		/// process.
		/// </summary>
		private int lastClampedXPos = 0;
		private int lastClampedYPos = 0;
	
		/// <summary>
		/// Win32 cursor handles loaded from .cur files in Load and applied by ResetCursor through
		/// SetCursor. The Lcm variants are used when api.LcmOnly is set.
		/// </summary>
		private IntPtr rulerCursor;
		private IntPtr spotCursor;
		private IntPtr capturelineCursor;
		private IntPtr circleCursor;
		private IntPtr freehandCursor;
		private IntPtr circleLcmCursor;
		private IntPtr freehandLcmCursor;

		/// <summary>
		/// Micron offsets from dig.GetOffsets, refreshed at mouse down and in
		/// FindDrawingItemNearLastPoint. Mouse up and GetUpperAndLowerBounds reuse whatever values
		/// were stored last.
		/// </summary>
		private float offsetx;
		private float offsety;
		/// <summary>
		/// Per-objective coefficients. All ten default to 1.0 in Load. When the stage XML
		/// deserializes, the first seven are replaced in the order 2X, 4X, 10X, 20X, 40X, 60X,
		/// 100X.
		/// </summary>
		private float[] pixelmicron = new float[10];
		private bool scaleEnabled;
		/// <summary>
		/// Trackball state reported by SetTrackball(false) when the trackball is switched off for a
		/// key move or a mouse down, so it can be switched back on afterwards.
		/// </summary>
		private bool savTrackballOn;
		private System.Drawing.Point menuPoint;
		/// <summary>
		/// Tool that was active when the Move tool was set. HandleMouseUp returns to it, or to
		/// Select if the saved tool was Move itself.
		/// </summary>
		private CommonTypesParms.drawingTool savedDrawingTool;
		/// <summary>
		/// Started in Load and restarted after every mouse up. A mouse up that arrives less than
		/// 0.4 timer units after the previous one pulses the IR laser.
		/// </summary>
		private CommonTypesParms.TestTimer videoTimer = new CommonTypesParms.TestTimer();
		/// <summary>
		/// Cached absolute exposure interface and its range. They are filled by the first
		/// absolute-mode SetBrightness call and used to clamp later calls.
		/// </summary>
		private ICImagingControl.VCDAbsoluteValueProperty AbsoluteValue;
		private float AbsoluteValueMin;
		private float AbsoluteValueMax;
		private bool mouseMoveReceived;
		/// <summary>
		/// Set in Load only for the absolute-exposure device, from its maximum exposure.
		/// SetAutoBrightness uses the step count as its loop limit and the maximum as its ceiling.
		/// </summary>
		private int MaxBrightnessSteps;
		private float MaxAutoBrightness;
		/// <summary>
		/// Crosshair kept so that UpdateOverlay can redraw it. Negative pixel coordinates mean no
		/// crosshair, and a diameter of zero selects the fixed-size drawing.
		/// </summary>
		private int CrossHairPixelX;
		private int CrossHairPixelY;
		private float CrossHairMicronDiam;
		private Color CrossHairColor;
		/// <summary>
		/// Count of consecutive snap failures in SaveImage, kept across calls. It resets on a
		/// successful snap or after live video is restarted.
		/// </summary>
		private int tOutCount;

		private TIS.Imaging.ICImagingControl cameraControl2;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuItem menuItemObjectsDelObject;
		private System.Windows.Forms.MenuItem menuItemObjectsMove;
		private System.Windows.Forms.MenuItem menuItemObjectsToA;
		private System.Windows.Forms.MenuItem menuItemObjectsToB;
		private System.Windows.Forms.MenuItem menuItemObjectsToC;
		private System.Windows.Forms.MenuItem menuItemObjectsToD;
		private System.Windows.Forms.MenuItem menuItemObjectsCapture;
		private System.Windows.Forms.MenuItem menuItemObjectsCut;

		private System.Windows.Forms.MenuItem menuItemPan;
		private System.Windows.Forms.MenuItem menuItemSelect;
		private System.Windows.Forms.MenuItem menuItemFreehand;
		private System.Windows.Forms.MenuItem menuItemCircle;
		private System.Windows.Forms.MenuItem menuItemEraser;

		private System.Windows.Forms.MenuItem menuItemObjectsPasteObject;
		private System.Windows.Forms.MenuItem menuItemToolsSausage;
		private System.Windows.Forms.MenuItem menuItemToolsSpots;

		private System.Windows.Forms.MenuItem menuItemSpotsLcmOnly;

		private System.Windows.Forms.ContextMenu contextMenuSpots;
		private System.Windows.Forms.MenuItem menuItemSpotsDelOne;
		private System.Windows.Forms.MenuItem menuItemSpotsDelAll;

		private System.Windows.Forms.ContextMenu contextMenuTools;
		private System.Windows.Forms.ContextMenu contextMenuObjects;
		private System.Windows.Forms.MenuItem menuItemToolsIRPosition;
		private System.Windows.Forms.MenuItem menuItemObjectsIRPosition;
		private System.Windows.Forms.MenuItem menuItemSpotsIRPosition;

		private System.Windows.Forms.MenuItem menuItemSpotsDelObject;
		private System.Windows.Forms.MenuItem menuItemObjectsDelAllSpots;
		private System.Windows.Forms.MenuItem menuItemObjectsLcmOnly;

		private System.Windows.Forms.MenuItem menuItemSpotsMove;
		private System.Windows.Forms.MenuItem menuItemSpotsToA;
		private System.Windows.Forms.MenuItem menuItemSpotsToB;
		private System.Windows.Forms.MenuItem menuItemSpotsToC;
		private System.Windows.Forms.MenuItem menuItemSpotsToD;

		private System.Windows.Forms.MenuItem menuItemSpotsPasteObject;
		private System.Windows.Forms.MenuItem menuItemToolsPasteObject;
		private System.Windows.Forms.MenuItem menuItemToolsRuler;

		/// <summary>
		/// Win32 imports from user32. SetCursor, LoadCursorFromFile and SetCursorPos are the ones
		/// called in this class.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern int SendMessage(IntPtr hWnd, int wMsg, int wParam, int lParam);
		[DllImport("user32.dll")]
		public static extern IntPtr SetCursor(IntPtr hCursor);
		[DllImport("user32.dll")]
		public static extern IntPtr LoadCursorFromFile(string filename);
		[DllImport("user32.dll")]
		public static extern int GET_X_LPARAM(long lparam);
		[DllImport("user32.dll")]
		public static extern int GET_Y_LPARAM(long lparam);
		[DllImport("user32.dll")]
		public static extern int ClipCursor(ref RECT rc);
		[DllImport("user32.dll")]
		public static extern int SetCursorPos(int x, int y);
		public struct RECT
		{
			public long left;
			public long top;
			public long right;
			public long bottom;
		}

		/// <summary>
		/// Sets the UV marker as a blue circle of radius 10 pixels and the IR marker as a red cross
		/// 20 pixels high, then builds the designer controls. The message filter is created here
		/// but only registered in Load.
		/// </summary>
		public UserControlICImaging()
		{
			msgFilter = new TestMessageFilter();
			_markerUV.color = Color.Blue;
			_markerUV.pixelRadius = 10;
			_markerIR.color = Color.Red;
			_markerIR.pixelHeight = 20;

			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}
		/// <summary>
		/// When disposing, removes the application-wide message filter so it stops calling into
		/// this control.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				Application.RemoveMessageFilter( msgFilter );
			}
			base.Dispose( disposing );
		}
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.cameraControl2 = new TIS.Imaging.ICImagingControl();
			this.contextMenuTools = new System.Windows.Forms.ContextMenu();
			this.menuItemPan = new System.Windows.Forms.MenuItem();
			this.menuItemFreehand = new System.Windows.Forms.MenuItem();
			this.menuItemCircle = new System.Windows.Forms.MenuItem();
			this.menuItemToolsSausage = new System.Windows.Forms.MenuItem();
			this.menuItemToolsSpots = new System.Windows.Forms.MenuItem();
			this.menuItemSelect = new System.Windows.Forms.MenuItem();
			this.menuItemToolsRuler = new System.Windows.Forms.MenuItem();
			this.menuItemEraser = new System.Windows.Forms.MenuItem();
			this.menuItemToolsIRPosition = new System.Windows.Forms.MenuItem();
			this.contextMenuObjects = new System.Windows.Forms.ContextMenu();
			this.menuItemObjectsDelObject = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsDelAllSpots = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsLcmOnly = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsMove = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsToA = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsToB = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsToC = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsToD = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsCapture = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsCut = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsPasteObject = new System.Windows.Forms.MenuItem();
			this.menuItemObjectsIRPosition = new System.Windows.Forms.MenuItem();
			this.contextMenuSpots = new System.Windows.Forms.ContextMenu();
			this.menuItemSpotsDelObject = new System.Windows.Forms.MenuItem();
			this.menuItemSpotsDelOne = new System.Windows.Forms.MenuItem();
			this.menuItemSpotsDelAll = new System.Windows.Forms.MenuItem();
			this.menuItemSpotsLcmOnly = new System.Windows.Forms.MenuItem();
			this.menuItemSpotsMove = new System.Windows.Forms.MenuItem();
			this.menuItemSpotsToA = new System.Windows.Forms.MenuItem();
			this.menuItemSpotsToB = new System.Windows.Forms.MenuItem();
			this.menuItemSpotsToC = new System.Windows.Forms.MenuItem();
			this.menuItemSpotsToD = new System.Windows.Forms.MenuItem();
			this.menuItemSpotsIRPosition = new System.Windows.Forms.MenuItem();
			this.menuItemSpotsPasteObject = new System.Windows.Forms.MenuItem();
			this.menuItemToolsPasteObject = new System.Windows.Forms.MenuItem();
			((System.ComponentModel.ISupportInitialize)(this.cameraControl2)).BeginInit();
			this.SuspendLayout();
			// 
			// cameraControl2
			// 
			this.cameraControl2.LiveDisplayDefault = false;
			this.cameraControl2.LiveDisplayHeight = 768;
			this.cameraControl2.LiveDisplayWidth = 1024;
			this.cameraControl2.Location = new System.Drawing.Point(0, 0);
			this.cameraControl2.MemorySnapTimeout = 40000;
			this.cameraControl2.Name = "cameraControl2";
			this.cameraControl2.Size = new System.Drawing.Size(1024, 768);
			this.cameraControl2.TabIndex = 0;
			this.cameraControl2.MouseUp += new TIS.Imaging.ICImagingControl.MouseEventHandler(this.cameraControl2_MouseUp);
			this.cameraControl2.MouseEnter += new System.EventHandler(this.cameraControl2_MouseEnter);
			this.cameraControl2.KeyUp += new System.Windows.Forms.KeyEventHandler(this.cameraControl2_KeyUp);
			this.cameraControl2.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cameraControl2_KeyDown);
			this.cameraControl2.MouseMove += new TIS.Imaging.ICImagingControl.MouseEventHandler(this.cameraControl2_MouseMove);
			this.cameraControl2.MouseLeave += new System.EventHandler(this.cameraControl2_MouseLeave);
			this.cameraControl2.MouseDown += new TIS.Imaging.ICImagingControl.MouseEventHandler(this.cameraControl2_MouseDown);
			this.cameraControl2.Leave += new System.EventHandler(this.cameraControl2_Leave);
			// 
			// contextMenuTools
			// 
			this.contextMenuTools.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							  this.menuItemPan,
																							  this.menuItemFreehand,
																							  this.menuItemCircle,
																							  this.menuItemToolsSausage,
																							  this.menuItemToolsSpots,
																							  this.menuItemSelect,
																							  this.menuItemToolsRuler,
																							  this.menuItemEraser,
																							  this.menuItemToolsPasteObject,
																							  this.menuItemToolsIRPosition});
			this.contextMenuTools.Popup += new System.EventHandler(this.contextMenuTools_Popup);
			// 
			// menuItemPan
			// 
			this.menuItemPan.Index = 0;
			this.menuItemPan.Text = "Move stage";
			this.menuItemPan.Click += new System.EventHandler(this.menuItemPan_Click);
			// 
			// menuItemFreehand
			// 
			this.menuItemFreehand.Index = 1;
			this.menuItemFreehand.Text = "Draw freehand";
			this.menuItemFreehand.Click += new System.EventHandler(this.menuItemFreehand_Click);
			// 
			// menuItemCircle
			// 
			this.menuItemCircle.Index = 2;
			this.menuItemCircle.Text = "Draw circle";
			this.menuItemCircle.Click += new System.EventHandler(this.menuItemCircle_Click);
			// 
			// menuItemToolsSausage
			// 
			this.menuItemToolsSausage.Index = 3;
			this.menuItemToolsSausage.Text = "Draw line of IR Capture spots";
			this.menuItemToolsSausage.Click += new System.EventHandler(this.menuItemToolsSausage_Click);
			// 
			// menuItemToolsSpots
			// 
			this.menuItemToolsSpots.Index = 4;
			this.menuItemToolsSpots.Text = "IR Capture Spot";
			this.menuItemToolsSpots.Click += new System.EventHandler(this.menuItemToolsSpots_Click);
			// 
			// menuItemSelect
			// 
			this.menuItemSelect.Index = 5;
			this.menuItemSelect.Text = "Select drawing item(s)";
			this.menuItemSelect.Click += new System.EventHandler(this.menuItemSelect_Click);
			// 
			// menuItemToolsRuler
			// 
			this.menuItemToolsRuler.Index = 6;
			this.menuItemToolsRuler.Text = "Ruler";
			this.menuItemToolsRuler.Click += new System.EventHandler(this.menuItemToolsRuler_Click);
			// 
			// menuItemEraser
			// 
			this.menuItemEraser.Index = 7;
			this.menuItemEraser.Text = "Eraser";
			this.menuItemEraser.Click += new System.EventHandler(this.menuItemEraser_Click);
			// 
			// menuItemToolsIRPosition
			// 
			this.menuItemToolsIRPosition.Index = 9;
			this.menuItemToolsIRPosition.Text = "Located IR Spot";
			this.menuItemToolsIRPosition.Click += new System.EventHandler(this.menuItemToolsIRPosition_Click);
			// 
			// contextMenuObjects
			// 
			this.contextMenuObjects.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							   this.menuItemObjectsDelObject,
																							   this.menuItemObjectsDelAllSpots,
																							   this.menuItemObjectsLcmOnly,
																							   this.menuItemObjectsMove,
																							   this.menuItemObjectsCapture,
																							   this.menuItemObjectsCut,
																							   this.menuItemObjectsPasteObject,
																							   this.menuItemObjectsIRPosition});
			// 
			// menuItemObjectsDelObject
			// 
			this.menuItemObjectsDelObject.Index = 0;
			this.menuItemObjectsDelObject.Text = "Delete Object(s)";
			this.menuItemObjectsDelObject.Click += new System.EventHandler(this.menuItemObjectsDelObject_Click);
			// 
			// menuItemObjectsDelAllSpots
			// 
			this.menuItemObjectsDelAllSpots.Index = 1;
			this.menuItemObjectsDelAllSpots.Text = "Delete Spots In Object";
			this.menuItemObjectsDelAllSpots.Click += new System.EventHandler(this.menuItemObjectsDelAllSpots_Click);
			// 
			// menuItemObjectsLcmOnly
			// 
			this.menuItemObjectsLcmOnly.Checked = true;
			this.menuItemObjectsLcmOnly.Index = 2;
			this.menuItemObjectsLcmOnly.Text = "LCM Only";
			this.menuItemObjectsLcmOnly.Click += new System.EventHandler(this.menuItemObjectsLCMOnly_Click);
			// 
			// menuItemObjectsMove
			// 
			this.menuItemObjectsMove.Index = 3;
			this.menuItemObjectsMove.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItemObjectsToA,
																					  this.menuItemObjectsToB,
																					  this.menuItemObjectsToC,
																					  this.menuItemObjectsToD});
			this.menuItemObjectsMove.Text = "Move Object(s) To Capture Group";
			// 
			// menuItemObjectsToA
			// 
			this.menuItemObjectsToA.Index = 0;
			this.menuItemObjectsToA.Text = "A";
			this.menuItemObjectsToA.Click += new System.EventHandler(this.menuItemObjectsToA_Click);
			// 
			// menuItemObjectsToB
			// 
			this.menuItemObjectsToB.Index = 1;
			this.menuItemObjectsToB.Text = "B";
			this.menuItemObjectsToB.Click += new System.EventHandler(this.menuItemObjectsToB_Click);
			// 
			// menuItemObjectsToC
			// 
			this.menuItemObjectsToC.Index = 2;
			this.menuItemObjectsToC.Text = "C";
			this.menuItemObjectsToC.Click += new System.EventHandler(this.menuItemObjectsToC_Click);
			// 
			// menuItemObjectsToD
			// 
			this.menuItemObjectsToD.Index = 3;
			this.menuItemObjectsToD.Text = "D";
			this.menuItemObjectsToD.Click += new System.EventHandler(this.menuItemObjectsToD_Click);
			// 
			// menuItemObjectsCapture
			// 
			this.menuItemObjectsCapture.Index = 4;
			this.menuItemObjectsCapture.Text = "IR Capture Object(s)";
			this.menuItemObjectsCapture.Click += new System.EventHandler(this.menuItemObjectsCapture_Click);
			// 
			// menuItemObjectsCut
			// 
			this.menuItemObjectsCut.Index = 5;
			this.menuItemObjectsCut.Text = "UV Cut Object(s)";
			this.menuItemObjectsCut.Click += new System.EventHandler(this.menuItemObjectsCut_Click);
			// 
			// menuItemObjectsPasteObject
			// 
			this.menuItemObjectsPasteObject.Index = 6;
			this.menuItemObjectsPasteObject.Text = "Paste Selected Object(s)";
			this.menuItemObjectsPasteObject.Click += new System.EventHandler(this.menuItemObjectsPasteObject_Click);
			// 
			// menuItemObjectsIRPosition
			// 
			this.menuItemObjectsIRPosition.Index = 7;
			this.menuItemObjectsIRPosition.Text = "Located IR Spot";
			this.menuItemObjectsIRPosition.Click += new System.EventHandler(this.menuItemObjectsIRPosition_Click);
			// 
			// contextMenuSpots
			// 
			this.contextMenuSpots.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							 this.menuItemSpotsDelObject,
																							 this.menuItemSpotsDelOne,
																							 this.menuItemSpotsDelAll,
																							 this.menuItemSpotsLcmOnly,
																							 this.menuItemSpotsMove,
																							 this.menuItemSpotsPasteObject,
																							 this.menuItemSpotsIRPosition});
			// 
			// menuItemSpotsDelObject
			// 
			this.menuItemSpotsDelObject.Index = 0;
			this.menuItemSpotsDelObject.Text = "Delete Object(s)";
			this.menuItemSpotsDelObject.Click += new System.EventHandler(this.menuItemSpotsDelObject_Click);
			// 
			// menuItemSpotsDelOne
			// 
			this.menuItemSpotsDelOne.Index = 1;
			this.menuItemSpotsDelOne.Text = "Delete Spot";
			this.menuItemSpotsDelOne.Click += new System.EventHandler(this.menuItemSpotsDelOne_Click);
			// 
			// menuItemSpotsDelAll
			// 
			this.menuItemSpotsDelAll.Index = 2;
			this.menuItemSpotsDelAll.Text = "Delete Spots In Object";
			this.menuItemSpotsDelAll.Click += new System.EventHandler(this.menuItemSpotsDelAll_Click);
			// 
			// menuItemSpotsLcmOnly
			// 
			this.menuItemSpotsLcmOnly.Checked = true;
			this.menuItemSpotsLcmOnly.Index = 3;
			this.menuItemSpotsLcmOnly.Text = "LCM Only";
			this.menuItemSpotsLcmOnly.Click += new System.EventHandler(this.menuItemSpotsLcmOnly_Click);
			// 
			// menuItemSpotsMove
			// 
			this.menuItemSpotsMove.Index = 4;
			this.menuItemSpotsMove.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							  this.menuItemSpotsToA,
																							  this.menuItemSpotsToB,
																							  this.menuItemSpotsToC,
																							  this.menuItemSpotsToD});
			this.menuItemSpotsMove.Text = "Move Object(s) To Capture Group";
			// 
			// menuItemSpotsToA
			// 
			this.menuItemSpotsToA.Index = 0;
			this.menuItemSpotsToA.Text = "A";
			this.menuItemSpotsToA.Click += new System.EventHandler(this.menuItemSpotsToA_Click);
			// 
			// menuItemSpotsToB
			// 
			this.menuItemSpotsToB.Index = 1;
			this.menuItemSpotsToB.Text = "B";
			this.menuItemSpotsToB.Click += new System.EventHandler(this.menuItemSpotsToB_Click);
			// 
			// menuItemSpotsToC
			// 
			this.menuItemSpotsToC.Index = 2;
			this.menuItemSpotsToC.Text = "C";
			this.menuItemSpotsToC.Click += new System.EventHandler(this.menuItemSpotsToC_Click);
			// 
			// menuItemSpotsToD
			// 
			this.menuItemSpotsToD.Index = 3;
			this.menuItemSpotsToD.Text = "D";
			this.menuItemSpotsToD.Click += new System.EventHandler(this.menuItemSpotsToD_Click);
			// 
			// menuItemSpotsIRPosition
			// 
			this.menuItemSpotsIRPosition.Index = 6;
			this.menuItemSpotsIRPosition.Text = "Located IR Spot";
			this.menuItemSpotsIRPosition.Click += new System.EventHandler(this.menuItemSpotsIRPosition_Click);
			// 
			// menuItemSpotsPasteObject
			// 
			this.menuItemSpotsPasteObject.Index = 5;
			this.menuItemSpotsPasteObject.Text = "Paste Selected Object(s)";
			this.menuItemSpotsPasteObject.Click += new System.EventHandler(this.menuItemSpotsPasteObject_Click);
			// 
			// menuItemToolsPasteObject
			// 
			this.menuItemToolsPasteObject.Index = 8;
			this.menuItemToolsPasteObject.Text = "Paste Selected Object(s)";
			this.menuItemToolsPasteObject.Click += new System.EventHandler(this.menuItemToolsPasteObject_Click);
			// 
			// UserControlICImaging
			// 
			this.Controls.Add(this.cameraControl2);
			this.Name = "UserControlICImaging";
			this.Size = new System.Drawing.Size(1024, 768);
			this.Load += new System.EventHandler(this.UserControlICImaging_Load);
			this.DragLeave += new System.EventHandler(this.UserControlICImaging_DragLeave);
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.UserControlICImaging_KeyUp);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.UserControlICImaging_KeyDown);
			this.MouseLeave += new System.EventHandler(this.UserControlICImaging_MouseLeave);
			this.Leave += new System.EventHandler(this.UserControlICImaging_Leave);
			((System.ComponentModel.ISupportInitialize)(this.cameraControl2)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Moves the stage one step per arrow key. An explicit inX has priority over inY, which has
		/// priority over the key in e. The filter passes null and a direction, while the key events
		/// pass (e, 0, 0). Nothing happens unless this control contains focus, no stage thread is
		/// running and the trackball can be switched off. The earlier trackball state is restored
		/// at the end.
		/// </summary>
		private void HandleShortcutKeys( KeyEventArgs e, int inX, int inY )
		{
			if( !ContainsFocus )
				return;
			if ( api.hardware.ThreadRunning() )
				return;
			if( !api.hardware.SetTrackball( false, out savTrackballOn) )
				return;

			int xmoveby = 0;
			int ymoveby = 0;

			if( inX != 0 )
			{
				xmoveby = inX;
			}
			else if( inY != 0 )
			{
				ymoveby = inY;
			}
			else if( e != null )
			{
				if( e.KeyCode == Keys.Up )
				{
					ymoveby = -1;
				}
				else if( e.KeyCode == Keys.Down )
				{
					ymoveby = 1;
				}
				else if( e.KeyCode == Keys.Right )
				{
					xmoveby = 1;
				}
				else if( e.KeyCode == Keys.Left )
				{
					xmoveby = -1;
				}
			}
			if( xmoveby != 0 || ymoveby != 0 )
			{
				string message;

				float newx;
				float newy;
				// The move is absolute: the target is the current position plus range times
				// direction. Example: with a key step of 5 and x at 1000, the Right key targets
				// 1005.
				api.hardware.GetCurrentStagePositionFw( out newx, out newy, true);

				float rangex;
				float rangey;
				// With Control held, the range is a whole video frame converted from pixels to
				// microns, so the view shifts by one screen width or height.
				if( ctrlKeyDown )
				{
					int width;
					int height;
					int bWidth;
					int bHeight;
					api.GetVideoDimensions( out width, out height, out bWidth, out bHeight);
					rangex = api.hardware.PixelToMicron( bWidth );
					rangey = api.hardware.PixelToMicron( bHeight );
				}
				else
				{
					rangex = rangey = api.hardware.GetStageMoveByKey();
				}

				api.hardware.MoveStage( CommonTypesParms.stageMoveType.MoveStage_Completed,
					newx + (rangex * xmoveby),
					newy + (rangey * ymoveby),
					null,
					out message,	// Dummy
					true,	// No moveup setting available
					true);

				// The overlay and the overview are redrawn after the move.
				UpdateOverlay(-1, 0, 0, Color.Black);
				api.UpdateOverview();

			}

			if( savTrackballOn )
				api.hardware.SetTrackball( savTrackballOn, null );
		}
		/// <summary>
		/// Sends the last mouse-down pixel point to SetStageOffsets for the IR laser member, then
		/// redraws when laser markers are shown. Returns the result of SetStageOffsets.
		/// </summary>
		private bool LocateIRTopLevel()
		{
			bool bRes;
			bRes = api.SetStageOffsets( HardwareManager.hardwareMember.IRLaser, lastPoint.X, lastPoint.Y );
			if( ShowLaserLocations )
				UpdateOverlay(-1, 0, 0, Color.Black);

			return bRes;
		}

		/// <summary>
		/// Same as LocateIRTopLevel, but for the first compound laser index.
		/// </summary>
		private bool LocateUVTopLevel()
		{
			bool bRes;
			bRes = api.SetStageOffsets( HardwareManager.hardwareMember.CompoundLaserAIndex, lastPoint.X, lastPoint.Y );
			if( ShowLaserLocations )
				UpdateOverlay(-1, 0, 0, Color.Black);

			return bRes;
		}
		/// <summary>
		/// Returns false while dig has not been created yet.
		/// </summary>
		protected bool GetDrawingInProcess()
		{
			bool bRes = false;
			if( dig != null )
				bRes = ( dig.drawingInProcess );
			return bRes;
		}
		/// <summary>
		/// Writes the text to the status bar's second field; the call is skipped before api is set.
		/// </summary>
		protected void UpdateStatus( string txt )
		{
			if( api != null )
			{
				api.UpdateStatusBar( null, txt, null, null );
			}
		}
		/// <summary>
		/// Reports no key as an input key. Arrow keys still reach HandleShortcutKeys through the
		/// message filter, which runs before the message is dispatched.
		/// </summary>
		protected override bool IsInputKey(Keys keyData)
		{
			return false;
		}
		/// <summary>
		/// Handles command keys for the same first pair of message codes that the filter checks. It
		/// always returns false, so the message carries on to normal processing.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if( (msg.Msg == 256) || ( msg.Msg == 260) )
			{
				switch( keyData )
				{
					case Keys.Escape:
						api.GiveKeyToMainform( keyData );
						break;
					case Keys.Delete:
						api.DeleteItemsInGroup( -1, -1 );
						api.UpdateOverview();
						break;
					// Pressing Control alone arrives as Control combined with ControlKey. It sets
					// the shared flag that the Ctrl+A, Ctrl+V and Ctrl+X cases below require.
					case (Keys.Control | Keys.ControlKey):
						ctrlKeyDown = true;
						break;
					case (Keys.Control | Keys.Shift | Keys.S):
						api.RunScriptFile( null );
						break;
					// Selects in the active capture group with item index -1, then refreshes the
					// overview.
					case (Keys.Control | Keys.A):
						if( ctrlKeyDown )
						{
							int nCgroup;
							nCgroup = api.captureGroup.GetActiveCaptureGroup();
							api.SelectItemsInGroup( nCgroup, -1);
							api.UpdateOverview();
						}
						break;
					case (Keys.Control | Keys.V):
						if( ctrlKeyDown )
						{
							// Paste clears the Control flag first, so a second paste needs Control
							// pressed again.
							ctrlKeyDown = false;
							FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.PasteItemToGroup, true );
							api.UpdateOverview();
							api.UpdateOverlay();
						}
						break;
					case (Keys.Control | Keys.X ):
						if( ctrlKeyDown )
						{
							api.DeleteItemsInGroup( -1, -1 );
							api.UpdateOverview();
						}
						break;
					default:
						break;
				}
			}

			return false; //false == any further processing will be done
		}

		#region Shortcut Keys
		/// <summary>
		/// Switches the active tool and its cursor. Leaving Select for any tool other than Select
		/// or Move first deselects everything and redraws the overlay; switching to Move keeps the
		/// selection.
		/// </summary>
		protected void UpdateDrawingTool( CommonTypesParms.drawingTool tool )
		{
			// Calling this after a camera is forcibly disconnected usually throws an
			// exception on the overlay bitmap
			if( !cameraControl2.DeviceValid && api.Simulate() )
			{
				_drawTool = tool;
				ResetCursor();
				return;
			}
			if( _drawTool == CommonTypesParms.drawingTool.Select )
			{
				if( tool != CommonTypesParms.drawingTool.Select && tool != CommonTypesParms.drawingTool.Move )
				{
					OverlayBitmap ob;
					Graphics g;
					ob = cameraControl2.OverlayBitmap;
					g = ob.GetGraphics();
					dig.DeselectAndSelectItems( g, -1, -1, 
						cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height, 
						false);
	
					ob.ReleaseGraphics( g );
					g.Dispose();

					UpdateOverlay(-1, 0, 0, Color.Black);
				}
			}
			_drawTool = tool;
			ResetCursor();
		}
		#endregion

		#region Context Menu
		/// <summary>
		/// Shows the menu at the pixel point relative to the camera control. Mouse down calls it
		/// through Invoke, with x and y boxed in an object array.
		/// </summary>
		protected void DisplayContextMenuObjects( int x, int y )
		{
			System.Drawing.Point newPoint = new Point( x, y );
			contextMenuObjects.Show( cameraControl2, newPoint );
		}
		/// <summary>
		/// Clears all tool check marks, then checks the item for the tool reported by api. Any tool
		/// without its own case, including Select and Move, checks Select.
		/// </summary>
		protected void DisplayContextMenuTools( int x, int y )
		{
			ResetContext2Checkboxes();

			// Checkbox selection
			CommonTypesParms.drawingTool tool = CommonTypesParms.drawingTool.Undefined;
			api.GetDrawingTool( out tool );

			switch( tool )
			{
				case CommonTypesParms.drawingTool.Pan:
					menuItemPan.Checked = true;
					break;
				case CommonTypesParms.drawingTool.Freehand:
					menuItemFreehand.Checked = true;
					break;
				case CommonTypesParms.drawingTool.CaptureLine:
					menuItemToolsSausage.Checked = true;
					break;
				case CommonTypesParms.drawingTool.Spots:
					menuItemToolsSpots.Checked = true;
					break;
				case CommonTypesParms.drawingTool.Circle:
					menuItemCircle.Checked = true;
					break;
				case CommonTypesParms.drawingTool.Ruler:
					menuItemToolsRuler.Checked = true;
					break;
				case CommonTypesParms.drawingTool.Eraser:
					menuItemEraser.Checked = true;
					break;
				default:	// Select is default
					menuItemSelect.Checked = true;
					break;
			}

			System.Drawing.Point newPoint = new Point( x, y );
			contextMenuTools.Show( cameraControl2, newPoint );
		}
		/// <summary>
		/// Clears the check mark on each tool item that DisplayContextMenuTools can check.
		/// </summary>
		protected void ResetContext2Checkboxes()
		{
			menuItemPan.Checked = false;
			menuItemFreehand.Checked = false;
			menuItemToolsSausage.Checked = false;
			menuItemToolsSpots.Checked = false;
			menuItemCircle.Checked = false;
			menuItemToolsRuler.Checked = false;
			menuItemEraser.Checked = false;
			menuItemSelect.Checked = false;
		}
		protected void DisplayContextMenuSpots( int x, int y )
		{
			System.Drawing.Point newPoint = new Point( x, y );
			contextMenuSpots.Show( cameraControl2, newPoint );
		}
		#endregion

		#region IVideoControl Members
		/// <summary>
		/// Stores the name and, when it is not null, opens the file as a Bitmap and disposes it at
		/// once. A missing or unreadable image file therefore throws here.
		/// </summary>
		public void SetImageFilename( string filename )
		{
			imageFilename = filename;
			if( imageFilename != null )
				new Bitmap( filename ).Dispose();
		}
		/// <summary>
		/// Standard cursors are set through the Cursor property. Custom ones go through Win32
		/// SetCursor with the handles loaded in Load, and Freehand and Circle pick the Lcm variants
		/// when api.LcmOnly is set.
		/// </summary>
		public override void ResetCursor()
		{
			switch( _drawTool )
			{
				case drawingTool.Pan:
					this.Cursor = Cursors.Hand;
					break;
				case drawingTool.Freehand:
					if( api.LcmOnly )
						SetCursor( freehandLcmCursor );
					else
						SetCursor( freehandCursor );
					break;
				case drawingTool.CaptureLine:
					SetCursor( capturelineCursor );
					break;
				case drawingTool.Circle:
					if( api.LcmOnly )
						SetCursor( circleLcmCursor );
					else
						SetCursor( circleCursor );
					break;
				case drawingTool.Eraser:
					this.Cursor = Cursors.Cross;
					break;
				case drawingTool.Select:
					this.Cursor = Cursors.Arrow;
					break;
				case drawingTool.Move:
					this.Cursor = Cursors.SizeAll;
					break;
				case drawingTool.Ruler:
					SetCursor(rulerCursor);
					break;
				case drawingTool.Spots:
					SetCursor(spotCursor);
					break;
				default:
					this.Cursor = Cursors.Default;
					break;
			}
		}
		/// <summary>
		/// data must be a CustomCircleData; any other type makes the cast throw.
		/// </summary>
		public override void SetCustomCircle( object data )
		{
			CustomCircleData circleData = (CustomCircleData)data;
			dig.useCustomCircle = circleData.useCustomCircle;
			dig.customCircleDiam = circleData.diam;
		}
		public override int GetDevicesFound()
		{
			return cameraControl2.Devices.Length;
		}
		/// <summary>
		/// Sets up the focus helper for the given frame size and puts white balance into manual
		/// mode; always returns true.
		/// </summary>
		public override bool Initialize( int width, int height )
		{
			focus.Initialize( width, height );
			SetWhiteBalance( CommonTypesParms.camVCDchoices.Manual );
			return true;
		}
		/// <summary>
		/// When switching to Move, remembers the current tool so HandleMouseUp can return to it.
		/// Always returns false.
		/// </summary>
		public override bool SetDrawingTool( CommonTypesParms.drawingTool tool )
		{
			if( tool == CommonTypesParms.drawingTool.Move )
			{
				savedDrawingTool = GetDrawingTool();
			}
			UpdateDrawingTool(tool);
			return false;
		}
		public override CommonTypesParms.drawingTool GetDrawingTool()
		{
			return _drawTool;
		}
		/// <summary>
		/// Refused while an AVI capture is running. If live video is already running, starting is
		/// skipped and true is still returned.
		/// </summary>
		public override bool StartVideo()
		{
			if( cameraControl2 == null || aviRunning == true ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
			if( cameraControl2.LiveVideoRunning == false )
			{
				cameraControl2.LiveStart();
			}

			return true;
		}
		/// <summary>
		/// Snaps the current frame into memory, ignoring errors, and shows it with live display
		/// off. It then stops live video and turns LiveDisplay back on, so the next LiveStart shows
		/// live frames.
		/// </summary>
		public override bool StopVideo()
		{
			if( cameraControl2 == null || aviRunning == true ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
			if( cameraControl2.LiveVideoRunning == true )
			{
				try
				{
					cameraControl2.MemorySnapImage();
				}
				catch
				{
				}
				cameraControl2.LiveDisplay = false;
				cameraControl2.Display();
				cameraControl2.LiveStop();
				cameraControl2.LiveDisplay = true;
			}

			return true;
		}
		public override bool IsAviRunning()
		{
			return aviRunning;
		}
		/// <summary>
		/// Starts capture with the first listed compressor. On any exception, live video is
		/// restarted with display on and false is returned. While aviRunning is true, StartVideo,
		/// StopVideo and the snap methods refuse to run.
		/// </summary>
		public override bool StartAvi( string filename )
		{
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
			try
			{
				if( cameraControl2.AviCompressors[0] != null )
				{
					cameraControl2.AviStartCapture( filename, cameraControl2.AviCompressors[0].ToString() );
				}
				else
				{
					aviRunning = false;
					return false;
				}
				aviRunning = true;
			}
			catch
			{
				cameraControl2.LiveStop();
				cameraControl2.LiveDisplay = true;
				cameraControl2.LiveStart();
				aviRunning = false;
			}

			return aviRunning;
		}
		/// <summary>
		/// Always returns true and does not check the device.
		/// </summary>
		public override bool StopAvi()
		{
			cameraControl2.LiveDisplay = true;
			cameraControl2.AviStopCapture();
			aviRunning = false;
			return true;
		}
		/// <summary>
		/// Returns the exposure range in one of two modes, chosen by absoluteValues. Simple mode
		/// gives the integer range, a delta of 5 and linear increments. Absolute mode gives the
		/// float range from the absolute-value interface, a delta of 1 and non-linear increments.
		/// If that interface is not found, all outputs stay 0 and true is still returned.
		/// </summary>
		public override bool GetBrightnessRange( out float min, out float max, out float currentvalue, out bool linearIncrements, out float delta )
		{
			min = max = currentvalue = delta = 0;
			linearIncrements = true;
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
	
			VCDHelpers.VCDSimpleProperty VCDSimpleContainer = VCDHelpers.VCDSimpleModule.GetSimplePropertyContainer( cameraControl2.VCDPropertyItems );
			if( !absoluteValues )
			{
				min = VCDSimpleContainer.RangeMin( VCDHelpers.VCDIDs.VCDID_Exposure );
				max = VCDSimpleContainer.RangeMax( VCDHelpers.VCDIDs.VCDID_Exposure );
				currentvalue = VCDSimpleContainer.RangeValue[VCDHelpers.VCDIDs.VCDID_Exposure];
				delta = 5;
			}
			else
			{
				linearIncrements = false;
				ICImagingControl.VCDPropertyItem VCDItem = cameraControl2.VCDPropertyItems.FindItem( VCDHelpers.VCDIDs.VCDID_Exposure );
				if( VCDItem != null )
				{
					ICImagingControl.VCDPropertyElement VCDElement = VCDItem.Elements.FindElement( VCDHelpers.VCDIDs.VCDElement_Value );
					if( VCDElement != null )
					{
						ICImagingControl.VCDPropertyInterface VCDItfAbsValue = VCDElement.FindInterface( VCDHelpers.VCDIDs.VCDInterface_AbsoluteValue );
						if( VCDItfAbsValue != null )
						{
							ICImagingControl.VCDAbsoluteValueProperty VCDAbsolute = ( ICImagingControl.VCDAbsoluteValueProperty )VCDItfAbsValue;
                            min = ( float )VCDAbsolute.RangeMin;
                            max = ( float )VCDAbsolute.RangeMax;
                            currentvalue = ( float )VCDAbsolute.Value;
							delta = 1;
						}
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Auto exposure is switched off before the value is written, because a manual value needs
		/// auto off. Simple mode truncates the float to an int.
		/// </summary>
		public override bool SetBrightness( float valuef )
		{
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}

			if( !absoluteValues )
			{
				VCDHelpers.VCDSimpleProperty VCDSimpleContainer = VCDHelpers.VCDSimpleModule.GetSimplePropertyContainer( cameraControl2.VCDPropertyItems );
				ICImagingControl.VCDSwitchProperty VCDSwitch =
					VCDHelpers.VCDSimpleModule.fetchCheckedAutoItf( VCDHelpers.VCDIDs.VCDID_Exposure, cameraControl2.VCDPropertyItems );
				VCDSwitch.Switch = false;
				VCDSimpleContainer.RangeValue[VCDHelpers.VCDIDs.VCDID_Exposure] = (int)valuef;
			}
			else
			{
				// First absolute-mode call: finds the absolute interface, caches it with its
				// range, and writes the value only if it lies inside that range. An out-of-range
				// first value is dropped.
				if( AbsoluteValue == null )
				{
					// Must disable Auto in order to set manually
					ICImagingControl.VCDSwitchProperty VCDSwitch =
						VCDHelpers.VCDSimpleModule.fetchCheckedAutoItf( VCDHelpers.VCDIDs.VCDID_Exposure, cameraControl2.VCDPropertyItems );
					VCDSwitch.Switch = false;

					ICImagingControl.VCDPropertyItem VCDItem = cameraControl2.VCDPropertyItems.FindItem( VCDHelpers.VCDIDs.VCDID_Exposure );
					if( VCDItem != null )
					{
						ICImagingControl.VCDPropertyElement VCDElement = VCDItem.Elements.FindElement( VCDHelpers.VCDIDs.VCDElement_Value );
						if( VCDElement != null )
						{
							ICImagingControl.VCDPropertyInterface VCDItfAbsValue = VCDElement.FindInterface( VCDHelpers.VCDIDs.VCDInterface_AbsoluteValue );
							if( VCDItfAbsValue != null )
							{
								AbsoluteValue = ( ICImagingControl.VCDAbsoluteValueProperty )VCDItfAbsValue;
								AbsoluteValueMin = ( float )AbsoluteValue.RangeMin;
								AbsoluteValueMax = ( float )AbsoluteValue.RangeMax;
								if( valuef <= AbsoluteValueMax && valuef >= AbsoluteValueMin )
								{
									AbsoluteValue.Value = valuef;
								}
							}
						}
					}
				}
				else if( valuef >= AbsoluteValueMax  )
				{
					// Later calls clamp to the cached range. Example: with a range of 0.1 to 2, a
					// value of 3 writes 2 and a value of 0.05 writes 0.1.
					AbsoluteValue.Value = AbsoluteValueMax;
				}
				else if( valuef <= AbsoluteValueMin  )
				{
					AbsoluteValue.Value = AbsoluteValueMin;
				}
				else
				{
					AbsoluteValue.Value = valuef;
				}
			}
			return true;
		}
		/// <summary>
		/// Returns the gain range, current value and step from the simple property container. All
		/// outputs are 0 and the result is false when there is no valid device.
		/// </summary>
		public override bool GetGainRange( out int min, out int max, out int currentvalue, out int delta )
		{
			min = max = currentvalue = delta = 0;
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
	
			VCDHelpers.VCDSimpleProperty VCDSimpleContainer = VCDHelpers.VCDSimpleModule.GetSimplePropertyContainer ( cameraControl2.VCDPropertyItems );
			min = VCDSimpleContainer.RangeMin( VCDHelpers.VCDIDs.VCDID_Gain );
			max = VCDSimpleContainer.RangeMax( VCDHelpers.VCDIDs.VCDID_Gain );
			currentvalue = VCDSimpleContainer.RangeValue[VCDHelpers.VCDIDs.VCDID_Gain];
			delta = VCDSimpleContainer.Delta( VCDHelpers.VCDIDs.VCDID_Gain );
			return true;
		}
		/// <summary>
		/// Out-of-range gain values are logged and not applied, but the method still returns true.
		/// </summary>
		public override bool SetGain( int valueg )
		{
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
			VCDHelpers.VCDSimpleProperty VCDSimpleContainer = VCDHelpers.VCDSimpleModule.GetSimplePropertyContainer ( cameraControl2.VCDPropertyItems );
			if( valueg < VCDSimpleContainer.RangeMin( VCDHelpers.VCDIDs.VCDID_Gain ) || valueg > VCDSimpleContainer.RangeMax( VCDHelpers.VCDIDs.VCDID_Gain ) )
			{
				api.files.errorLogger.WriteToLog( string.Format( "VideoControl: Invalid set gain value [{0}].", valueg) );
			}
			else
			{
				VCDSimpleContainer.RangeValue[VCDHelpers.VCDIDs.VCDID_Gain] = valueg;
			}
			return true;
		}
		private bool GetSaturationRange( out int min, out int max, out int valueSat, out int delta )
		{
			return GetRangeProperty( VCDHelpers.VCDIDs.VCDID_Saturation, out min, out max, out valueSat, out delta );
		}
		private bool SetSaturation( int valueSat )
		{
			return SetRangeValue( VCDHelpers.VCDIDs.VCDID_Saturation, valueSat );
		}
		private bool GetHueRange( out int min, out int max, out int valueHue, out int delta )
		{
			return GetRangeProperty( VCDHelpers.VCDIDs.VCDID_Hue, out min, out max, out valueHue, out delta );
		}
		private bool SetHue( int valueHue )
		{
			return SetRangeValue( VCDHelpers.VCDIDs.VCDID_Hue, valueHue );
		}
		private bool GetWhiteBalBlueRange( out int min, out int max, out int valueWBB, out int delta )
		{
			return GetRangeProperty( VCDHelpers.VCDIDs.VCDElement_WhiteBalanceBlue, out min, out max, out valueWBB, out delta );
		}
		private bool SetWhiteBalBlue( int valueWBB )
		{
			return SetRangeValue( VCDHelpers.VCDIDs.VCDElement_WhiteBalanceBlue, valueWBB );
		}
		private bool GetWhiteBalRedRange( out int min, out int max, out int valueWBR, out int delta )
		{
			return GetRangeProperty( VCDHelpers.VCDIDs.VCDElement_WhiteBalanceRed, out min, out max, out valueWBR, out delta );
		}
		private bool SetWhiteBalRed( int valueWBR )
		{
			return SetRangeValue( VCDHelpers.VCDIDs.VCDElement_WhiteBalanceRed, valueWBR );
		}

		/// <summary>
		/// Shared getter for hue, saturation and the two white balance channels. propID is passed
		/// straight to the simple container, which here is given both item IDs and white balance
		/// element IDs.
		/// </summary>
		private bool GetRangeProperty( string propID, out int min, out int max, out int propVal, out int delta )
		{
			min = max = propVal = delta = 0;
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
	
			VCDHelpers.VCDSimpleProperty VCDSimpleContainer = VCDHelpers.VCDSimpleModule.GetSimplePropertyContainer( cameraControl2.VCDPropertyItems );
			min = VCDSimpleContainer.RangeMin( propID );
			max = VCDSimpleContainer.RangeMax( propID );
			delta = VCDSimpleContainer.Delta( propID );
			propVal = VCDSimpleContainer.RangeValue[propID];
			return true;
		}
		/// <summary>
		/// Writes propID when the value lies within its range. An out-of-range value is logged with
		/// a generic message and skipped, and true is returned either way.
		/// </summary>
		private bool SetRangeValue( string propID, int propVal )
		{
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
			VCDHelpers.VCDSimpleProperty VCDSimpleContainer = VCDHelpers.VCDSimpleModule.GetSimplePropertyContainer ( cameraControl2.VCDPropertyItems );
			if( propVal < VCDSimpleContainer.RangeMin( propID ) || 
				propVal > VCDSimpleContainer.RangeMax( propID ) )
			{
				api.files.errorLogger.WriteToLog( string.Format( "VideoControl: Invalid video property." ) );
			}
			else
			{
				VCDSimpleContainer.RangeValue[propID] = propVal;
			}
			return true;
		}
		/// <summary>
		/// bAuto reports the state of the white balance auto switch.
		/// </summary>
		public override bool GetWhiteBalance( out bool bAuto )
		{
			bAuto = false;
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
			ICImagingControl.VCDSwitchProperty VCDSwitch =
				VCDHelpers.VCDSimpleModule.fetchCheckedAutoItf( VCDHelpers.VCDIDs.VCDID_WhiteBalance, cameraControl2.VCDPropertyItems );
			bAuto = VCDSwitch.Switch;
			return true;
		}

		/// <summary>
		/// Auto and Manual set the auto switch directly. OneShot runs a single push only when auto
		/// is off; if auto is on, it returns true without changing anything.
		/// </summary>
		public override bool SetWhiteBalance( CommonTypesParms.camVCDchoices vcdsel )
		{
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}

			ICImagingControl.VCDSwitchProperty VCDSwitch =
				VCDHelpers.VCDSimpleModule.fetchCheckedAutoItf( VCDHelpers.VCDIDs.VCDID_WhiteBalance, cameraControl2.VCDPropertyItems );
			if( vcdsel == CommonTypesParms.camVCDchoices.Auto )
			{
				VCDSwitch.Switch = true;
			}
			else if( vcdsel == CommonTypesParms.camVCDchoices.Manual )
			{
				VCDSwitch.Switch = false;
			}
			else if( vcdsel == CommonTypesParms.camVCDchoices.OneShot )
			{
				// I believe that the camera must already be in Manual in order to run One Shot
				if( VCDSwitch.Switch )
					return true;

				VCDHelpers.VCDSimpleProperty VCDSimpleContainer = VCDHelpers.VCDSimpleModule.GetSimplePropertyContainer( cameraControl2.VCDPropertyItems );
				VCDSimpleContainer.OnePush( VCDHelpers.VCDIDs.VCDID_WhiteBalance );
			}
			return true;
		}
		/// <summary>
		/// Fills hue, saturation, white balance auto state and channels, and gain from the getters.
		/// Their return values are ignored, so with no device those fields read 0 or false.
		/// Brightness and Exposure are always 0.
		/// </summary>
		public override bool GetVideoProperties( out CommonTypesParms.camVCDprops camprops )
		{
			camprops = new CommonTypesParms.camVCDprops();
			camprops.Brightness = 0;
			int min, max, delta, val;
			GetHueRange( out min, out max, out val, out delta );
			camprops.Hue = val;
			GetSaturationRange( out min, out max, out val, out delta );
			camprops.Saturation = val;
			GetWhiteBalance( out camprops.WhitebalAuto );
			GetWhiteBalBlueRange( out min, out max, out val, out delta );
			camprops.WhitebalBlue = val;
			GetWhiteBalRedRange( out min, out max, out val, out delta );
			camprops.WhitebalRed = val;
			GetGainRange( out min, out max, out val, out delta );
			camprops.Gain = val;
			camprops.Exposure = 0;
			return true;
		}
		/// <summary>
		/// Given a camVCDprops, applies hue, saturation and the two white balance channels; gain is
		/// not applied. Given null, opens the library's property dialog and afterwards writes back
		/// the exposure value read before the dialog opened.
		/// </summary>
		public override bool SetVideoProperties( object prop )
		{
			if( prop != null )
			{
				// Apparently these are set (opposite) when the device is initialized, probably
				// only for the UVCMap camera... using ShowPropertyDialog() will show the prop
				// settings before they are modified by the program.
				CommonTypesParms.camVCDprops camprops = (CommonTypesParms.camVCDprops)prop;
				SetHue( camprops.Hue);
				SetSaturation( camprops.Saturation);
				SetWhiteBalBlue( camprops.WhitebalBlue);
				SetWhiteBalRed( camprops.WhitebalRed);
			}
			else
			{
				if( cameraControl2 == null ) return false;
				if( cameraControl2.DeviceValid == false )
				{
					return false;
				}
				float min, max, delta, val;
				bool bDummy;
				GetBrightnessRange( out min, out max, out val, out bDummy, out delta );
				cameraControl2.ShowPropertyDialog();
				SetBrightness( val );
			}
			return true;
		}
		/// <summary>
		/// Not allowed when the control uses its default display size. For zoom above 1, the
		/// display origin moves by (1 - zoom) / 2 of the control size so the centre stays in place.
		/// Example: zoom 2 on 1024x768 gives an offset of -0.5, so top is -384 and left is -512.
		/// dig's box is scaled by the same factor.
		/// </summary>
		public override bool ZoomLiveVideo( float zoomfactor )
		{
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
			if( cameraControl2.LiveDisplayDefault == true ) return false;

			cameraControl2.LiveDisplay = false;
			cameraControl2.LiveDisplayZoomFactor = zoomfactor;
			if( zoomfactor > 1.0 )
			{
				float offset = (1.0f - zoomfactor)/2.0f;
				cameraControl2.LiveDisplayTop = (int)(this.Height * offset  );
				cameraControl2.LiveDisplayLeft = (int)(this.Width * offset );
			}
			else if( zoomfactor <= 1.0 )
			{
				cameraControl2.LiveDisplayTop = 0;
				cameraControl2.LiveDisplayLeft = 0;
			}
			cameraControl2.LiveDisplay = true;
			cameraControl2.Update();
			dig.boxx = this.Width * zoomfactor;
			dig.boxy = this.Height * zoomfactor;
			return true;
		}
		/// <summary>
		/// Enables the overlay and fills the whole overlay with black.
		/// </summary>
		public override bool ClearOverlay()
		{
			if( cameraControl2 == null ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}

			OverlayBitmap ob;
			ob = cameraControl2.OverlayBitmap;
			ob.Enable = true;
			ob.Fill( Color.Black );
			return true;
		}
		/// <summary>
		/// Full overlay redraw. dig draws the items (o is passed through; callers here pass -1),
		/// then the stored crosshair when its coordinates are not negative, then the laser markers
		/// when ShowLaserLocations is on. The graphics obtained from GetGraphics is released and
		/// disposed before returning.
		/// </summary>
		public override bool UpdateOverlay( object o, int xpos, int ypos, Color clr )
		{
			// Have to exit here until the video camera is initialized
			if( api == null )
				return false;
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return false;

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;

			dig.DrawItems( g, o, cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height );
			if( CrossHairPixelX >= 0 && CrossHairPixelY >= 0 )
			{
				// A positive micron diameter draws a crosshair scaled with zoom; zero uses the
				// fixed-size form.
				if( CrossHairMicronDiam > 0.0f )
					dig.DrawCrossHairs( g, CrossHairPixelX, CrossHairPixelY, CrossHairColor, CrossHairMicronDiam,
						cameraControl2.Height, cameraControl2.LiveDisplayZoomFactor);
				else
					dig.DrawCrossHairs( g, CrossHairPixelX, CrossHairPixelY, CrossHairColor, 
						cameraControl2.Height);
			}
			if( ShowLaserLocations )
				DrawLocatedLasers(g);

			ob.ReleaseGraphics( g );
			g.Dispose();

			return true;
		}
		/// <summary>
		/// Refreshes both markers from the api's pixel positions. The IR cross is drawn only when a
		/// cap is active on the slide and the IR laser has been located; the UV circle is drawn
		/// every time. Always returns true.
		/// </summary>
		private bool DrawLocatedLasers( Graphics g )
		{
			// following draw ins are below the zoom because this is the
			// way it was when I cam here
			// So we have to use the zoom parameter to automatically recenter
			// the pixel laser x,y offset

			if( api.ActiveCapOnSlide() && api.IRLocated )
			{
				api.GetPixelPosition( HardwareManager.hardwareMember.CompoundLaserBIndex,
					out _markerIR.pixelX, out _markerIR.pixelY );
				dig.DrawCrossOnOverlay( g, _markerIR.pixelX, _markerIR.pixelY, 
					_markerIR.color, _markerIR.pixelHeight );
			}

			api.GetPixelPosition( HardwareManager.hardwareMember.CompoundLaserAIndex,
				out _markerUV.pixelX, out _markerUV.pixelY );
			dig.DrawCircleOnOverlay( g, _markerUV.pixelX, _markerUV.pixelY, 
				_markerUV.color, _markerUV.pixelRadius );

			return true;
		}
		/// <summary>
		/// Has dig redraw the selected items on the overlay. Returns false in simulation mode when
		/// there is no device.
		/// </summary>
		public override bool UpdateSelectedItems( bool drawSpots )
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return false;

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;

			dig.UpdateSelectedItems( g, drawSpots, cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height );

			ob.ReleaseGraphics( g );
			g.Dispose();
			return true;
		}
		/// <summary>
		/// Has dig redraw one item in its highlighted state, located by group and item index.
		/// </summary>
		public override bool UpdateHighlightedItem( int captureGroupIndex, int itemIndex )
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return false;

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;

			dig.UpdateHighlightedItem( g, captureGroupIndex, itemIndex, 
				cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height  );

			ob.ReleaseGraphics( g );
			g.Dispose();
			return true;
		}
		/// <summary>
		/// Has dig redraw a single item, including its spots when drawSpots is set.
		/// </summary>
		public override bool UpdateItem( int cgIndex, int itemIndex, bool drawSpots )
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return false;

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;

			dig.UpdateItem( g, cgIndex, itemIndex, drawSpots,
				cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height );

			ob.ReleaseGraphics( g );
			g.Dispose();
			return true;
		}
		/// <summary>
		/// Has dig redraw every item of capture group cgIndex.
		/// </summary>
		public override bool UpdateItems( int cgIndex, bool drawSpots )
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return false;

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;

			dig.UpdateItems( g, cgIndex, drawSpots, 
				cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height );

			ob.ReleaseGraphics( g );
			g.Dispose();
			return true;
		}
		/// <summary>
		/// Snaps a frame and saves it. A width or height of 0 saves a full-size image through
		/// api.image; any other size saves a BMP thumbnail. The overlay is drawn or cleared first
		/// according to SaveImageWithOverlay, and a cleared overlay is redrawn at the end. The file
		/// is then registered with api.AddImage; a failure there is logged and returns false.
		/// </summary>
		public override bool SaveImageToFile( string filename, int width, int height )
		{
			bool bSnapFailed = true;
			int nSnapTries = 2;

			if( cameraControl2 == null || aviRunning == true ) return false;
			if( cameraControl2.DeviceValid == false )
			{
				return false;
			}
			if( filename == "" ) return false;

			if( api.image.SaveImageWithOverlay )
			{
				UpdateOverlay(-1, 0, 0, Color.Black);
			}
			else
			{
				ClearOverlay();
			}

			// Two snap attempts are made. Each failure posts the error and restarts live video
			// before the next try, and after two failures nothing is saved.
			for( int i=0; i<nSnapTries; i++ )
			{
				try
				{
					cameraControl2.MemorySnapImage();
					bSnapFailed = false;
				}
				catch(Exception e )
				{
					string err = "Snap image failed: {0}";
					api.UpdateStatusBarLog( string.Format( err, e.Message ), null, null, null );
					cameraControl2.LiveStop();
					cameraControl2.LiveStart();
					cameraControl2.LiveDisplay = true;
					continue;
				}
				break;
			}
			if( bSnapFailed )
				return false;

			// Full-size path: width and height become the control size, which also decides the
			// image type below.
			if( width == 0 || height == 0 )
			{
				width = cameraControl2.Width;
				height = cameraControl2.Height;

				Image fullim = null;
				try
				{
					// SaveImageWithOverlay could have had a problem with movements in
					// the stage... so redo snap to remove the bad image
					cameraControl2.MemorySnapImage();
					// A second snap replaces the frame taken above, and the buffer's bitmap is
					// cloned so the saved image does not depend on later snaps.
					fullim = (Image)cameraControl2.ImageActiveBuffer.Bitmap.Clone();
				}
				catch(Exception e )
				{
					string err = "Snap image failed: {0}";
					api.UpdateStatusBarLog( string.Format( err, e.Message ), null, null, null );
					cameraControl2.LiveStop();
					cameraControl2.LiveStart();
					cameraControl2.LiveDisplay = true;
					return false;
				}
				ImagePropValues imvalues = api.GetImagePropValues();// Uses current width not from file
				api.image.SaveImageToFile( filename, fullim, imvalues);
				fullim.Dispose();
				fullim = null;
			}
			else
			{
                // Sized path: the buffer is written to a temporary file beside the target. It is
                // reloaded, shrunk with GetThumbnailImage and saved as BMP under the final name,
                // and the temporary file is deleted.
                string tempfile = filename + ".temp";

				try
				{
                    cameraControl2.MemorySaveImage( tempfile );
				}
				catch(Exception e )
				{
					string err = "Memory Save image failed: {0}";
					api.UpdateStatusBarLog( string.Format( err, e.Message ), null, null, null );
					cameraControl2.LiveStop();
					cameraControl2.LiveStart();
					cameraControl2.LiveDisplay = true;
					return false;
				}

				Image full;
				Image thumb;
				full = new Bitmap( tempfile );
				thumb = full.GetThumbnailImage( width, height, null, IntPtr.Zero );
				thumb.Save( filename, System.Drawing.Imaging.ImageFormat.Bmp );
				full.Dispose();
				thumb.Dispose();
				File.Delete( tempfile );
			}

			string info;
			if( api != null )
			{
				CommonTypesParms.imageTypes imageType ;
				// Only the configured thumbnail size counts as an Overview image; every other
				// size, including full size, is an IndividualCapLocation image.
				if( width == api.image.ThumbnailWidth && height == api.image.ThumbnailHeight )
				{
					imageType = CommonTypesParms.imageTypes.Overview;
				}
				else
				{
					imageType = CommonTypesParms.imageTypes.IndividualCapLocation;
				}
				if( !api.AddImage( imageType, filename, width, height, out info ) )
				{
					api.files.errorLogger.WriteToLog( info );
					return false;
				}
			}
			if( !api.image.SaveImageWithOverlay )
			{
				UpdateOverlay(-1, 0, 0, Color.Black);
			}

			return true;
		}
		public override void GetVideoSelectionPoints(out int startx, out int starty,out int endx, out int endy)
		{
			startx = startSelectionPoint.X;
			starty = startSelectionPoint.Y;
			endx = endSelectionPoint.X;
			endy = endSelectionPoint.Y;
		}
		/// <summary>
		/// Stores the rectangle as two corner points, in the same pixel units that
		/// GetVideoSelectionPoints returns.
		/// </summary>
		public override void SetVideoSelectionPoints(int startx, int starty,int endx, int endy)
		{
			startSelectionPoint.X = startx;
			startSelectionPoint.Y = starty;
			endSelectionPoint.X = endx;
			endSelectionPoint.Y = endy;
		}
		/// <summary>
		/// The out parameters offsetx and offsety hide the fields of the same name, so the stored
		/// offsets are not changed here.
		/// </summary>
		public override void GetZoomFactor( out float zoomfactor, out float offsetx, out float offsety, out float videoOffsetx, out float videoOffsety )
		{
			zoomfactor = cameraControl2.LiveDisplayZoomFactor;
			dig.GetOffsets( cameraControl2.Width, cameraControl2.Height, 
				out offsetx, out offsety, 
				out videoOffsetx, out videoOffsety, -1, false);
		}
		/// <summary>
		/// Returns a new bitmap of the snapped frame, which the caller must dispose. Returns null
		/// when AVI is running, when no device is valid, or when both snap attempts fail. Live
		/// video is started if it was stopped and is left running afterwards.
		/// </summary>
		public override Bitmap SaveImage( int width, int height )
		{
			bool bSnapFailed = true;
			int nSnapTries = 2;

			if( cameraControl2 == null || aviRunning == true ) return null;

			if( cameraControl2.DeviceValid == false )
			{
				return null;
			}
			if( !cameraControl2.LiveVideoRunning )
			{
				cameraControl2.LiveStart();
			}

			for( int i=0; i<nSnapTries; i++ )
			{
				try
				{
					cameraControl2.MemorySnapImage();
					bSnapFailed = false;
					tOutCount = 0;
				}
				catch(Exception e )
				{
					// tOutCount persists across calls, so live video is restarted only after more
					// than three consecutive failures. Example: call one fails twice (1, then 2)
					// and returns null. In call two, the first failure makes 3 and the second
					// makes 4, which restarts live video and resets the count.
					tOutCount++;
					string err = "Snap image failed {1}: {0}";
					api.UpdateStatusBarLog( string.Format( err, e.Message, tOutCount ), null, null, null );

					if( tOutCount > 3 )
					{
						cameraControl2.LiveStop();
						Thread.Sleep(100);
						cameraControl2.LiveStart();
						cameraControl2.LiveDisplay = true;
						tOutCount = 0;
					}

					continue;
				}
				break;
			}
			if( bSnapFailed )
				return null;

			// The frame is copied into a new Bitmap. It is returned as-is when no size is given or
			// the size equals the control's; otherwise a thumbnail is returned and the full image
			// is disposed.
			Bitmap fullim = new Bitmap( cameraControl2.ImageActiveBuffer.Bitmap );
			if( width == 0 || height == 0 || (width == cameraControl2.Width && height == cameraControl2.Height) )
			{
				return fullim;
			}
			Image thumb = fullim.GetThumbnailImage( width, height, null, IntPtr.Zero );
			fullim.Dispose();

			return (Bitmap)thumb;
		}
		/// <summary>
		/// Snaps a full-size frame and lets the focus helper measure it. Any exception is written
		/// to the log and the method returns false.
		/// </summary>
		public override bool GetFocusBrightness( out float focusValue, out float brightnessValue )
		{
			bool bRes = true;

			focusValue = brightnessValue = 0;
			Bitmap fullim;
			try
			{
				fullim = SaveImage( cameraControl2.Width, cameraControl2.Height );
				focus.FindAFBrightness( fullim, out focusValue, out brightnessValue );
				fullim.Dispose();
			}
			catch( Exception e )
			{
				string msg = string.Format( "VideoControl Error: {0}", e.Message );
				api.WriteToLog( msg );
				bRes = false;
			}
			return bRes;
		}
		/// <summary>
		/// Steps the exposure toward a target brightness index. The direction is fixed by the first
		/// measurement. The loop ends when the target is passed, when the error is within 5% of the
		/// target, when the step would fall below 0, when an increase would exceed
		/// MaxAutoBrightness, or after MaxBrightnessSteps iterations. Returns the last exposure set
		/// and the last measured index, and always returns true.
		/// </summary>
		public override bool SetAutoBrightness( float tgtBIndex, out float curBIndex, out float brightnessValue, int incStep )
		{
			// We need this option because this is where we start taking images, and overlapping that with
			// extreme Stage motion is not a good thing
			// Increment is in step not abs brightness units

			bool bIncreaseBrightness = false;
			float focus = 0;
			float brightness = 0;
			float newbrightness;

			// Get current settings just in case not set
			float min, max, cur, delta;
			bool dIncs = false;
			GetBrightnessRange( out min,out max,out cur, out dIncs, out delta );

			// An exposure above the auto ceiling is pulled down to it first. After each change the
			// code waits 50 ms plus 1000 times the value before measuring; for example, 0.2 waits
			// 250 ms.
			if( cur > MaxAutoBrightness )
			{
				cur = MaxAutoBrightness;
				SetBrightness( cur );
				Thread.Sleep( 50 + (int)(1000*cur) );
			}

			GetFocusBrightness( out focus, out brightness );

			// Adjust in steps to avoid oscilations
			bIncreaseBrightness = ( tgtBIndex > brightness );
			// The code works in logarithmic steps rather than absolute units. Example: with
			// incStep 2, step 40 becomes 42 when increasing or 38 when decreasing.
			int newstep = BrightnessAbsToSteps( cur );
			int movestep = incStep * (bIncreaseBrightness ? 1 : -1);
			int counter = 0;

			while( bIncreaseBrightness ? tgtBIndex > brightness : tgtBIndex < brightness )
			{
				// Example: target 100 and measured 97 give |3 / 100| = 0.03, which is below 0.05,
				// so no further step is taken.
				if( Math.Abs( (tgtBIndex-brightness)/ tgtBIndex ) < 0.05 )
					break;
				newstep += movestep;
				if( newstep < 0 )
					break;
				newbrightness = BrightnessStepsToAbs( newstep );
				if( newbrightness > MaxAutoBrightness )
				{
					if( bIncreaseBrightness ) break;
				}
				SetBrightness( newbrightness );
				cur = newbrightness;
				Thread.Sleep( 50 + (int)(1000*cur) );
				counter++;
				if( counter > MaxBrightnessSteps )
					break;
				GetFocusBrightness( out focus, out brightness );
			}
			brightnessValue = cur;
			curBIndex = brightness;
			return true;
		}

		/// <summary>
		/// The step is the rounded log, base 1.1707, of absVal times 10000; non-positive values map
		/// to step 1. Example: 0.0001 gives the log of 1, which is step 0.
		/// </summary>
		private int BrightnessAbsToSteps( float absVal )
		{
			if( absVal <= 0.0f )
				return 1;
			return( Convert.ToInt32( Math.Log( absVal*10000.0f, 1.1707 ) ) );
		}
		/// <summary>
		/// Inverse of BrightnessAbsToSteps. Step 0 gives 0.0001, and step 10 gives about 0.0001 ×
		/// 4.84 = 0.000484.
		/// </summary>
		private float BrightnessStepsToAbs( int stepVal )
		{
			return (float)(0.0001 * Math.Pow( 1.1707, stepVal ));
		}
		/// <summary>
		/// Stores the crosshair for later UpdateOverlay calls and draws it at once. Negative
		/// coordinates only store the cleared state and return true. Live video is started
		/// temporarily if it was stopped, and stopped again after drawing. getClickPoint zeroes
		/// startPoint and lastButton, so GetNextMouseClick reads (0, 0) and button 0 until the next
		/// mouse down.
		/// </summary>
		public override bool DrawCrossHairs( int pixelx, int pixely, Color c, bool getClickPoint)
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return false;

			CrossHairPixelX = pixelx;
			CrossHairPixelY = pixely;
			CrossHairColor = c;
			CrossHairMicronDiam = 0.0f;
			if( pixelx < 0 || pixely < 0 )
				return true;

			bool bLiveRunning = cameraControl2.LiveVideoRunning;
			if( bLiveRunning == false )
				cameraControl2.LiveStart();

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;
			dig.DrawCrossHairs( g, pixelx, pixely, c, cameraControl2.Height );

			ob.ReleaseGraphics( g );
			g.Dispose();

			if( getClickPoint )
			{
				startPoint.X = 0;
				startPoint.Y = 0;
				lastButton = 0;
			}
			if( bLiveRunning == false )
				cameraControl2.LiveStop();
			return true;
		}
		/// <summary>
		/// Same as the other overload, but with a diameter in microns scaled by zoom. It leaves the
		/// click point alone.
		/// </summary>
		public override bool DrawCrossHairs( int pixelx, int pixely, float micronDiam, Color c)
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return false;

			CrossHairPixelX = pixelx;
			CrossHairPixelY = pixely;
			CrossHairColor = c;
			CrossHairMicronDiam = micronDiam;
			if( pixelx < 0 || pixely < 0 )
				return true;

			bool bLiveRunning = cameraControl2.LiveVideoRunning;
			if( bLiveRunning == false )
				cameraControl2.LiveStart();

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;
			dig.DrawCrossHairs( g, pixelx, pixely, c, micronDiam, cameraControl2.Height,
				cameraControl2.LiveDisplayZoomFactor);

			ob.ReleaseGraphics( g );
			g.Dispose();
			if( bLiveRunning == false )
				cameraControl2.LiveStop();
			return true;
		}
		/// <summary>
		/// Radius is in microns and scaled with zoom. Unlike the methods above, it returns false
		/// without a valid device even outside simulation.
		/// </summary>
		public override bool DrawCircleOnOverlay( int pixelx, int pixely, Color c, float micronRadius )
		{
			if( !cameraControl2.DeviceValid )
				return false;

			bool bLiveRunning = cameraControl2.LiveVideoRunning;
			if( bLiveRunning == false )
				cameraControl2.LiveStart();

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;
			dig.DrawCircleOnOverlay( g, pixelx, pixely, c, micronRadius, cameraControl2.LiveDisplayZoomFactor);

			ob.ReleaseGraphics( g );
			g.Dispose();
			if( bLiveRunning == false )
				cameraControl2.LiveStop();
			return true;
		}
		/// <summary>
		/// Pixel-radius overload. DrawSpotLocationUV reaches this one because the marker radius is
		/// an int.
		/// </summary>
		private	bool DrawCircleOnOverlay(int pixelx, int pixely, Color c, int pixelRadius )
		{
			if( !cameraControl2.DeviceValid )
				return false;

			bool bLiveRunning = cameraControl2.LiveVideoRunning;
			if( bLiveRunning == false )
				cameraControl2.LiveStart();

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;
			// Zoom may not be needed here since we are using the pixel radius
			dig.DrawCircleOnOverlay( g, pixelx, pixely, c, pixelRadius );

			ob.ReleaseGraphics( g );
			g.Dispose();
			if( bLiveRunning == false )
				cameraControl2.LiveStop();
			return true;
		}
		/// <summary>
		/// Draws a cross of the given pixel height, with the same temporary live start and stop as
		/// the circle methods.
		/// </summary>
		private	bool DrawCrossOnOverlay(int pixelx, int pixely, Color c, int height )
		{
			if( !cameraControl2.DeviceValid )
				return false;

			bool bLiveRunning = cameraControl2.LiveVideoRunning;
			if( bLiveRunning == false )
				cameraControl2.LiveStart();

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;
			dig.DrawCrossOnOverlay( g, pixelx, pixely, c, height );

			ob.ReleaseGraphics( g );
			g.Dispose();
			if( bLiveRunning == false )
				cameraControl2.LiveStop();
			return true;
		}
		/// <summary>
		/// Moves the UV marker and draws it right away. UpdateOverlay redraws it later from the api
		/// position when laser locations are shown.
		/// </summary>
		public override bool DrawSpotLocationUV(int pixelx, int pixely)
		{
			_markerUV.pixelX = pixelx;
			_markerUV.pixelY = pixely;
			return( DrawCircleOnOverlay( _markerUV.pixelX, _markerUV.pixelY, _markerUV.color, _markerUV.pixelRadius ) );
		}
		/// <summary>
		/// Moves the IR marker and draws its cross right away, regardless of whether the IR laser
		/// has been located.
		/// </summary>
		public override bool DrawSpotLocationIR(int pixelx, int pixely)
		{
			_markerIR.pixelX = pixelx;
			_markerIR.pixelY = pixely;
			return( DrawCrossOnOverlay( _markerIR.pixelX, _markerIR.pixelY, _markerIR.color, _markerIR.pixelHeight ) );
		}
		/// <summary>
		/// The flag is kept both in this control and in dig.
		/// </summary>
		public override void SetScale( bool enable )
		{
			scaleEnabled = enable;
			dig.scaleEnabled = enable;
		}
		/// <summary>
		/// Passes the point and mouse state to dig's ruler, which uses the control width and the
		/// caller's zoom factor.
		/// </summary>
		public override void DrawRuler( int ex, int ey, bool mouseup, bool erase, float zoomfactor )
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return;

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;
			dig.DrawRuler( g, ex, ey, mouseup, erase, cameraControl2.Width, zoomfactor);
			ob.ReleaseGraphics( g );
			g.Dispose();
		}
		/// <summary>
		/// dig draws its scale in red on the overlay.
		/// </summary>
		public override void DrawScale( int ex, int ey, int width, int height )
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return;

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;
			dig.DrawScale1( g , Color.Red );
			ob.ReleaseGraphics( g );
			g.Dispose();
		}

		/// <summary>
		/// Does not wait for a click: it returns the last mouse-down point and button immediately
		/// and always returns true.
		/// </summary>
		public override bool GetNextMouseClick(out int clickedX, out int clickedY, out int button)
		{
			clickedX = startPoint.X;
			clickedY = startPoint.Y;
			button = lastButton;
			return true;
		}
		public override void SetFluorescence( bool FluorOn )
		{

		}
		/// <summary>
		/// setParams reapplies the designer settings. The first device name is tried with RGB565
		/// grabbing; if the device is still not valid, the second name is tried with RGB555. Errors
		/// are posted to the status bar, and the method returns true unless the control is null, so
		/// callers check DeviceValid themselves.
		/// </summary>
		private bool SetupICImagingControl( bool setParams )
		{
			if( setParams )
			{
				try
				{
					cameraControl2.LiveDisplayDefault = false;
					cameraControl2.LiveDisplayHeight = 768;	// Camera is 24 x 18 (4/3)
					cameraControl2.LiveDisplayWidth = 1024;
					cameraControl2.Location = new System.Drawing.Point(0, 0);
					cameraControl2.MemorySnapTimeout = 40000;
					cameraControl2.Name = "cameraControl2";
					cameraControl2.Size = new System.Drawing.Size(1024, 768);
					cameraControl2.TabIndex = 0;
				}
				catch
				{
					api.UpdateStatusBarLog( "VideoControl: Error setting up camera control.", null, null, null );
				}
			}
			if( cameraControl2 == null ) return false;
			try
			{ 
				cameraControl2.Device = "DFx 31AF03";
				cameraControl2.VideoFormat = "UYVY (1024x768)";
				cameraControl2.MemoryCurrentGrabberColorformat = TIS.Imaging.ICImagingControlColorformats.ICRGB565;

				// Display's zoom manipulations.
				cameraControl2.LiveDisplayZoomFactor = 1f;
	
				api.UpdateStatusBarLog( "VideoControl: Video device set to DFx 31AF03 camera.", null, null, null );
			}
			catch
			{
				api.UpdateStatusBarLog( "VideoControl: Error finding DFx 31AF03 camera.", null, null, null );
			}

			if( cameraControl2.DeviceValid == false )
			{
				try
				{ 
					cameraControl2.Device = "DFx 31F03"; // To be UV Mapping Camera
					cameraControl2.VideoFormat = "UYVY (1024x768)";
					cameraControl2.MemoryCurrentGrabberColorformat = TIS.Imaging.ICImagingControlColorformats.ICRGB555;

					// Display's zoom manipulations.
					cameraControl2.LiveDisplayZoomFactor = 1f;
	
					api.UpdateStatusBarLog( "VideoControl: Video device set to DFx 31F03 camera.", null, null, null );
				}
				catch
				{
					api.UpdateStatusBarLog( "VideoControl: Error finding DFK 31F03 camera.", null, null, null );
				}
			}
			return true;
		}
		/// <summary>
		/// Startup order: timer, api lookup, device setup, device check, brightness, stage
		/// coefficients, focus setup, cursors, message filter, then dig. With no valid device a
		/// message is shown and the state becomes Shutdown, but loading continues.
		/// </summary>
		private void UserControlICImaging_Load(object sender, System.EventArgs e)
		{
			// Start the timers
			videoTimer.Start();

			// ***********************Note***********************************
			// cameraControl2 >MUST< be instanced as ICImagingControl....
			// Compiles OK as ICImagingControlClass.
			// *******************End of Note********************************
			GetParentsApiInterface();
			if( !SetupICImagingControl( false ) )
				return;

			// Validate a camera device.
			float minbri,maxbri, curbri, delbri;
			bool dummy;
			float min, max, cur, del;

			if (cameraControl2.DeviceValid == false)
			{
				MessageBox.Show( api.GetMessage( FileManager.msgID.VideoDeviceNotFound ) );
				State = CommonTypesParms.hardwareState.Shutdown;
			}
			else
			{
				// The first device works in absolute exposure units. It starts at minimum
				// exposure, and its maximum sets both the auto ceiling and the step limit.
				if( cameraControl2.Device == "DFx 31AF03" )
				{
					// IC Imaging Brightness set to absolute values
					absoluteValues = true;
					GetBrightnessRange( out minbri,out maxbri,out curbri,out dummy,out delbri );
					SetBrightness(minbri);
					cameraControl2.LiveStart();
					// Used for Auto Brightness (needs to be less than max abs brightness)
					MaxBrightnessSteps = BrightnessAbsToSteps( maxbri );
					MaxAutoBrightness = maxbri;
				}
				else if( cameraControl2.Device == "DFx 31F03" || cameraControl2.Device == "DFK 31F03" )
				{
					// The second device name starts at one eighth of its exposure range; for
					// example, a range of 0 to 800 gives 100.
					GetBrightnessRange( out min,out max,out cur, out dummy, out del );
					SetBrightness( (max - min) / 8.0f );
					cameraControl2.LiveStart();
				}
				// Records the device name only when a valid device was found.
				cameraDevice = cameraControl2.Device;
			}

			int i;
			for( i=0; i<10; i++ )
				pixelmicron[i] = 1.0f;

			// The stage XML supplies the per-objective coefficients. A deserialization error is
			// logged, the stream is closed, and the 1.0 defaults stay.
			string filename = api.files.GetXMLFilename( FileManager.XMLFile.Stage, false );
			FileStream fileStream = new FileStream( filename, System.IO.FileMode.Open );
			FileManager.stageSerializer sser = null;
			try
			{
				XmlSerializer ser = new XmlSerializer(typeof(FileManager.stageSerializer));
				sser = (FileManager.stageSerializer)ser.Deserialize( fileStream );
				fileStream.Close();
			}
			catch
			{
				fileStream.Close();
				string err = api.GetMessage( FileManager.msgID.ExceptionDeserializingXMLFile );
				api.files.errorLogger.WriteToLog( string.Format( err, "VideoControl", filename ) );
			}

			if( sser != null )
			{
				pixelmicron[0] = sser.CoefficientObjective2X;
				pixelmicron[1] = sser.CoefficientObjective4X;
				pixelmicron[2] = sser.CoefficientObjective10X;
				pixelmicron[3] = sser.CoefficientObjective20X;
				pixelmicron[4] = sser.CoefficientObjective40X;
				pixelmicron[5] = sser.CoefficientObjective60X;
				pixelmicron[6] = sser.CoefficientObjective100X;
			}

			
			Initialize( cameraControl2.Width, cameraControl2.Height );
			endSelectionPoint.X = cameraControl2.Width;
			endSelectionPoint.Y = cameraControl2.Height;

			// Cursor files are loaded by relative name, so they are looked up from the process's
			// current directory.
			freehandCursor = LoadCursorFromFile("pen.cur");
			circleCursor = LoadCursorFromFile("circle.cur");
			capturelineCursor = LoadCursorFromFile("captureline.cur");
			spotCursor = LoadCursorFromFile("spot.cur");
			rulerCursor = LoadCursorFromFile("ruler.cur");
			freehandLcmCursor = LoadCursorFromFile("penLCM.cur");
			circleLcmCursor = LoadCursorFromFile("circleLCM.cur");

			// The filter needs thisControl before it is added, because it reads the control on
			// every key or mouse message it handles.
			msgFilter.thisControl = this;
			Application.AddMessageFilter(msgFilter);

			// dig starts with its centre at 0,0 and a box equal to the live display size;
			// ZoomLiveVideo rescales the box later.
			dig = new DIGraphics( api );
			dig.graphicscenterx = 0;
			dig.graphicscentery = 0;
			dig.boxx = cameraControl2.LiveDisplayWidth;
			dig.boxy = cameraControl2.LiveDisplayHeight;

			if( api != null )
			{
				CapsEnabled = api.container.GetTotalCapLocations() > 0;
			}
		}
		/// <summary>
		/// Routes a mouse press. The right button opens the context menu for the spot, item or
		/// empty area under the pointer. With Select, a left press selects the nearest item and
		/// relocates the selection. Otherwise dig processes the press for the current tool, and Pan
		/// also marks the stage as grabbed and updates its region info.
		/// </summary>
		private void cameraControl2_MouseDown(object sender, TIS.Imaging.ICImagingControl.MouseEventArgs e)
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return;
			// Read by the message filter while the button is held; cleared on mouse up.
			camMouseDown = true;
			if( cameraControl2 == null ) return;
 
			// Zoom adjust mouse points
			dig.GetOffsets( cameraControl2.Width, cameraControl2.Height, 
				out offsetx, out offsety, out float offsetvx, out float offsetvy, -1, true );

			// Pixel to micron conversion is 1 / (zoom × pixels per micron). Example: 2 pixels per
			// micron at zoom 1 gives 0.5, so x = 200 becomes 100 + offsetx.
			float conversion = api.hardware.MicronToPixel( 1.0f );
			conversion = 1.0f/(cameraControl2.LiveDisplayZoomFactor * conversion);
			float xadj = (e.x * conversion) + offsetx;
			float yadj = (e.y * conversion) + offsety;

			PointF p = new PointF( xadj, yadj );

			// Right Mouse Down
			object[] objs = new Object[2];
			// x and y are boxed for Invoke into the contextPopup delegate.
			objs[0] = e.x;
			objs[1] = e.y;

			DrawingItems.DrawingItem itmin = null;
			DrawingItems.DrawingItem itm = null;
			int itmindex = -1;
			bool bProcessed = false;
			lastPoint.X = e.x;
			lastPoint.Y = e.y;

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;

			// Right button: capture groups 0 to 3 are searched in order, and the first group with a
			// spot or item near the point wins.
			if( e.Button == MouseButtons.Right )
			{
				for( int i=0; i<4; i++ )
				{
					// For each group, finds the nearest item, the nearest laser spot index, and
					// the item's position by identity. When the item is not in the group, the scan
					// ends at NumberItems.
					itm = api.captureGroup.FindDrawingItemNearPoint( i,  p );
					itmindex = api.captureGroup.FindLaserSpotIndexNearPoint( i, p );
					int itmindex2=0;
					for( itmindex2=0; itmindex2<api.captureGroup.NumberItems(i); itmindex2++ )
					{
						itmin = api.captureGroup.GetDrawingItem( i, itmindex2 );
						if( itmin == itm )
							break;
					}
					// A spot hit wins over an item hit in the same group and opens the spot menu.
					// Cut sequences force LCM Only checked and locked; other items show their own
					// LCM state only when caps exist.
					if( itmindex != -1 )
					{
						// Always select spot item (writes over other non-spot selections)
						if( itm != null )
						{
							dig.DeselectAndSelectItems( g, i, itmindex2, 
								cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height,
								e.ModifierKeys == Keys.Control );

							if( itm.Primitive.Type == drawingPrimitiveTypes.cutsequence 
								|| itm.Primitive.Type == drawingPrimitiveTypes.cutsequenceClosed )
							{
								menuItemSpotsLcmOnly.Checked = true;
								menuItemSpotsLcmOnly.Enabled = false;
							}
							else if( CapsEnabled )
							{
								menuItemSpotsLcmOnly.Checked = itm.LCMOnlyItem;
								menuItemSpotsLcmOnly.Enabled = true;
							}
							// No Caps Available
							else
							{
								menuItemSpotsLcmOnly.Checked = false;
								menuItemSpotsLcmOnly.Enabled = false;
							}
						}
						else
						{
							menuItemSpotsLcmOnly.Checked = false;
							menuItemSpotsLcmOnly.Enabled = false;
						}

						Invoke( new contextPopup(DisplayContextMenuSpots), objs );
						bProcessed = true;
						break;
					}
					else if( itm != null )
					{
						dig.DeselectAndSelectItems( g, i, itmindex2, 
							cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height,
							e.ModifierKeys == Keys.Control );

						if( itm.Primitive.Type == drawingPrimitiveTypes.cutsequence 
							|| itm.Primitive.Type == drawingPrimitiveTypes.cutsequenceClosed )
						{
							menuItemObjectsLcmOnly.Checked = true;
							menuItemObjectsLcmOnly.Enabled = false;
						}
						else if( CapsEnabled )
						{
							menuItemObjectsLcmOnly.Checked = itm.LCMOnlyItem;
							menuItemObjectsLcmOnly.Enabled = true;
						}
						// No caps available
						else
						{
							menuItemObjectsLcmOnly.Checked = false;
							menuItemObjectsLcmOnly.Enabled = false;
						}

						Invoke( new contextPopup(DisplayContextMenuObjects), objs );
						bProcessed = true;
						break;
					}
				}
				// When nothing is hit in any group, the tools menu opens. The graphics is released
				// on each exit path before returning.
				if( !bProcessed )
				{
					ob.ReleaseGraphics( g );
					g.Dispose();
					Invoke( new contextPopup(DisplayContextMenuTools), objs );
					return;
				}

				if( bProcessed )
				{
					ob.ReleaseGraphics( g );
					g.Dispose();
					return;
				}
			}
			else if( _drawTool == CommonTypesParms.drawingTool.Select )
			{
				// Select tool: the first group with an item near the point selects it (Control
				// adds to the selection) and runs the MoveIn operation.
				for( int i=0; i<4; i++ )
				{
					itm = api.captureGroup.FindDrawingItemNearPoint( i,  p );
					if( itm != null )
					{
						for( int itmindex2=0; itmindex2<api.captureGroup.NumberItems(i); itmindex2++ )
						{
							itmin = api.captureGroup.GetDrawingItem( i, itmindex2 );
							if( itmin == itm )
							{
								dig.DeselectAndSelectItems( g, i, itmindex2, 
									cameraControl2.LiveDisplayZoomFactor,cameraControl2.Width, cameraControl2.Height,
									e.ModifierKeys == Keys.Control );

								FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.MoveIn, false );
								break;
							}
						}
						break;
					}
				}
			}

            // Deselect current when clicking off a selected area, when the area
            // is not selected in the dialog box, but not when the ctrl key is down
			if( itm == null && e.Button == MouseButtons.Left &&
				_drawTool == CommonTypesParms.drawingTool.Select )
			{
                // Passing -1, -1 deselects; the Control flag is forwarded so dig can keep the
                // selection when Control is held.
                dig.DeselectAndSelectItems( g, -1, -1, 
                                cameraControl2.LiveDisplayZoomFactor,cameraControl2.Width, cameraControl2.Height,
								e.ModifierKeys == Keys.Control );
			}
			
			if( api != null )
			{
				// While a stage thread is running, the press is dropped after the graphics is
				// released.
				if( api.hardware.ThreadRunning() )
				{
					ob.ReleaseGraphics( g );
					g.Dispose();
					return;
				}
				// SetTrackball(false) reports the previous trackball state in savTrackballOn. A
				// false return leaves here, after releasing the graphics.
				if( !api.hardware.SetTrackball( false, out savTrackballOn) )
				{
					ob.ReleaseGraphics( g );
					g.Dispose();
					return;
				}

				if( savTrackballOn )
				{
					// Must allow time for API to send muliple trackball instructions
					// or else there will be no movement
					Thread.Sleep(50);
					float newx;
					float newy;
					api.hardware.GetCurrentStagePositionFw( out newx, out newy, true);

					// Offsets are recomputed after the wait, so later conversions use the current
					// stage position.
					dig.GetOffsets( cameraControl2.Width, cameraControl2.Height, 
						out offsetx, out offsety, out offsetvx, out offsetvy, -1, false );
				}
			}

			// dig handles the press for the active tool using the raw pixel point.
			dig.ProcessMouseDown( g, e.x, e.y, (int)e.Button,	_drawTool,
				cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height );
			ob.ReleaseGraphics( g );
			g.Dispose();

			// Pan marks the stage as grabbed and clears the overlay during the drag. If the stage
			// position is known, region info comes from the slide at that position, or from the
			// raw position when no slide ID above 0 is found.
			if( _drawTool == drawingTool.Pan )
			{
				api.hardware.SetGrabbyInUse( true );
				ClearOverlay();
				float outx, outy;
				if( api.hardware.GetCurrentStagePositionEx( out outx, out outy, true, false ) )
				{
					int outid;
					api.container.GetSlideIDAtPosition( outx, outy, out outid );
					string errMsg;
					if( outid > 0 )
					{
						float as1, as2, as3, as4;
						api.hardware.container.GetSlideInfo( outid, out as1, out as2, out as3, out as4 );
						api.hardware.SetStageRegionInfo( outid, as1, as3, as2, as4, out errMsg );
					}
					else
					{
						api.hardware.SetStageRegionInfo( outx, outy, out errMsg );
					}
				}
			}

			// Spots turns the trackball back on at once; other tools leave it off until
			// HandleMouseUp.
			if( _drawTool == CommonTypesParms.drawingTool.Spots && savTrackballOn )
				api.hardware.SetTrackball( savTrackballOn, null );

			// Stores the press for GetNextMouseClick and the context menus, and shows it in the
			// status bar.
			startPoint.X = e.x;
			startPoint.Y = e.y;

			lastButton = (int)e.Button;
			lastPoint = startPoint;
			string msg = "(x, y)=(" + lastPoint.X + "," + lastPoint.Y + ")";
			UpdateStatus(msg);
		}
		/// <summary>
		/// After normal handling, a mouse up within 0.4 timer units of the previous one pulses the
		/// IR laser at the point's stage coordinates. That conversion uses the offsets stored at
		/// the last mouse down or menu action. The timer restarts after every mouse up.
		/// </summary>
		private void cameraControl2_MouseUp(object sender, TIS.Imaging.ICImagingControl.MouseEventArgs e)
		{
			camMouseDown = false;
			HandleMouseUp( e.x, e.y );

			if( videoTimer.GetElapsedTime() < 0.4 )
			{
				float conversion = api.hardware.MicronToPixel( 1.0f );
				conversion = 1.0f/(cameraControl2.LiveDisplayZoomFactor * conversion);
				float xadj = (e.x * conversion) + offsetx;
				float yadj = (e.y * conversion) + offsety;

				if( api.hardware.PulseIRLaser( xadj, yadj, 
					api.captureGroup.cutCaptureSettings.IRPower, api.captureGroup.cutCaptureSettings.IRDuration ) == false )
				{
					string msg = api.GetMessage( FileManager.msgID.LaserPulseFailed );
					api.UpdateStatusBarLog( msg, null, null, null );
					MessageBox.Show( msg );
				}
			}
			videoTimer.Start();
		}
		/// <summary>
		/// Finishes the gesture in dig and redraws the laser markers, then acts per tool. Move
		/// returns to the saved tool, Pan redraws and releases the grabbed stage, and Eraser
		/// redraws and refreshes the select control. The trackball is then set back to its checked
		/// state and the overview updated. The whole step is skipped while a stage thread runs.
		/// </summary>
		private void HandleMouseUp( int ex, int ey )
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return;

			// Guess we do not need this statement when the format of the drawing is
			// reorganized to work in Step Sequence
			if( cameraControl2 == null ) return;

			if( api != null )
			{
				// StageMovementThread.StartWait() during this event is an attempt to
				// eliminate these trackball pulses...
				if( api.hardware.ThreadRunning() )
					return;
			}

			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;

			dig.ProcessMouseUp( g, ex, ey, ctrlKeyDown,	_drawTool,
				cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height );

			if( ShowLaserLocations )
				DrawLocatedLasers(g);
			ob.ReleaseGraphics( g );
			g.Dispose();

			if( _drawTool == CommonTypesParms.drawingTool.Move )
			{
				api.UpdateStatusBar( "Ready", null, null, null );
				// Falling back to Select keeps the tool from being set back to Move.
				if( savedDrawingTool == CommonTypesParms.drawingTool.Move )
				{
					savedDrawingTool = CommonTypesParms.drawingTool.Select;
				}
				SetDrawingTool( savedDrawingTool );

				api.UpdateSelectControl();
			}
			else if( _drawTool == CommonTypesParms.drawingTool.Pan )
			{
				UpdateOverlay(-1, 0, 0, Color.Black);
				api.hardware.SetGrabbyInUse( false );

			}
			else if( _drawTool == CommonTypesParms.drawingTool.Eraser )
			{
				UpdateOverlay(-1, 0, 0, Color.Black);
				// Erase deselects already so we need to
				// update the selection control AFTER the deselect list has been loaded
				api.UpdateSelectControl();
			}

			if( _drawTool == CommonTypesParms.drawingTool.Pan )
			{
				// Allow slack time for final stagemove completion and following lastpointmessage
				// received from backgroundcomplete thread (which is ignored if lastdrawingpoint == true)
				Thread.Sleep( 50 );
				// Do not set LastMouseDrawingPoint if we are in step move mode, as it just causes
				// a problem with the next DrawItemMouseDown()
				api.hardware.SetTrackball( api.hardware.TrackballChecked, null );
			}
			else if( api.hardware.TrackballChecked )
				api.hardware.SetTrackball( true, null );

			// Update overview as drawing adjustements have been made
			api.UpdateOverview();
		}
		/// <summary>
		/// Drops points within 2 pixels of the zoomed right or bottom edge, or at 0 or less; at
		/// zoom 1 on a 1024-wide control, x of 1022 or more is ignored. Pan with the left button
		/// moves the stage by the drag distance in microns, and then dig processes the move.
		/// </summary>
		private void cameraControl2_MouseMove(object sender, TIS.Imaging.ICImagingControl.MouseEventArgs e)
		{
			if( !cameraControl2.DeviceValid && api.Simulate() )
				return;

			if( cameraControl2 == null )
				return;

			// Prevent an exception of drawing item outside of zoom boundaries
			if( e.x >= cameraControl2.LiveDisplayZoomFactor * cameraControl2.Width - 2 || e.x <= 0)
			{
				this.Cursor = Cursors.Default;
				return;
			}
			if( e.y >= cameraControl2.LiveDisplayZoomFactor * cameraControl2.Height - 2 || e.y <= 0 )
			{
				this.Cursor = Cursors.Default;
				return;
			}
			string msg = "(x, y)=(" + e.x + "," + e.y + ")";
			UpdateStatus(msg);
			mouseMoveReceived = true;

			if( api != null )
			{
				if( api.hardware.ThreadRunning() )
				{
					return;
				}
			}

			if( _drawTool == CommonTypesParms.drawingTool.Pan && e.Button == MouseButtons.Left && api != null )
			{
				// Zoom adjust mouse point changes
				float convertxy = api.hardware.MicronToPixel( 1.0f );
				convertxy = 1.0f/(cameraControl2.LiveDisplayZoomFactor * convertxy);
				// The delta is previous minus current position. Dragging right by 10 pixels at 0.5
				// microns per pixel gives -5, so the stage moves opposite to the drag. lastPoint
				// then advances, so each call sends only the new distance.
				float newx = (lastPoint.X - e.x)  * convertxy;
				float newy = (lastPoint.Y - e.y)  * convertxy;
				string msg2;
				api.hardware.MoveStageEx( newx, newy, out msg2 );

				// Update mouse point after every motion for the zoom adjust
				lastPoint.X = e.x;
				lastPoint.Y = e.y;
			}


			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;
			dig.ProcessMouseMove( g, e.x, e.y, (int)e.Button, 
				e.ModifierKeys == Keys.Control,
				_drawTool,
				cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height );

			ob.ReleaseGraphics( g );
			g.Dispose();
		}

		private void cameraControl2_MouseLeave(object sender, System.EventArgs e)
		{
		}
		private void cameraControl2_Leave(object sender, System.EventArgs e)
		{
		}
		#endregion

		#region Drawing Items
		private void menuItemObjectsDelObject_Click(object sender, System.EventArgs e)
		{
			// Delete already selected items including selection beyond visual range
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.Delete, true );
		}
		/// <summary>
		/// The A to D items of both the object and spot menus map to groups 0 to 3.
		/// </summary>
		private void menuItemObjectsToA_Click(object sender, System.EventArgs e)
		{
			MoveObjectToCaptureGroup( 0 );
		}
		private void menuItemObjectsToB_Click(object sender, System.EventArgs e)
		{
			MoveObjectToCaptureGroup( 1 );
		}
		private void menuItemObjectsToC_Click(object sender, System.EventArgs e)
		{
			MoveObjectToCaptureGroup( 2 );
		}
		private void menuItemObjectsToD_Click(object sender, System.EventArgs e)
		{
			MoveObjectToCaptureGroup( 3 );
		}
		/// <summary>
		/// Moves dig's selection to the given group on the overlay; the object and spot menus both
		/// route here.
		/// </summary>
		private void MoveObjectToCaptureGroup( int groupindex )
		{
			OverlayBitmap ob;
			Graphics g;
			ob = cameraControl2.OverlayBitmap;
			g = ob.GetGraphics();
			ob.Enable = true;

			// Move current point screen into DrawingItem so that the screen
			// coordinates can be translated at the time of the move
			dig.SetLastPoint( lastPoint );
			dig.MoveObjectToCaptureGroup( g, groupindex,
				cameraControl2.LiveDisplayZoomFactor, cameraControl2.Width, cameraControl2.Height );

			ob.ReleaseGraphics( g );
			g.Dispose();
		}
		private void menuItemObjectsCapture_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.CaptureObject, true );
		}
		private void menuItemObjectsCut_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.CutObject, true );
		}
		private void menuItemObjectsPasteObject_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.PasteItemToGroup, true );
		}
		private void menuItemObjectsIRPosition_Click(object sender, System.EventArgs e)
		{
			LocateIRTopLevel();
		}
		private void menuItemObjectsUVPosition_Click(object sender, System.EventArgs e)
		{
			LocateUVTopLevel();
		}
		private void menuItemObjectsDelAllSpots_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.DeleteAllSpots, true );
		}

		private void menuItemObjectsLCMOnly_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.SetLCMOnly, true );
		}


		#endregion

		#region Context Menu 2 - Drawing Tools
		private void contextMenuTools_Popup(object sender, System.EventArgs e)
		{
		}
		/// <summary>
		/// Each tool item switches the tool through UpdateDrawingTool and then calls api.Update.
		/// </summary>
		private void menuItemPan_Click(object sender, System.EventArgs e)
		{
			UpdateDrawingTool( drawingTool.Pan );
			if( api != null )
				api.Update();
		}
		private void menuItemSelect_Click(object sender, System.EventArgs e)
		{
			UpdateDrawingTool(drawingTool.Select);
			if( api != null )
				api.Update();
		}

		private void menuItemFreehand_Click(object sender, System.EventArgs e)
		{
			UpdateDrawingTool(drawingTool.Freehand);
			if( api != null )
				api.Update();
		}
		private void menuItemCircle_Click(object sender, System.EventArgs e)
		{
			UpdateDrawingTool(drawingTool.Circle);
			if( api != null )
				api.Update();
		}
		private void menuItemToolsSausage_Click(object sender, System.EventArgs e)
		{
			UpdateDrawingTool(drawingTool.CaptureLine);
			if( api != null )
				api.Update();
		}
		private void menuItemToolsSpots_Click(object sender, System.EventArgs e)
		{
			UpdateDrawingTool(drawingTool.Spots);
			if( api != null )
				api.Update();
		}
		private void menuItemEraser_Click(object sender, System.EventArgs e)
		{
			UpdateDrawingTool(drawingTool.Eraser);
			if( api != null )
				api.Update();
		}
		private void menuItemToolsRuler_Click(object sender, System.EventArgs e)
		{
			UpdateDrawingTool(drawingTool.Ruler);
			if( api != null )
				api.Update();
		}
		private void menuItemToolsPasteObject_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.PasteItemToGroup, true );
		}
		private void menuItemToolsIRPosition_Click(object sender, System.EventArgs e)
		{
			LocateIRTopLevel();
		}
		private void menuItemToolsUVPosition_Click(object sender, System.EventArgs e)
		{
			LocateUVTopLevel();
		}
		#endregion

		#region Context Menu 3 - Drawing Item Spots
		private void menuItemSpotsDelOne_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.DeleteSpot, true );
		}
		private void menuItemSpotsDelAll_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.DeleteAllSpots, true );
		}
		private void menuItemSpotsLcmOnly_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.SetLCMOnly, true );
		}
		private void menuItemSpotsPasteObject_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.PasteItemToGroup, true );
		}
		private void menuItemSpotsIRPosition_Click(object sender, System.EventArgs e)
		{
			LocateIRTopLevel();
		}
		private void menuItemSpotsUVPosition_Click(object sender, System.EventArgs e)
		{
			LocateUVTopLevel();
		}
		private void menuItemSpotsToA_Click(object sender, System.EventArgs e)
		{
			MoveObjectToCaptureGroup( 0 );
		}
		private void menuItemSpotsToB_Click(object sender, System.EventArgs e)
		{
			MoveObjectToCaptureGroup( 1 );
		}
		private void menuItemSpotsToC_Click(object sender, System.EventArgs e)
		{
			MoveObjectToCaptureGroup( 2 );
		}
		private void menuItemSpotsToD_Click(object sender, System.EventArgs e)
		{
			MoveObjectToCaptureGroup( 3 );
		}
		private void menuItemSpotsDelObject_Click(object sender, System.EventArgs e)
		{
			FindDrawingItemNearLastPoint( CommonTypesParms.contextOperation.Delete, true );
		}
		#endregion

		private void UserControlICImaging_MouseLeave(object sender, System.EventArgs e)
		{
		}

		private void cameraControl2_MouseEnter(object sender, System.EventArgs e)
		{
		}

		private void UserControlICImaging_Leave(object sender, System.EventArgs e)
		{
		}

		private void UserControlICImaging_DragLeave(object sender, System.EventArgs e)
		{
		}
		/// <summary>
		/// Converts the item's boundaries from microns to screen pixels as ceil(value × pixels per
		/// micron × zoom) − offset, stores them as the video selection, then maps them back with
		/// scalefactor plus offset. The outputs named upper take the start boundary, and those
		/// named lower take the end boundary. Example with offsets 0, a multiplier of 2 and
		/// scalefactor 0.5: start X 100.2 gives ceil(200.4) = 201, and then 100.5.
		/// </summary>
		private void GetUpperAndLowerBounds( DrawingItems.DrawingItem di, float scalefactor, out float upperx, out float uppery, out float lowerx, out float lowery  )
		{
			float mult = api.hardware.MicronToPixel(1.0f) * cameraControl2.LiveDisplayZoomFactor;
			double doublevalue = di.Primitive.StartBoundary.X * mult;
			// Construct logical values needed from actual mouse down/up points
			doublevalue = Math.Ceiling(doublevalue);
			int logicalLowerX = (int)(doublevalue - offsetx);
			doublevalue = di.Primitive.StartBoundary.Y * mult;
			doublevalue = Math.Ceiling(doublevalue);
			int logicalLowerY = (int)(doublevalue - offsety);
			doublevalue = di.Primitive.EndBoundary.X * mult;
			doublevalue = Math.Ceiling(doublevalue);
			int logicalUpperX = (int)(doublevalue - offsetx);
			doublevalue = di.Primitive.EndBoundary.Y * mult;
			doublevalue = Math.Ceiling(doublevalue);
			int logicalUpperY = (int)(doublevalue - offsety);

			SetVideoSelectionPoints( logicalLowerX, logicalLowerY, logicalUpperX, logicalUpperY );
			upperx = logicalLowerX * scalefactor + offsetx;
			uppery = logicalLowerY * scalefactor + offsety;
			lowerx = logicalUpperX * scalefactor + offsetx;
			lowery = logicalUpperY * scalefactor + offsety;
		}
		/// <summary>
		/// Runs a context operation on the first of groups 0 to 3 that has an item near lastPoint
		/// or has any selected items. The search stops at the first group where the operation
		/// reports it was processed. The overview is refreshed when bUpdateOverview is set.
		/// </summary>
		private void FindDrawingItemNearLastPoint(CommonTypesParms.contextOperation op, bool bUpdateOverview )
		{
			if( api != null )
			{
				// convert turns pixels into microns, and videoconvert turns microns into zoomed
				// pixels; videoconvert is passed to CutItems.
				float convert = api.hardware.MicronToPixel( 1.0f );
				convert = 1.0f/(cameraControl2.LiveDisplayZoomFactor * convert);
				float videoconvert = api.hardware.MicronToPixel( 1.0f );
				videoconvert *= cameraControl2.LiveDisplayZoomFactor;
				dig.GetOffsets( cameraControl2.Width, cameraControl2.Height, 
					out offsetx, out offsety, out float offsetvx, out float offsetvy, -1, false );

				float xadj = lastPoint.X * convert + offsetx;
				float yadj = lastPoint.Y * convert + offsety;
				PointF p = new PointF( xadj, yadj );

				DrawingItems.DrawingItem itmin = null;
				DrawingItems.DrawingItem itm = null;
				int itmindex = 0;
				bool bProcessed = false;
				for( int i=0; i<4; i++ )
				{
					itmin = api.captureGroup.FindDrawingItemNearPoint( i,  p );
					int nSelected = api.captureGroup.TotalItemsSelected( i );
					if( itmin != null || nSelected > 0 )
					{
						itm = null;
						// itmindex is found by identity. When no item is near the point it keeps
						// its earlier value, which starts at 0.
						if( itmin != null )
						{
							itmindex = 0;
							for( itmindex=0; itmindex<api.captureGroup.NumberItems(i); itmindex++ )
							{
								itm = api.captureGroup.GetDrawingItem( i, itmindex );
								if( itm == itmin )
									break;
							}
						}

						switch( op )
						{
							// Cut-sequence items are deleted whole, while other items lose all
							// their spots; the group's capture area is recalculated afterwards.
							case CommonTypesParms.contextOperation.DeleteAllSpots:
								if( itmin != null )
								{
									// Probably should remove the item completely
									if( itmin.Primitive.Type == drawingPrimitiveTypes.cutsequence )
									{
										api.DeleteItemsInGroup( i, itmindex );
									}
									else
									{
										itmin.RemoveAllLaserSpots();
									}
									api.captureGroup.CalcCaptureArea( i );
									UpdateOverlay(-1, 0, 0, Color.Black);
									api.RefreshForm1Propertygrid( null );
									bProcessed = true;
								}
								break;
							// A cut sequence with more than one spot loses only the nearest spot;
							// with one spot or fewer the whole item is deleted. Other items lose
							// the nearest spot, if one is found.
							case CommonTypesParms.contextOperation.DeleteSpot:
								if( itmin != null )
								{
									if( itmin.Primitive.Type == drawingPrimitiveTypes.cutsequence )
									{
										if( itmin.LaserSpots.Count > 1 )
										{
											int arrayIndex = api.captureGroup.FindLaserSpotIndexNearPoint( i,  p );
											if( arrayIndex != -1 )
											{
												itmin.RemoveLaserSpot( arrayIndex );
											}
										}
										else
										{
											api.DeleteItemsInGroup( i, itmindex );
										}
								
									}
									else
									{
										// The above is mouse dependent, this is selection dependent...
										// Select instead of right click
										int arrayIndex = api.captureGroup.FindLaserSpotIndexNearPoint( i,  p );
										if( arrayIndex != -1 )
										{
											itmin.RemoveLaserSpot( arrayIndex );
										}
									}
									api.captureGroup.CalcCaptureArea( i );
									UpdateOverlay(-1, 0, 0, Color.Black);
									api.RefreshForm1Propertygrid( null );
									bProcessed = true;
								}
								break;
							// Toggles the flag. Turning it on refills the laser spots of items
							// that have tacking points or no spots, using the group's spot colour
							// and the current IR settings, then recomputes the item and group
							// areas.
							case CommonTypesParms.contextOperation.SetLCMOnly:
								if( itmin != null )
								{
									itmin.LCMOnlyItem = !itmin.LCMOnlyItem;
									if( itmin.LCMOnlyItem )
									{
										if( itmin.TackingPoints || itmin.LaserSpots.Count == 0 )
										{
											// These area created items
											if( itmin.LaserSpots.Count > 0 )
											{
												itmin.RemoveAllLaserSpots();
											}
											Color ct, cs;
											api.captureGroup.GetLineColors( i, out ct, out cs );
											itmin.FillInLaserSpots( api.captureGroup.cutCaptureSettings.IRSpotRadius,
												api.captureGroup.cutCaptureSettings.IRSpotOuterRadius, cs, cs, 
												api.captureGroup.cutCaptureSettings.IRPower, api.captureGroup.cutCaptureSettings.IRDuration,
												api.captureGroup.cutCaptureSettings.FirmwareUVPowerScale );
											itmin.CalcCaptureArea();
											api.captureGroup.CalcCaptureArea( i );
										}
									}
									UpdateOverlay(-1, 0, 0, Color.Black);
									bProcessed = true;
								}
								break;
							case CommonTypesParms.contextOperation.Select:
								api.SelectItemsInGroup( i, itmindex );
								bProcessed = true;
								break;
							// Selects the item, takes its bounds and cuts with dash lengths from
							// the settings, where airOnly material gives dash lengths of 0. A
							// CutItems error is shown only when its message is not empty.
							case CommonTypesParms.contextOperation.CutObject:
                                api.SelectItemsInGroup(i, itmindex);
                                if (itmin != null)
                                {
    								// Move and paste to instrument to be cut
    								float ux;
    								float uy;
    								float lx;
    								float ly;
    								GetUpperAndLowerBounds( itmin, convert, out ux, out uy, out lx, out ly );

									// Cut
									CommonTypesParms.materialType type = api.GetActiveSlidesType();
									
									// Phoney material types when no caps on slide... use full cut only
									if( api.container.GetTotalCapLocations() == 0 )
									{
										type = CommonTypesParms.materialType.airOnly;
									}

									float dashedItemLen = ( type == CommonTypesParms.materialType.airOnly ) ? 0.0f : api.captureGroup.cutCaptureSettings.DashedCutLength;
									float dashedItemSkip = ( type == CommonTypesParms.materialType.airOnly ) ? 0.0f : api.captureGroup.cutCaptureSettings.DashedSkipLength;
									float currentStageSpeed = api.hardware.GetStageSpeed();
									int slide;
									string errmsg;

									if( !api.CutItems( i, ux, uy, lx, ly, dashedItemLen, dashedItemSkip,
										(int)currentStageSpeed, api.captureGroup.cutCaptureSettings.FirmwareUVPowerScale, videoconvert, offsetx, offsety, false,
										out slide, out errmsg  ) )
									{
										if( errmsg != "" )
											MessageBox.Show( errmsg );
									}
									bProcessed = true;
								}
								break;
							// Selects the item, takes its bounds and captures within them. A
							// CaptureItems error is shown only when its message is not empty.
							case CommonTypesParms.contextOperation.CaptureObject:
                                api.SelectItemsInGroup(i, itmindex);
                                if (itmin != null)
                                {
    								// Move and paste to instrument to be cut
    								float ux;
    								float uy;
    								float lx;
    								float ly;
    								GetUpperAndLowerBounds( itmin, convert, out ux, out uy, out lx, out ly );
									
									int slide;
									string errmsg;

    								if( !api.CaptureItems( i, false, ux, uy, lx, ly, false, out slide, out errmsg ) )
									{
										if( errmsg != "" )
											MessageBox.Show( errmsg );
									}
									bProcessed = true;
                                }
								break;
							// Only with the Select tool: relocates all selected items.
							case CommonTypesParms.contextOperation.MoveIn:
								if( _drawTool == CommonTypesParms.drawingTool.Select )
								{
									api.RelocateItemsInGroup( -1, -1 );
									bProcessed = true;
								}
								break;
							// With one selected item, only that item is deleted; with more, every
							// selected item is deleted.
							case CommonTypesParms.contextOperation.Delete:
								api.SelectItemsInGroup( i, itmindex );
								if( nSelected == 1 )
								{
									api.DeleteItemsInGroup( i, itmindex );
								}
								else if( nSelected > 1 )
								{
									api.DeleteItemsInGroup( -1, -1 );
								}
								api.captureGroup.CalcCaptureArea( i );
								api.RefreshForm1Propertygrid( null );
								bProcessed = true;
								break;
							case CommonTypesParms.contextOperation.Deselect:
								// For draw tools - not needed yet and may never be
								api.UnselectItemsInGroup( i, itmindex );
								bProcessed = true;
								break;
							// Pastes the selected items and clears the cut/captured status in all
							// groups. It does not use the found item, so it runs in the first
							// qualifying group.
							case CommonTypesParms.contextOperation.PasteItemToGroup:
								api.PasteItemsToGroup( -1, -1 );
								api.captureGroup.SetCutCapturedStatusAllGrpsItems( -1, false );
								bProcessed = true;
								break;
						}
						if( bProcessed )
							break;
					}
				}
				if( bUpdateOverview )
					api.UpdateOverview();
			}
		}
		/// <summary>
		/// Key-down calls the move handler; key-up does not, so a press is not handled again on release.
		/// </summary>
		private void UserControlICImaging_KeyDown(object sender, KeyEventArgs e)
		{
			HandleShortcutKeys( e, 0, 0 );
		}

		private void UserControlICImaging_KeyUp(object sender, KeyEventArgs e)
		{
		}

		/// <summary>
		/// Key presses on the camera control take the same path as those on the user control.
		/// </summary>
		private void cameraControl2_KeyDown(object sender, KeyEventArgs e)
		{
			HandleShortcutKeys( e, 0, 0 );
		}

		private void cameraControl2_KeyUp(object sender, KeyEventArgs e)
		{
		}
		/// <summary>
		/// Marker shape for the UV spot, drawn as a circle of pixelRadius.
		/// </summary>
		private struct Circle
		{
			public int pixelX;
			public int pixelY;
			public Color color;
			public int pixelRadius;
		}
		private Circle _markerUV;
		/// <summary>
		/// Marker shape for the IR spot, drawn as a cross of pixelHeight.
		/// </summary>
		private struct Cross
		{
			public int pixelX;
			public int pixelY;
			public Color color;
			public int pixelHeight;
		}
		private Cross _markerIR;


		/// <summary>
		/// True between mouse down and mouse up on the camera control.
		/// </summary>
		private bool camMouseDown = false;
		private string cameraDevice;
	}
}
