/*
 * xUnit tests that drive the drawing side of a MainForm's panel: the overlay, cross hairs and
 * markers, the drawing tools, the three context menus, mouse clicks and keys. The results are
 * checked through Ui.Count with a colour, point and radius, through the items in form.Api's
 * capture groups, through the stage position and through the log. xUnit makes a new instance, and
 * so a new form, for every test, and Dispose closes it. Draw picks a tool, drags with Ui.Drag and
 * returns the newest item of group 0. MenuEntry reaches the panel's private context menus through
 * reflection to read Checked and Enabled.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CommonTypesParms;
using DrawingItems;
using Example;
using HardwareManager;
using Xunit;

namespace Tests
{
	public class DrawingJobTests : IDisposable
	{
		private readonly MainForm form = Ui.Open();
		private readonly Color lime = Color.FromArgb( 0, 255, 0 );

		public void Dispose()
		{
			form.Dispose();
		}

		private System.Collections.Generic.List<DrawingItem> Group( int g )
		{
			return form.Api.captureGroup.Groups[g];
		}

		/// <summary>Draws with a tool (screen pixels; micron = pixel / 2 - 256, 192 at zoom 1) and gives the new item.</summary>
		private DrawingItem Draw( drawingTool tool, int x1, int y1, int x2, int y2 )
		{
			form.Panel.SetDrawingTool( tool );
			Ui.Drag( form, x1, y1, x2, y2 );
			// The newest item is taken as the one the drag made. A drag that adds nothing returns
			// the previous item, or throws when group 0 is empty.
			return Group( 0 ).Last();
		}

		private MenuItem MenuEntry( string menu, int index )
		{
			// The menus are private instance fields, so they are looked up by name. A wrong name
			// makes GetField return null, and GetValue then throws a NullReferenceException.
			return ( (ContextMenu)typeof( VideoControl.UserControlICImaging ).GetField( menu, BindingFlags.NonPublic | BindingFlags.Instance )
				.GetValue( form.Panel ) ).MenuItems[index];
		}

		[Fact]
		public void OverlayShowsItemsAndMarkersAndClears()
		{
			// The circle is centred at pixel (600, 400) with a 40-pixel radius. Green is expected
			// within 45 pixels of that centre, none once the overlay is cleared, and green again
			// after UpdateItem redraws item 0 of group 0.
			Draw( drawingTool.Circle, 600, 400, 640, 400 );
			form.Panel.ClearOverlay();
			Assert.Equal( 0, Ui.Count( form, lime, 600, 400, 45 ) );
			form.Panel.UpdateItem( 0, 0, true );
			Assert.True( Ui.Count( form, lime, 600, 400, 45 ) > 0 );
			form.Api.IRLocated = true;
			form.Api.SetStageOffsets( hardwareMember.IRLaser, 300, 300 );
			// Once the IR laser is marked as located and offset to (300, 300), a full redraw is
			// expected to add a blue marker at the centre (512, 384) and a red one at (300, 300).
			form.Panel.UpdateOverlay( -1, 0, 0, Color.Black );
			Assert.True( Ui.Count( form, lime, 600, 400, 45 ) > 0 );
			Assert.True( Ui.Count( form, Color.Blue, 512, 384, 12 ) > 0 );
			Assert.True( Ui.Count( form, Color.Red, 300, 300, 12 ) > 0 );
			form.Panel.UpdateHighlightedItem( 0, 0 );
			Assert.True( Ui.Count( form, Color.White, 600, 400, 45 ) > 0 );
			form.Api.SelectItemsInGroup( 0, 0 );
			form.Panel.ClearOverlay();
			form.Panel.UpdateSelectedItems( true );
			Assert.True( Ui.Count( form, Color.Yellow, 600, 400, 45 ) > 0 );
			form.Panel.ClearOverlay();
			form.Panel.UpdateItems( 0, true );
			Assert.True( Ui.Count( form, Color.Yellow, 600, 400, 45 ) > 0 );
		}

		[Fact]
		public void CrossHairsStayUntilMovedOffAndMarkersDraw()
		{
			form.Panel.DrawCrossHairs( 300, 200, Color.Pink, false );
			Assert.True( Ui.Count( form, Color.Pink, 300, 200, 2 ) > 0 );
			// Cross hairs drawn with false are expected to survive ClearOverlay and UpdateOverlay,
			// and to go only when they are moved to (-1, -1).
			form.Panel.ClearOverlay();
			form.Panel.UpdateOverlay( -1, 0, 0, Color.Black );
			Assert.True( Ui.Count( form, Color.Pink, 300, 200, 2 ) > 0 );
			form.Panel.DrawCrossHairs( 300, 200, 50f, Color.Pink );
			Assert.True( Ui.Count( form, Color.Pink, 350, 200, 1 ) > 0 );
			form.Panel.DrawCrossHairs( -1, -1, Color.Pink, false );
			form.Panel.UpdateOverlay( -1, 0, 0, Color.Black );
			Assert.Equal( 0, Ui.Count( form, Color.Pink, 300, 200, 60 ) );
			form.Panel.DrawCircleOnOverlay( 100, 100, Color.Pink, 10f );
			// Pink is expected 20 pixels right of (100, 100), which matches 10 microns at the 2
			// pixels per micron used by the mapping in Draw's summary.
			Assert.True( Ui.Count( form, Color.Pink, 120, 100, 1 ) > 0 );
			form.Panel.DrawSpotLocationIR( 700, 500 );
			Assert.True( Ui.Count( form, Color.Red, 700, 500, 1 ) > 0 );
			form.Panel.DrawSpotLocationUV( 200, 600 );
			Assert.True( Ui.Count( form, Color.Blue, 210, 600, 1 ) > 0 );
		}

		[Fact]
		public void RulerAndScaleDraw()
		{
			form.Panel.DrawRuler( 600, 400, true, false, 1f );
			Assert.True( Ui.Count( form, Color.White, 300, 200, 2 ) > 0 );
			form.Panel.SetScale( true );
			form.Panel.UpdateOverlay( -1, 0, 0, Color.Black );
			// The scale is expected in red near (100, 748), 20 pixels above the bottom of the
			// 768-pixel view. It appears after a redraw with SetScale(true), is gone after
			// SetScale(false), and DrawScale draws it directly.
			Assert.True( Ui.Count( form, Color.Red, 100, 748, 3 ) > 0 );
			form.Panel.SetScale( false );
			form.Panel.UpdateOverlay( -1, 0, 0, Color.Black );
			Assert.Equal( 0, Ui.Count( form, Color.Red, 100, 748, 3 ) );
			form.Panel.DrawScale( 0, 0, 1024, 768 );
			Assert.True( Ui.Count( form, Color.Red, 100, 748, 3 ) > 0 );
		}

		[Fact]
		public void SelectionPointsAndNextMouseClick()
		{
			int x, y, ex, ey, button;
			form.Panel.SetVideoSelectionPoints( 1, 2, 3, 4 );
			form.Panel.GetVideoSelectionPoints( out x, out y, out ex, out ey );
			Assert.Equal( new[] { 1, 2, 3, 4 }, new[] { x, y, ex, ey } );
			Ui.Mouse( form, "Down", 123, 45 );
			form.Panel.GetNextMouseClick( out x, out y, out button );
			Assert.Equal( new[] { 123, 45, (int)MouseButtons.Left }, new[] { x, y, button } );
			form.Panel.DrawCrossHairs( 10, 10, Color.Pink, true );
			// Cross hairs drawn with true are expected to clear the stored click, so the next read
			// gives zeros.
			form.Panel.GetNextMouseClick( out x, out y, out button );
			Assert.Equal( new[] { 0, 0, 0 }, new[] { x, y, button } );
		}

		[Fact]
		public void ToolsMenuSetsEachToolAndShowsItChecked()
		{
			string[] entries = { "Move stage", "Draw freehand", "Draw circle", "Draw line of IR Capture spots", "IR Capture Spot", "Select drawing item(s)", "Ruler", "Eraser" };
			drawingTool[] tools = { drawingTool.Pan, drawingTool.Freehand, drawingTool.Circle, drawingTool.CaptureLine, drawingTool.Spots, drawingTool.Select, drawingTool.Ruler, drawingTool.Eraser };
			for( int i = 0; i < entries.Length; i++ )
			{
				// Each entry picked from the tools menu at the empty point (100, 700) is expected
				// to set its tool. Reopening the menu then shows exactly that entry checked among
				// the 8.
				Assert.Equal( "contextMenuTools", Ui.RightClick( form, 100, 700, entries[i] ) );
				Assert.Equal( tools[i], form.Panel.GetDrawingTool() );
				Ui.RightClick( form, 100, 700 );
				Assert.True( MenuEntry( "contextMenuTools", i ).Checked );
				Assert.Equal( 1, Enumerable.Range( 0, 8 ).Count( j => MenuEntry( "contextMenuTools", j ).Checked ) );
				if( tools[i] == drawingTool.Pan )
					Assert.Equal( Cursors.Hand, form.Panel.Cursor );
			}
			// With a custom circle of diameter 40, even a zero-length drag is expected to give a
			// circle 40 microns wide.
			form.Panel.SetCustomCircle( new CustomCircleData { useCustomCircle = true, diam = 40 } );
			DrawingItem circle = Draw( drawingTool.Circle, 600, 400, 600, 400 );
			Assert.Equal( 40f, circle.Bounds.Width, 3 );
		}

		[Fact]
		public void DrawingToolsAddItemsAndMoveReturnsToThePreviousTool()
		{
			DrawingItem circle = Draw( drawingTool.Circle, 600, 400, 640, 400 );
			Assert.Equal( drawingPrimitiveTypes.circle, circle.Primitive.Type );
			// Through the mapping, the centre is (600 / 2 - 256, 400 / 2 - 192) = (44, 8) microns
			// and the radius 40 / 2 = 20. So the bounds start at (24, -12) and are 40 wide and 40
			// high.
			Assert.Equal( new RectangleF( 24, -12, 40, 40 ), circle.Bounds );
			Assert.True( Ui.Count( form, lime, 600, 400, 45 ) > 0 );
			Assert.Equal( drawingPrimitiveTypes.freehand, Draw( drawingTool.Freehand, 100, 100, 150, 120 ).Primitive.Type );
			// A zero-length drag with Spots gives one spot. The 80-pixel capture line, 40 microns
			// long, gives three.
			Assert.Single( Draw( drawingTool.Spots, 300, 600, 300, 600 ).LaserSpots );
			Assert.Equal( 3, Draw( drawingTool.CaptureLine, 400, 300, 480, 300 ).LaserSpots.Count );
			form.Panel.SetDrawingTool( drawingTool.Eraser );
			Ui.Mouse( form, "Down", 300, 600 );
			Ui.Mouse( form, "Up", 300, 600 );
			// The eraser click on the single spot at (300, 600) is expected to remove that item,
			// leaving 3 of the 4 items drawn.
			Assert.Equal( 3, Group( 0 ).Count );
			form.Api.SelectItemsInGroup( 0, 0 );
			form.Panel.SetDrawingTool( drawingTool.Freehand );
			// Move is picked after Freehand. The 20-pixel drag moves the selected circle by 10
			// microns, X from 24 to 34, and the tool is expected to fall back to Freehand.
			form.Panel.SetDrawingTool( drawingTool.Move );
			Ui.Drag( form, 600, 400, 620, 400 );
			Assert.Equal( 34f, circle.Bounds.X );
			Assert.Equal( drawingTool.Freehand, form.Panel.GetDrawingTool() );
		}

		[Fact]
		public void PanMovesTheStageAgainstTheDragAndSetsTheRegion()
		{
			form.Panel.SetDrawingTool( drawingTool.Pan );
			Ui.Drag( form, 500, 400, 540, 420 );
			// A 40 x 20 pixel drag is 20 x 10 microns at zoom 1, and the stage moves against it to
			// (-20, -10). At zoom 2 the same drag is 10 x 5 microns, which gives (-30, -15).
			Assert.Equal( new[] { -20f, -10f }, new[] { form.Api.hardware.StageX, form.Api.hardware.StageY } );
			Assert.StartsWith( "slide 1: x -5000..5000", form.Api.hardware.StageRegion );
			form.Panel.ZoomLiveVideo( 2f );
			Ui.Drag( form, 500, 400, 540, 420 );
			Assert.Equal( new[] { -30f, -15f }, new[] { form.Api.hardware.StageX, form.Api.hardware.StageY } );
			form.Api.hardware.StageX = 9000;
			Ui.Drag( form, 500, 400, 500, 400 );
			// With the stage at x 9000, a zero-length drag is expected to record a point region
			// instead of the slide 1 area, whose x runs from -5000 to 5000.
			Assert.Equal( "point 9000, -15", form.Api.hardware.StageRegion );
		}

		[Fact]
		public void RightClickOpensTheMenuOfWhatIsUnderThePoint()
		{
			Draw( drawingTool.CaptureLine, 400, 300, 480, 300 );
			DrawingItem circle = Draw( drawingTool.Circle, 600, 400, 640, 400 );
			circle.LCMOnlyItem = true;
			// A right-click on a spot is expected to open the spots menu, on another point of the
			// line the objects menu, and on an empty point the tools menu. Entry 2 of the objects
			// menu mirrors LCMOnlyItem.
			Assert.Equal( "contextMenuSpots", Ui.RightClick( form, 400, 300 ) );
			Assert.Equal( "contextMenuObjects", Ui.RightClick( form, 478, 300 ) );
			Assert.False( MenuEntry( "contextMenuObjects", 2 ).Checked );
			Assert.True( MenuEntry( "contextMenuObjects", 2 ).Enabled );
			Assert.Equal( "contextMenuObjects", Ui.RightClick( form, 600, 400 ) );
			Assert.True( MenuEntry( "contextMenuObjects", 2 ).Checked );
			Assert.Equal( "contextMenuTools", Ui.RightClick( form, 100, 700 ) );
			Group( 0 )[0].Primitive.Type = drawingPrimitiveTypes.cutsequence;
			Ui.RightClick( form, 400, 300 );
			Assert.True( MenuEntry( "contextMenuSpots", 3 ).Checked );
			Assert.False( MenuEntry( "contextMenuSpots", 3 ).Enabled );
		}

		[Fact]
		public void SpotMenuDeletesSpotsAndCutSequences()
		{
			DrawingItem line = Draw( drawingTool.CaptureLine, 400, 300, 480, 300 );
			Ui.RightClick( form, 430, 300, "Delete Spot" );
			Assert.Equal( 2, line.LaserSpots.Count );
			Ui.RightClick( form, 400, 300, "Delete Spots In Object" );
			Assert.Empty( line.LaserSpots );
			DrawingItem cut = Draw( drawingTool.CaptureLine, 400, 500, 480, 500 );
			cut.Primitive.Type = drawingPrimitiveTypes.cutsequence;
			Ui.RightClick( form, 400, 500, "Delete Spot" );
			// A cut sequence loses one spot, 3 to 2, just as a line does. With one spot left,
			// Delete Spot is expected to drop the whole item from group 0, and Delete Spots In
			// Object is expected to drop it as well.
			Assert.Equal( 2, cut.LaserSpots.Count );
			cut.LaserSpots.RemoveAt( 1 );
			Ui.RightClick( form, 430, 500, "Delete Spot" );
			Assert.DoesNotContain( cut, Group( 0 ) );
			cut = Draw( drawingTool.CaptureLine, 400, 500, 480, 500 );
			cut.Primitive.Type = drawingPrimitiveTypes.cutsequence;
			Ui.RightClick( form, 400, 500, "Delete Spots In Object" );
			Assert.DoesNotContain( cut, Group( 0 ) );
		}

		[Fact]
		public void ObjectMenuDeletesTheItem()
		{
			Draw( drawingTool.Circle, 200, 200, 220, 200 );
			Draw( drawingTool.Circle, 600, 400, 620, 400 );
			form.Api.SelectItemsInGroup( 0, -1 );
			Ui.RightClick( form, 200, 200, "Delete Object(s)" );
			Assert.Single( Group( 0 ) );
		}

		[Fact]
		public void ObjectMenuLcmOnlyGroupsCaptureCutPasteAndLocate()
		{
			DrawingItem circle = Draw( drawingTool.Circle, 600, 400, 640, 400 );
			Ui.RightClick( form, 600, 400, "LCM Only" );
			Assert.True( circle.LCMOnlyItem );
			Assert.NotEmpty( circle.LaserSpots );
			Ui.RightClick( form, 600, 400, "LCM Only" );
			Assert.False( circle.LCMOnlyItem );
			Ui.RightClick( form, 600, 400, "IR Capture Object(s)" );
			Assert.StartsWith( "CaptureItems group 0 from ", form.Api.Log.Last() );
			Ui.RightClick( form, 600, 400, "UV Cut Object(s)" );
			Assert.Matches( "^CutItems group 0 from .* dash 20 skip 5$", form.Api.Log.Last() );
			// With CapLocations at 0, the cut is expected to be logged with dash 0 and skip 0
			// instead of 20 and 5.
			form.Api.container.CapLocations = 0;
			Ui.RightClick( form, 600, 400, "UV Cut Object(s)" );
			Assert.Matches( "^CutItems group 0 from .* dash 0 skip 0$", form.Api.Log.Last() );
			Ui.RightClick( form, 600, 400, "Paste Selected Object(s)" );
			Assert.Contains( "PasteItemsToGroup 1", form.Api.Log );
			Ui.RightClick( form, 600, 400, "Move Object(s) To Capture Group", "B" );
			Assert.Contains( circle, Group( 1 ) );
			Ui.RightClick( form, 601, 402, "Located IR Spot" );
			// Located IR Spot is expected to store the clicked pixel as the IR laser's position
			// and to mark the IR laser as located.
			Assert.Equal( new Point( 601, 402 ), form.Api.LaserPixels[hardwareMember.IRLaser] );
			Assert.True( form.Api.IRLocated );
		}

		[Fact]
		public void DoubleClickFiresTheIRLaserAndAFailureIsShown()
		{
			Ui.Pump( 450 );
			Ui.Mouse( form, "Down", 600, 400 );
			Ui.Mouse( form, "Up", 600, 400 );
			// A single click is expected not to pulse the laser. A second click at the same point
			// pulses it at (44, 8) microns, the mapped position of pixel (600, 400).
			Assert.DoesNotContain( form.Api.Log, l => l.StartsWith( "PulseIRLaser" ) );
			Ui.Mouse( form, "Down", 600, 400 );
			Ui.Mouse( form, "Up", 600, 400 );
			Assert.Contains( "PulseIRLaser at 44, 8 power 70 duration 2.5", form.Api.Log );
			form.Api.hardware.LaserWorks = false;
			var seen = Ui.CloseModals();
			Ui.Mouse( form, "Down", 600, 400 );
			Ui.Mouse( form, "Up", 600, 400 );
			Assert.Equal( new[] { "The IR laser pulse failed." }, seen );
			Assert.Equal( "The IR laser pulse failed.", form.Api.Log.Last() );
		}

		[Fact]
		public void KeysStepTheStageAndEditTheSelection()
		{
			Ui.Camera( form ).Focus();
			Ui.Pump();
			Ui.Arrow( form, Keys.Right );
			Assert.Equal( new PointF( 50, 0 ), new PointF( form.Api.hardware.StageX, form.Api.hardware.StageY ) );
			Ui.Arrow( form, Keys.Up );
			Assert.Equal( new PointF( 50, -50 ), new PointF( form.Api.hardware.StageX, form.Api.hardware.StageY ) );
			Ui.Key( form, Keys.Control | Keys.ControlKey );
			Ui.Arrow( form, Keys.Control | Keys.Down );
			// Ctrl+Down moves y from -50 to 334, a step of 384. That matches the 768-pixel view
			// height at 2 pixels per micron, while plain arrows step 50.
			Assert.Equal( new PointF( 50, 334 ), new PointF( form.Api.hardware.StageX, form.Api.hardware.StageY ) );
			Draw( drawingTool.Circle, 600, 400, 640, 400 );
			Draw( drawingTool.Circle, 200, 200, 240, 200 );
			Ui.Key( form, Keys.Control | Keys.A );
			Assert.Equal( 2, form.Api.captureGroup.TotalItemsSelected( 0 ) );
			Ui.Key( form, Keys.Control | Keys.V );
			Assert.Contains( "PasteItemsToGroup 2", form.Api.Log );
			Ui.Key( form, Keys.Delete );
			Assert.Equal( 2, Group( 0 ).Count );
			Ui.Key( form, Keys.Control | Keys.ControlKey );
			Ui.Key( form, Keys.Control | Keys.A );
			Ui.Key( form, Keys.Control | Keys.X );
			Assert.Empty( Group( 0 ) );
			Ui.Key( form, Keys.Escape );
			Ui.Key( form, Keys.Control | Keys.Shift | Keys.S );
			Assert.Equal( new[] { "GiveKeyToMainform Escape", "RunScriptFile " }, form.Api.Log.Skip( form.Api.Log.Count - 2 ) );
			// ctrlKeyDown is static, so every instance and test shares it. Resetting it here keeps
			// the Ctrl state from reaching later tests.
			VideoControl.UserControlICImaging.ctrlKeyDown = false;
		}
	}
}
