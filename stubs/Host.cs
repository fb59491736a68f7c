// Stand-in for the host program's instrument API (P3API.P3api) and the types it shares with the
// camera panel, which can't be had here. Plain in-memory state with no instrument logic: the
// stage position, four capture groups of drawing items, the selection, status text and a log.
// Requests for the instrument (cut, capture, laser pulse, relocate, script, key for the main
// form) are written to Log and answered with success.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CommonTypesParms;
using DrawingItems;
using HardwareManager;

namespace CommonTypesParms
{
	public enum drawingTool { Undefined, Select, SELECT_CG = Select, Pan, Freehand, Circle, CaptureLine, Spots, Ruler, Eraser, Move }
	public enum hardwareState { CLOSED, Shutdown }
	public enum camVCDchoices { Auto, Manual, OneShot }
	public enum contextOperation { Select, Deselect, Delete, DeleteSpot, DeleteAllSpots, SetLCMOnly, MoveIn, CutObject, CaptureObject, PasteItemToGroup }
	public enum imageTypes { Overview, IndividualCapLocation }
	public enum materialType { airOnly, membrane }
	public enum stageMoveType { MoveStage_Completed }

	public struct camVCDprops
	{
		public int Brightness, Hue, Saturation, WhitebalBlue, WhitebalRed, Gain, Exposure;
		public bool WhitebalAuto;
	}

	public struct CustomCircleData
	{
		public bool useCustomCircle;
		public float diam;
	}

	public class ImagePropValues
	{
	}

	/// <summary>Times in seconds from the last Start.</summary>
	public class TestTimer
	{
		private readonly Stopwatch watch = new Stopwatch();

		public void Start()
		{
			watch.Restart();
		}

		public double GetElapsedTime()
		{
			return watch.Elapsed.TotalSeconds;
		}
	}
}

namespace HardwareManager
{
	public enum hardwareMember { CompoundLaserAIndex, CompoundLaserBIndex, IRLaser = CompoundLaserBIndex }

	public class Hardware
	{
		private readonly P3API.P3api api;
		public float StageX, StageY, PixelsPerMicron = 2f, KeyStep = 50f;
		public bool TrackballChecked, TrackballOn, GrabbyInUse, LaserWorks = true;
		public string StageRegion;
		public P3API.SlideContainer container;

		public Hardware( P3API.P3api api )
		{
			this.api = api;
		}

		public void GetCurrentStagePositionFw( out float x, out float y, bool wait )
		{
			x = StageX;
			y = StageY;
		}

		public bool GetCurrentStagePositionEx( out float x, out float y, bool wait, bool update )
		{
			GetCurrentStagePositionFw( out x, out y, wait );
			return true;
		}

		public bool MoveStage( CommonTypesParms.stageMoveType type, float x, float y, object sender, out string msg, bool wait, bool moveUp )
		{
			StageX = x;
			StageY = y;
			msg = "";
			return true;
		}

		public bool MoveStageEx( float dx, float dy, out string msg )
		{
			return MoveStage( CommonTypesParms.stageMoveType.MoveStage_Completed, StageX + dx, StageY + dy, null, out msg, false, false );
		}

		public float GetStageMoveByKey() { return KeyStep; }
		public float GetStageSpeed() { return 1000f; }
		public float MicronToPixel( float micron ) { return micron * PixelsPerMicron; }
		public float PixelToMicron( int pixel ) { return pixel / PixelsPerMicron; }
		public bool ThreadRunning() { return false; }
		public void SetGrabbyInUse( bool inUse ) { GrabbyInUse = inUse; }

		public bool SetTrackball( bool on, out bool wasOn )
		{
			wasOn = TrackballOn;
			TrackballOn = on;
			return true;
		}

		public void SetTrackball( bool on, object sender )
		{
			TrackballOn = on;
		}

		public void SetStageRegionInfo( int slideId, float xmin, float xmax, float ymin, float ymax, out string msg )
		{
			StageRegion = string.Format( "slide {0}: x {1}..{2}, y {3}..{4}", slideId, xmin, xmax, ymin, ymax );
			msg = "";
		}

		public void SetStageRegionInfo( float x, float y, out string msg )
		{
			StageRegion = string.Format( "point {0}, {1}", x, y );
			msg = "";
		}

		public bool PulseIRLaser( float x, float y, float power, float duration )
		{
			api.Record( string.Format( "PulseIRLaser at {0:0.#}, {1:0.#} power {2} duration {3}", x, y, power, duration ) );
			return LaserWorks;
		}
	}
}

namespace FileManager
{
	public enum msgID { VideoDeviceNotFound, ExceptionDeserializingXMLFile, LaserPulseFailed }
	public enum XMLFile { Stage }

	public class stageSerializer
	{
		public float CoefficientObjective2X, CoefficientObjective4X, CoefficientObjective10X, CoefficientObjective20X,
			CoefficientObjective40X, CoefficientObjective60X, CoefficientObjective100X;
	}

	public class ErrorLogger
	{
		private readonly List<string> log;
		public ErrorLogger( List<string> log ) { this.log = log; }
		public void WriteToLog( string msg ) { log.Add( msg ); }
	}

	public class Files
	{
		public ErrorLogger errorLogger;

		/// <summary>The settings files lie beside the program.</summary>
		public string GetXMLFilename( XMLFile file, bool defaults )
		{
			return Path.Combine( AppDomain.CurrentDomain.BaseDirectory, file + ".xml" );
		}
	}
}

namespace P3API
{
	public class SlideContainer
	{
		/// <summary>Slides by id: xmin, ymin, xmax, ymax in stage microns.</summary>
		public Dictionary<int, RectangleF> Slides = new Dictionary<int, RectangleF> { { 1, RectangleF.FromLTRB( -5000, -20000, 5000, 20000 ) } };
		public int CapLocations = 4;

		public int GetTotalCapLocations() { return CapLocations; }

		public void GetSlideIDAtPosition( float x, float y, out int id )
		{
			id = Slides.Where( s => s.Value.Contains( x, y ) ).Select( s => s.Key ).FirstOrDefault();
		}

		public void GetSlideInfo( int id, out float xmin, out float ymin, out float xmax, out float ymax )
		{
			RectangleF r = Slides[id];
			xmin = r.Left;
			ymin = r.Top;
			xmax = r.Right;
			ymax = r.Bottom;
		}
	}

	public class CutCaptureSettings
	{
		public float IRSpotRadius = 7.5f, IRSpotOuterRadius = 10f, IRPower = 70f, IRDuration = 2.5f,
			FirmwareUVPowerScale = 1f, DashedCutLength = 20f, DashedSkipLength = 5f;
	}

	public class CaptureGroups
	{
		public readonly List<DrawingItem>[] Groups = { new List<DrawingItem>(), new List<DrawingItem>(), new List<DrawingItem>(), new List<DrawingItem>() };
		public readonly Color[] Colors = { Color.Lime, Color.Cyan, Color.Magenta, Color.Orange };
		public readonly float[] CaptureAreas = new float[4];
		public CutCaptureSettings cutCaptureSettings = new CutCaptureSettings();
		public int ActiveGroup;

		/// <summary>The topmost item whose bounds, widened by the spot radius, hold the point.</summary>
		public DrawingItem FindDrawingItemNearPoint( int group, PointF p )
		{
			float r = cutCaptureSettings.IRSpotRadius;
			return Groups[group].LastOrDefault( d => RectangleF.Inflate( d.Bounds, r, r ).Contains( p ) );
		}

		/// <summary>The index, within its item, of a laser spot under the point; -1 for none.</summary>
		public int FindLaserSpotIndexNearPoint( int group, PointF p )
		{
			foreach( DrawingItem d in Enumerable.Reverse( Groups[group] ) )
			{
				int i = d.LaserSpots.FindIndex( s => Math.Pow( s.Center.X - p.X, 2 ) + Math.Pow( s.Center.Y - p.Y, 2 ) <= s.Radius * s.Radius );
				if( i != -1 )
					return i;
			}
			return -1;
		}

		public int NumberItems( int group ) { return Groups[group].Count; }
		public DrawingItem GetDrawingItem( int group, int index ) { return Groups[group][index]; }
		public int TotalItemsSelected( int group ) { return Groups[group].Count( d => d.Selected ); }
		public int GetActiveCaptureGroup() { return ActiveGroup; }

		public void CalcCaptureArea( int group )
		{
			CaptureAreas[group] = Groups[group].Sum( d => d.CalcCaptureArea() );
		}

		public void GetLineColors( int group, out Color line, out Color spots )
		{
			line = spots = Colors[group];
		}

		public void SetCutCapturedStatusAllGrpsItems( int group, bool status )
		{
			foreach( DrawingItem d in Groups.Where( ( g, i ) => group == -1 || i == group ).SelectMany( g => g ) )
				d.Cut = d.Captured = status;
		}
	}

	public class ImageManager
	{
		public bool SaveImageWithOverlay;
		public int ThumbnailWidth = 160, ThumbnailHeight = 120;

		public void SaveImageToFile( string filename, Image image, CommonTypesParms.ImagePropValues values )
		{
			image.Save( filename, System.Drawing.Imaging.ImageFormat.Bmp );
		}
	}

	/// <summary>The instrument API that the host form hands to the camera panel.</summary>
	public class P3api
	{
		public readonly List<string> Log = new List<string>();
		public readonly List<string> Images = new List<string>();
		public readonly Dictionary<hardwareMember, Point> LaserPixels = new Dictionary<hardwareMember, Point>
			{ { hardwareMember.CompoundLaserAIndex, new Point( 512, 384 ) }, { hardwareMember.CompoundLaserBIndex, new Point( 512, 384 ) } };
		public Hardware hardware;
		public CaptureGroups captureGroup = new CaptureGroups();
		public SlideContainer container = new SlideContainer();
		public FileManager.Files files = new FileManager.Files();
		public ImageManager image = new ImageManager();
		public bool LcmOnly, IRLocated, SimulateMode;
		public materialType SlideMaterial = materialType.membrane;
		public string StatusText = "";
		/// <summary>Given by the host form: how this stand-in asks the panel for its tool and to redraw.</summary>
		public Func<drawingTool> DrawingToolSource;
		public Action OverlayUpdater;

		public P3api()
		{
			hardware = new Hardware( this ) { container = container };
			files.errorLogger = new FileManager.ErrorLogger( Log );
		}

		public void Record( string request )
		{
			Log.Add( request );
		}

		public bool Simulate() { return SimulateMode; }
		public bool ActiveCapOnSlide() { return container.CapLocations > 0; }
		public materialType GetActiveSlidesType() { return SlideMaterial; }
		public CommonTypesParms.ImagePropValues GetImagePropValues() { return new CommonTypesParms.ImagePropValues(); }

		public void UpdateStatusBar( string a, string b, string c, string d )
		{
			StatusText = string.Join( " ", new[] { a, b, c, d }.Where( s => s != null ) );
		}

		public void UpdateStatusBarLog( string a, string b, string c, string d )
		{
			UpdateStatusBar( a, b, c, d );
			Log.Add( StatusText );
		}

		public void WriteToLog( string msg ) { Log.Add( msg ); }

		public string GetMessage( FileManager.msgID id )
		{
			switch( id )
			{
				case FileManager.msgID.VideoDeviceNotFound: return "Video device not found.";
				case FileManager.msgID.LaserPulseFailed: return "The IR laser pulse failed.";
				default: return "{0}: could not read the settings file {1}.";
			}
		}

		public void GetDrawingTool( out drawingTool tool )
		{
			tool = DrawingToolSource != null ? DrawingToolSource() : drawingTool.Undefined;
		}

		public void UpdateOverlay()
		{
			if( OverlayUpdater != null )
				OverlayUpdater();
		}

		// The host's own views (overview, property grid, selection list) are not part of this stand-in.
		public void Update() { }
		public void UpdateOverview() { }
		public void UpdateSelectControl() { }
		public void RefreshForm1Propertygrid( object o ) { }

		public void GiveKeyToMainform( Keys key ) { Record( "GiveKeyToMainform " + key ); }
		public void RunScriptFile( string file ) { Record( "RunScriptFile " + file ); }

		/// <summary>Items by group and index; -1 stands for all groups or all of a group's items (the selected ones where it says so).</summary>
		private IEnumerable<DrawingItem> Items( int group, int index, bool selectedOnly )
		{
			for( int g = 0; g < 4; g++ )
				if( group == -1 || group == g )
					for( int i = 0; i < captureGroup.Groups[g].Count; i++ )
						if( ( index == -1 || index == i ) && ( !selectedOnly || captureGroup.Groups[g][i].Selected ) )
							yield return captureGroup.Groups[g][i];
		}

		public void SelectItemsInGroup( int group, int index )
		{
			foreach( DrawingItem d in Items( group, index, false ) )
				d.Selected = true;
			UpdateOverlay();
		}

		public void UnselectItemsInGroup( int group, int index )
		{
			foreach( DrawingItem d in Items( group, index, false ) )
				d.Selected = false;
			UpdateOverlay();
		}

		/// <summary>(-1, -1) deletes the selection; a group and index delete that item.</summary>
		public void DeleteItemsInGroup( int group, int index )
		{
			List<DrawingItem> doomed = Items( group, index, index == -1 ).ToList();
			foreach( List<DrawingItem> g in captureGroup.Groups )
				g.RemoveAll( doomed.Contains );
			UpdateOverlay();
		}

		/// <summary>Copies of the selected items go to the active group, centred on the stage position.</summary>
		public void PasteItemsToGroup( int group, int index )
		{
			List<DrawingItem> selected = Items( group, index, true ).ToList();
			if( selected.Count == 0 )
				return;
			RectangleF all = selected.Select( d => d.Bounds ).Aggregate( RectangleF.Union );
			float dx = hardware.StageX - ( all.Left + all.Width / 2 ), dy = hardware.StageY - ( all.Top + all.Height / 2 );
			foreach( DrawingItem d in selected )
			{
				d.Selected = false;
				DrawingItem copy = d.Copy();
				copy.Offset( dx, dy );
				copy.Selected = true;
				captureGroup.Groups[captureGroup.ActiveGroup].Add( copy );
			}
			Record( "PasteItemsToGroup " + selected.Count );
			UpdateOverlay();
		}

		public void RelocateItemsInGroup( int group, int index )
		{
			Record( "RelocateItemsInGroup " + Items( group, index, true ).Count() );
		}

		public bool CutItems( int group, float ux, float uy, float lx, float ly, float dashLength, float dashSkip, int speed, float uvScale,
			float videoConvert, float offx, float offy, bool all, out int slide, out string err )
		{
			Record( string.Format( "CutItems group {0} from {1:0.#}, {2:0.#} to {3:0.#}, {4:0.#} dash {5} skip {6}", group, ux, uy, lx, ly, dashLength, dashSkip ) );
			foreach( DrawingItem d in Items( group, -1, true ) )
				d.Cut = true;
			container.GetSlideIDAtPosition( hardware.StageX, hardware.StageY, out slide );
			err = "";
			return true;
		}

		public bool CaptureItems( int group, bool all, float ux, float uy, float lx, float ly, bool wait, out int slide, out string err )
		{
			Record( string.Format( "CaptureItems group {0} from {1:0.#}, {2:0.#} to {3:0.#}, {4:0.#}", group, ux, uy, lx, ly ) );
			foreach( DrawingItem d in Items( group, -1, true ) )
				d.Captured = true;
			container.GetSlideIDAtPosition( hardware.StageX, hardware.StageY, out slide );
			err = "";
			return true;
		}

		public bool SetStageOffsets( hardwareMember laser, int x, int y )
		{
			LaserPixels[laser] = new Point( x, y );
			if( laser == hardwareMember.IRLaser )
				IRLocated = true;
			return true;
		}

		public void GetPixelPosition( hardwareMember laser, out int x, out int y )
		{
			x = LaserPixels[laser].X;
			y = LaserPixels[laser].Y;
		}

		public void GetVideoDimensions( out int width, out int height, out int bufferWidth, out int bufferHeight )
		{
			width = bufferWidth = 1024;
			height = bufferHeight = 768;
		}

		public bool AddImage( imageTypes type, string filename, int width, int height, out string info )
		{
			info = File.Exists( filename ) ? "" : "AddImage: no file " + filename;
			if( info != "" )
				return false;
			Images.Add( string.Format( "{0} {1} {2}x{3}", type, filename, width, height ) );
			return true;
		}
	}
}
