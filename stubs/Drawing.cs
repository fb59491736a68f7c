// Stand-in for the host program's drawing items (DrawingItems) and their overlay graphics
// (DrawingItemGraphics.DIGraphics), which can't be had here: plain items in stage microns, drawn
// on the camera overlay with the plain tools (freehand, circle, capture line, spot, eraser,
// move, ruler). Black is the overlay's see-through colour, so nothing is drawn in black.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CommonTypesParms;
using DrawingItems;

namespace DrawingItems
{
	public enum drawingPrimitiveTypes { cutsequence, cutsequenceClosed, freehand, circle, captureline, spot }

	public class Primitive
	{
		public drawingPrimitiveTypes Type;
		/// <summary>Bounds in stage microns.</summary>
		public PointF StartBoundary, EndBoundary;
		/// <summary>The outline in stage microns (a circle's is computed from its bounds).</summary>
		public List<PointF> Points = new List<PointF>();
	}

	public class LaserSpot
	{
		public PointF Center;
		public float Radius, OuterRadius, Power, Duration;
		public Color Inner, Outer;

		public LaserSpot Copy() { return (LaserSpot)MemberwiseClone(); }
	}

	public class DrawingItem
	{
		public Primitive Primitive = new Primitive();
		public List<LaserSpot> LaserSpots = new List<LaserSpot>();
		public bool LCMOnlyItem, TackingPoints, Selected, Cut, Captured;

		public RectangleF Bounds
		{
			get { return RectangleF.FromLTRB( Primitive.StartBoundary.X, Primitive.StartBoundary.Y, Primitive.EndBoundary.X, Primitive.EndBoundary.Y ); }
		}

		public List<PointF> Outline()
		{
			if( Primitive.Type != drawingPrimitiveTypes.circle )
				return Primitive.Points;
			RectangleF b = Bounds;
			return Enumerable.Range( 0, 37 ).Select( i => new PointF( b.X + b.Width / 2 * ( 1 + (float)Math.Cos( i * Math.PI / 18 ) ),
				b.Y + b.Height / 2 * ( 1 + (float)Math.Sin( i * Math.PI / 18 ) ) ) ).ToList();
		}

		public void RemoveAllLaserSpots() { LaserSpots.Clear(); }
		public void RemoveLaserSpot( int index ) { LaserSpots.RemoveAt( index ); }

		/// <summary>Lays spots along the outline, one spot diameter apart.</summary>
		public void FillInLaserSpots( float radius, float outerRadius, Color inner, Color outer, float power, float duration, float uvScale )
		{
			List<PointF> outline = Outline();
			float gap = 0;
			for( int i = 0; i < outline.Count; i++ )
			{
				PointF a = outline[i], b = outline[Math.Min( i + 1, outline.Count - 1 )];
				float length = (float)Math.Sqrt( ( b.X - a.X ) * ( b.X - a.X ) + ( b.Y - a.Y ) * ( b.Y - a.Y ) );
				for( ; gap <= length; gap += 2 * radius )
				{
					float t = length == 0 ? 0 : gap / length;
					LaserSpots.Add( new LaserSpot { Center = new PointF( a.X + ( b.X - a.X ) * t, a.Y + ( b.Y - a.Y ) * t ), Radius = radius,
						OuterRadius = outerRadius, Inner = inner, Outer = outer, Power = power * uvScale, Duration = duration } );
					if( length == 0 )
						break;
				}
				gap -= length;
			}
		}

		/// <summary>The area the spots cover, or the bounds' area for an item without spots.</summary>
		public float CalcCaptureArea()
		{
			if( LaserSpots.Count == 0 )
				return Bounds.Width * Bounds.Height;
			return LaserSpots.Sum( s => (float)Math.PI * s.Radius * s.Radius );
		}

		public DrawingItem Copy()
		{
			DrawingItem copy = (DrawingItem)MemberwiseClone();
			copy.Primitive = new Primitive { Type = Primitive.Type, StartBoundary = Primitive.StartBoundary, EndBoundary = Primitive.EndBoundary,
				Points = new List<PointF>( Primitive.Points ) };
			copy.LaserSpots = LaserSpots.Select( s => s.Copy() ).ToList();
			return copy;
		}

		public void Offset( float dx, float dy )
		{
			Func<PointF, PointF> move = p => new PointF( p.X + dx, p.Y + dy );
			Primitive.StartBoundary = move( Primitive.StartBoundary );
			Primitive.EndBoundary = move( Primitive.EndBoundary );
			Primitive.Points = Primitive.Points.Select( move ).ToList();
			foreach( LaserSpot s in LaserSpots )
				s.Center = move( s.Center );
		}
	}
}

namespace DrawingItemGraphics
{
	public class DIGraphics
	{
		private readonly P3API.P3api api;
		private Point start, last, rulerStart;
		private readonly List<Point> stroke = new List<Point>();
		public bool drawingInProcess, useCustomCircle, scaleEnabled;
		public float customCircleDiam, graphicscenterx, graphicscentery, boxx, boxy;

		public DIGraphics( P3API.P3api api )
		{
			this.api = api;
		}

		/// <summary>
		/// The micron position of the display's top-left pixel: the display's centre is the stage
		/// position, and the zoom is the drawing box over the display width.
		/// </summary>
		public void GetOffsets( int width, int height, out float offx, out float offy, out float videoOffx, out float videoOffy, int group, bool mouse )
		{
			float scale = Scale( boxx / width );
			offx = api.hardware.StageX - width / 2f / scale;
			offy = api.hardware.StageY - height / 2f / scale;
			videoOffx = offx * api.hardware.PixelsPerMicron;
			videoOffy = offy * api.hardware.PixelsPerMicron;
		}

		private float Scale( float zoom )
		{
			return zoom * api.hardware.MicronToPixel( 1f );
		}

		private PointF ToMicron( Point p, float zoom, int w, int h )
		{
			float offx, offy, vx, vy;
			GetOffsets( w, h, out offx, out offy, out vx, out vy, -1, false );
			return new PointF( p.X / Scale( zoom ) + offx, p.Y / Scale( zoom ) + offy );
		}

		private PointF ToPixel( PointF p, float zoom, int w, int h )
		{
			float offx, offy, vx, vy;
			GetOffsets( w, h, out offx, out offy, out vx, out vy, -1, false );
			return new PointF( ( p.X - offx ) * Scale( zoom ), ( p.Y - offy ) * Scale( zoom ) );
		}

		private void DrawItem( Graphics g, DrawingItem d, Color c, bool drawSpots, float zoom, int w, int h )
		{
			using( Pen pen = new Pen( d.Selected ? Color.Yellow : c, d.Selected ? 2 : 1 ) )
			{
				PointF[] outline = d.Outline().Select( p => ToPixel( p, zoom, w, h ) ).ToArray();
				if( outline.Length > 1 )
					g.DrawLines( pen, outline );
				if( drawSpots )
					foreach( LaserSpot s in d.LaserSpots )
					{
						PointF p = ToPixel( s.Center, zoom, w, h );
						float r = Math.Max( 1, s.Radius * Scale( zoom ) );
						g.DrawEllipse( pen, p.X - r, p.Y - r, 2 * r, 2 * r );
					}
			}
		}

		/// <summary>Clears the overlay, then draws every item of the four groups, selected ones marked.</summary>
		public void DrawItems( Graphics g, object o, float zoom, int w, int h )
		{
			g.Clear( Color.Black );
			for( int i = 0; i < 4; i++ )
				UpdateItems( g, i, true, zoom, w, h );
			if( scaleEnabled )
				DrawScale1( g, Color.Red );
		}

		public void UpdateSelectedItems( Graphics g, bool drawSpots, float zoom, int w, int h )
		{
			for( int i = 0; i < 4; i++ )
				foreach( DrawingItem d in api.captureGroup.Groups[i].Where( d => d.Selected ) )
					DrawItem( g, d, api.captureGroup.Colors[i], drawSpots, zoom, w, h );
		}

		public void UpdateHighlightedItem( Graphics g, int cg, int item, float zoom, int w, int h )
		{
			DrawItem( g, api.captureGroup.Groups[cg][item], Color.White, true, zoom, w, h );
		}

		public void UpdateItem( Graphics g, int cg, int item, bool drawSpots, float zoom, int w, int h )
		{
			DrawItem( g, api.captureGroup.Groups[cg][item], api.captureGroup.Colors[cg], drawSpots, zoom, w, h );
		}

		public void UpdateItems( Graphics g, int cg, bool drawSpots, float zoom, int w, int h )
		{
			foreach( DrawingItem d in api.captureGroup.Groups[cg] )
				DrawItem( g, d, api.captureGroup.Colors[cg], drawSpots, zoom, w, h );
		}

		/// <summary>cg -1 deselects all (unless ctrl); otherwise selects that item, adding to the selection with ctrl.</summary>
		public void DeselectAndSelectItems( Graphics g, int cg, int item, float zoom, int w, int h, bool ctrl )
		{
			if( !ctrl )
				foreach( DrawingItem d in api.captureGroup.Groups.SelectMany( x => x ) )
					d.Selected = false;
			if( cg >= 0 && item < api.captureGroup.Groups[cg].Count )
				api.captureGroup.Groups[cg][item].Selected = true;
			DrawItems( g, null, zoom, w, h );
		}

		public void ProcessMouseDown( Graphics g, int x, int y, int button, drawingTool tool, float zoom, int w, int h )
		{
			if( button != 0x00100000 )
				return;
			start = last = new Point( x, y );
			stroke.Clear();
			stroke.Add( start );
			if( tool == drawingTool.Eraser )
			{
				int group;
				DrawingItem d = ItemAt( ToMicron( start, zoom, w, h ), out group );
				if( d != null )
				{
					api.captureGroup.Groups[group].Remove( d );
					api.captureGroup.CalcCaptureArea( group );
				}
				DrawItems( g, null, zoom, w, h );
			}
			else if( tool == drawingTool.Ruler )
				rulerStart = start;
			drawingInProcess = tool == drawingTool.Freehand || tool == drawingTool.Circle || tool == drawingTool.CaptureLine
				|| tool == drawingTool.Spots || tool == drawingTool.Ruler || tool == drawingTool.Move;
		}

		public void ProcessMouseMove( Graphics g, int x, int y, int button, bool ctrl, drawingTool tool, float zoom, int w, int h )
		{
			if( !drawingInProcess || button != 0x00100000 )
				return;
			Point p = new Point( x, y );
			stroke.Add( p );
			if( tool == drawingTool.Ruler )
				DrawRuler( g, x, y, false, false, w, zoom );
			else if( tool != drawingTool.Move && tool != drawingTool.Spots )
				using( Pen pen = new Pen( Color.White ) )
				{
					if( tool == drawingTool.Freehand )
						g.DrawLine( pen, last, p );
					else
					{
						DrawItems( g, null, zoom, w, h );
						if( tool == drawingTool.Circle )
							g.DrawEllipse( pen, RectangleF.FromLTRB( Math.Min( start.X, x ), Math.Min( start.Y, y ), Math.Max( start.X, x ), Math.Max( start.Y, y ) ) );
						else
							g.DrawLine( pen, start, p );
					}
				}
			last = p;
		}

		/// <summary>Ends the drag: the tool's item goes to the active group, Move shifts the selection.</summary>
		public void ProcessMouseUp( Graphics g, int x, int y, bool ctrl, drawingTool tool, float zoom, int w, int h )
		{
			if( !drawingInProcess )
				return;
			drawingInProcess = false;
			Point end = new Point( x, y );
			PointF a = ToMicron( start, zoom, w, h ), b = ToMicron( end, zoom, w, h );
			if( tool == drawingTool.Ruler )
			{
				DrawRuler( g, x, y, true, false, w, zoom );
				return;
			}
			if( tool == drawingTool.Move )
			{
				foreach( DrawingItem d in api.captureGroup.Groups.SelectMany( gr => gr ).Where( d => d.Selected ) )
					d.Offset( b.X - a.X, b.Y - a.Y );
				DrawItems( g, null, zoom, w, h );
				return;
			}
			DrawingItem item = new DrawingItem { LCMOnlyItem = api.LcmOnly };
			item.Primitive.Type = tool == drawingTool.Freehand ? drawingPrimitiveTypes.freehand : tool == drawingTool.Circle ? drawingPrimitiveTypes.circle
				: tool == drawingTool.CaptureLine ? drawingPrimitiveTypes.captureline : drawingPrimitiveTypes.spot;
			if( tool == drawingTool.Freehand )
			{
				stroke.Add( end );
				item.Primitive.Points = stroke.Select( p => ToMicron( p, zoom, w, h ) ).ToList();
			}
			else if( tool == drawingTool.Circle && useCustomCircle )
			{
				a = new PointF( b.X - customCircleDiam / 2, b.Y - customCircleDiam / 2 );
				b = new PointF( b.X + customCircleDiam / 2, b.Y + customCircleDiam / 2 );
			}
			else if( tool == drawingTool.Circle )
			{
				float r = (float)Math.Sqrt( ( b.X - a.X ) * ( b.X - a.X ) + ( b.Y - a.Y ) * ( b.Y - a.Y ) );
				b = new PointF( a.X + r, a.Y + r );
				a = new PointF( 2 * a.X - b.X, 2 * a.Y - b.Y );
			}
			if( tool != drawingTool.Freehand )
				item.Primitive.Points = tool == drawingTool.Spots ? new List<PointF> { b } : new List<PointF> { a, b };
			item.Primitive.StartBoundary = new PointF( item.Primitive.Points.Min( p => p.X ), item.Primitive.Points.Min( p => p.Y ) );
			item.Primitive.EndBoundary = new PointF( item.Primitive.Points.Max( p => p.X ), item.Primitive.Points.Max( p => p.Y ) );
			int group = api.captureGroup.ActiveGroup;
			if( tool == drawingTool.CaptureLine || tool == drawingTool.Spots )
			{
				Color line, spots;
				api.captureGroup.GetLineColors( group, out line, out spots );
				P3API.CutCaptureSettings s = api.captureGroup.cutCaptureSettings;
				item.FillInLaserSpots( s.IRSpotRadius, s.IRSpotOuterRadius, spots, spots, s.IRPower, s.IRDuration, s.FirmwareUVPowerScale );
			}
			api.captureGroup.Groups[group].Add( item );
			api.captureGroup.CalcCaptureArea( group );
			DrawItems( g, null, zoom, w, h );
		}

		/// <summary>The item near the point in the first group, 0 to 3, that has one; null for none.</summary>
		private DrawingItem ItemAt( PointF p, out int group )
		{
			for( group = 0; group < 4; group++ )
			{
				DrawingItem d = api.captureGroup.FindDrawingItemNearPoint( group, p );
				if( d != null )
					return d;
			}
			return null;
		}

		public void SetLastPoint( Point p )
		{
			last = p;
		}

		/// <summary>Moves the selected items, or else the item at the last point, into the group.</summary>
		public void MoveObjectToCaptureGroup( Graphics g, int group, float zoom, int w, int h )
		{
			List<DrawingItem> moving = api.captureGroup.Groups.SelectMany( x => x ).Where( d => d.Selected ).ToList();
			int from;
			DrawingItem under = ItemAt( ToMicron( last, zoom, w, h ), out from );
			if( moving.Count == 0 && under != null )
				moving.Add( under );
			foreach( List<DrawingItem> gr in api.captureGroup.Groups )
				gr.RemoveAll( moving.Contains );
			api.captureGroup.Groups[group].AddRange( moving );
			for( int i = 0; i < 4; i++ )
				api.captureGroup.CalcCaptureArea( i );
			DrawItems( g, null, zoom, w, h );
		}

		public void DrawCrossHairs( Graphics g, int x, int y, Color c, int height )
		{
			DrawCrossOnOverlay( g, x, y, c, height / 10 );
		}

		public void DrawCrossHairs( Graphics g, int x, int y, Color c, float micronDiam, int height, float zoom )
		{
			DrawCrossHairs( g, x, y, c, height );
			DrawCircleOnOverlay( g, x, y, c, micronDiam / 2, zoom );
		}

		public void DrawCircleOnOverlay( Graphics g, int x, int y, Color c, float micronRadius, float zoom )
		{
			DrawCircleOnOverlay( g, x, y, c, (int)Math.Round( micronRadius * Scale( zoom ) ) );
		}

		public void DrawCircleOnOverlay( Graphics g, int x, int y, Color c, int pixelRadius )
		{
			using( Pen pen = new Pen( c ) )
				g.DrawEllipse( pen, x - pixelRadius, y - pixelRadius, 2 * pixelRadius, 2 * pixelRadius );
		}

		public void DrawCrossOnOverlay( Graphics g, int x, int y, Color c, int height )
		{
			using( Pen pen = new Pen( c ) )
			{
				g.DrawLine( pen, x - height / 2, y, x + height / 2, y );
				g.DrawLine( pen, x, y - height / 2, x, y + height / 2 );
			}
		}

		/// <summary>A line from the ruler's start to the point, labelled with its length in microns; erase redraws without it.</summary>
		public void DrawRuler( Graphics g, int ex, int ey, bool mouseup, bool erase, int width, float zoom )
		{
			DrawItems( g, null, zoom, width, (int)g.VisibleClipBounds.Height );
			if( erase )
				return;
			float length = (float)Math.Sqrt( Math.Pow( ex - rulerStart.X, 2 ) + Math.Pow( ey - rulerStart.Y, 2 ) ) / Scale( zoom );
			using( Pen pen = new Pen( Color.White ) )
			using( Font font = new Font( FontFamily.GenericSansSerif, 9 ) )
			{
				g.DrawLine( pen, rulerStart, new Point( ex, ey ) );
				g.DrawString( string.Format( "{0:0.0} µm", length ), font, Brushes.White, ex + 4, ey + 4 );
			}
		}

		/// <summary>A 100 µm scale bar at the bottom left.</summary>
		public void DrawScale1( Graphics g, Color c )
		{
			float length = 100 * Scale( boxx / g.VisibleClipBounds.Width );
			float y = g.VisibleClipBounds.Height - 20;
			using( Pen pen = new Pen( c, 3 ) )
			using( Font font = new Font( FontFamily.GenericSansSerif, 9 ) )
			using( Brush brush = new SolidBrush( c ) )
			{
				g.DrawLine( pen, 20, y, 20 + length, y );
				g.DrawString( "100 µm", font, brush, 20, y - 18 );
			}
		}
	}
}
