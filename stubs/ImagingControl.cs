// Stand-in for The Imaging Source's IC Imaging Control (TIS.Imaging.ICImagingControl) and its
// camera, which can't be had here. A plain simulation: the attached cameras are a setting, the
// environment variable ICIMAGING_CAMERAS (names separated by ';', "none" for no camera; unset
// means "DFx 31AF03"); a frame is a synthetic picture whose brightness follows exposure and gain.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ICImagingControl;

namespace TIS.Imaging
{
	/// <summary>
	/// The SDK's colour format enum has more members than these two, among them 8-bit grey and 24-
	/// and 32-bit RGB. In this stub only the two 16-bit RGB formats exist, and neither one changes
	/// the frames.
	/// </summary>
	public enum ICImagingControlColorformats { ICRGB565, ICRGB555 }

	public class ImageBuffer
	{
		public Bitmap Bitmap;
	}

	public class AviCompressor
	{
		private readonly string name;
		public AviCompressor( string name ) { this.name = name; }
		public override string ToString() { return name; }
	}

	/// <summary>Drawn over the video; black is the see-through colour.</summary>
	public class OverlayBitmap
	{
		private readonly Control owner;
		internal Bitmap Bitmap;
		public bool Enable;

		internal OverlayBitmap( Control owner, int width, int height )
		{
			this.owner = owner;
			Bitmap = new Bitmap( width, height, PixelFormat.Format24bppRgb );
		}

		public Graphics GetGraphics()
		{
			return Graphics.FromImage( Bitmap );
		}

		/// <summary>
		/// In this stub g is ignored and is neither disposed nor released; the call only repaints
		/// the control. The SDK's ReleaseGraphics releases the Graphics that GetGraphics handed
		/// out.
		/// </summary>
		public void ReleaseGraphics( Graphics g )
		{
			owner.Invalidate();
		}

		public void Fill( Color c )
		{
			using( Graphics g = Graphics.FromImage( Bitmap ) )
				g.Clear( c );
			owner.Invalidate();
		}

		internal void DrawOver( Graphics g, Rectangle dest )
		{
			if( !Enable )
				return;
			using( Bitmap seeThrough = new Bitmap( Bitmap ) )
			{
				seeThrough.MakeTransparent( Color.Black );
				g.DrawImage( seeThrough, dest );
			}
		}
	}

	public class ICImagingControl : Control, ISupportInitialize
	{
		public class MouseEventArgs : EventArgs
		{
			public int x, y;
			public MouseButtons Button;
			public Keys ModifierKeys;
		}
		public delegate void MouseEventHandler( object sender, MouseEventArgs e );
		public new event MouseEventHandler MouseDown, MouseUp, MouseMove;

		const string Range = "{99B44940-BFE1-4083-ADA1-BE703F4B8E03}", Switch = "{99B44940-BFE1-4083-ADA1-BE703F4B8E04}",
			Button = "{99B44940-BFE1-4083-ADA1-BE703F4B8E05}", Absolute = "{99B44940-BFE1-4083-ADA1-BE703F4B8E08}",
			Value = "{B57D3000-0AC6-4819-A609-272A33140ACA}", Auto = "{B57D3001-0AC6-4819-A609-272A33140ACA}",
			OnePush = "{B57D3002-0AC6-4819-A609-272A33140ACA}", Exposure = "{90D5702E-E43B-4366-AAEB-7A7A10B448B4}",
			Gain = "{284C0E0F-010B-45BF-8291-09D90A459B28}", Hue = "{284C0E08-010B-45BF-8291-09D90A459B28}",
			Saturation = "{284C0E09-010B-45BF-8291-09D90A459B28}", WhiteBalance = "{284C0E0D-010B-45BF-8291-09D90A459B28}",
			Blue = "{6519038A-1AD8-4E91-9021-66D64090CC85}", Red = "{6519038B-1AD8-4E91-9021-66D64090CC85}";

		private string device;
		private VCDRangeProperty exposure, gain, wbBlue, wbRed;
		private VCDAbsoluteValueProperty exposureAbs;
		private VCDSwitchProperty wbAuto;
		/// <summary>The values the property dialog shows: a range or an absolute value by name.</summary>
		private readonly List<KeyValuePair<string, VCDPropertyInterface>> shownValues = new List<KeyValuePair<string, VCDPropertyInterface>>();
		private byte[] scene;
		private Size frameSize = new Size( 1024, 768 );
		private Bitmap shown;
		private readonly Timer liveTimer = new Timer();
		private AviWriter avi;

		public bool DeviceValid, LiveVideoRunning, LiveDisplay = true, LiveDisplayDefault = true;
		public int LiveDisplayWidth = 1024, LiveDisplayHeight = 768, LiveDisplayLeft, LiveDisplayTop, MemorySnapTimeout;
		public float LiveDisplayZoomFactor = 1f;
		/// <summary>
		/// This stub never reads this field, so every frame stays 24-bit RGB whatever is set. The
		/// SDK grabs frames in the format chosen here.
		/// </summary>
		public ICImagingControlColorformats MemoryCurrentGrabberColorformat;
		/// <summary>Snaps that still get a frame before the camera stops sending them, as when its cable is pulled; -1: no end.</summary>
		public int FramesLeft = -1;
		public VCDPropertyItems VCDPropertyItems = new VCDPropertyItems();
		public readonly ImageBuffer ImageActiveBuffer = new ImageBuffer();
		public readonly AviCompressor[] AviCompressors = { new AviCompressor( "Uncompressed (DIB)" ) };
		private OverlayBitmap overlay;

		public ICImagingControl()
		{
			SetStyle( ControlStyles.Selectable, true );
			liveTimer.Interval = 100;
			liveTimer.Tick += delegate
			{
				shown = NewFrame(); 
				if( avi != null )
					avi.AddFrame( shown );
				Invalidate();
			};
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				liveTimer.Dispose();
				AviStopCapture();
			}
			base.Dispose( disposing );
		}

		public void BeginInit() { }
		public void EndInit() { }

		/// <summary>The names of the attached cameras, from the setting ICIMAGING_CAMERAS.</summary>
		public string[] Devices
		{
			get
			{
				string setting = Environment.GetEnvironmentVariable( "ICIMAGING_CAMERAS" ) ?? "DFx 31AF03";
				return setting.Split( ';' ).Select( s => s.Trim() ).Where( s => s != "" && s != "none" ).ToArray();
			}
		}

		/// <summary>Setting a camera that isn't attached throws, as the SDK does.</summary>
		public string Device
		{
			get { return device; }
			set
			{
				if( !Devices.Contains( value ) )
					throw new ArgumentException( "Device " + value + " is not attached." );
				device = value;
				DeviceValid = true;
				BuildTree( value == "DFx 31AF03" );
			}
		}

		public string VideoFormat
		{
			get { return string.Format( "UYVY ({0}x{1})", frameSize.Width, frameSize.Height ); }
			set
			{
				string[] wh = value.Substring( value.IndexOf( '(' ) + 1 ).TrimEnd( ')' ).Split( 'x' );
				frameSize = new Size( int.Parse( wh[0] ), int.Parse( wh[1] ) );
				scene = null;
			}
		}

		public OverlayBitmap OverlayBitmap
		{
			get
			{
				if( overlay == null )
					overlay = new OverlayBitmap( this, Math.Max( 1, Width ), Math.Max( 1, Height ) );
				return overlay;
			}
		}

		private void BuildTree( bool absoluteExposure )
		{
			VCDPropertyItems = new VCDPropertyItems();
			shownValues.Clear();
			exposure = AddRange( "Exposure", Exposure, Value, new VCDRangeProperty( 1, 1000, 1, 100 ) );
			VCDPropertyItems.Add( Exposure, Auto, Switch, new VCDSwitchProperty() );
			exposureAbs = null;
			if( absoluteExposure )
			{
				exposureAbs = VCDPropertyItems.Add( Exposure, Value, Absolute, new VCDAbsoluteValueProperty { RangeMin = 0.0001, RangeMax = 0.1, Value = 0.0005 } );
				shownValues.Add( new KeyValuePair<string, VCDPropertyInterface>( "Exposure (s)", exposureAbs ) );
			}
			gain = AddRange( "Gain", Gain, Value, new VCDRangeProperty( 0, 63, 1, 16 ) );
			VCDPropertyItems.Add( Gain, Auto, Switch, new VCDSwitchProperty() );
			AddRange( "Hue", Hue, Value, new VCDRangeProperty( -180, 180, 1, 0 ) );
			AddRange( "Saturation", Saturation, Value, new VCDRangeProperty( 0, 252, 4, 64 ) );
			wbAuto = VCDPropertyItems.Add( WhiteBalance, Auto, Switch, new VCDSwitchProperty() );
			VCDPropertyItems.Add( WhiteBalance, OnePush, Button, new VCDButtonProperty( BalanceWhite ) );
			wbBlue = AddRange( "White balance blue", WhiteBalance, Blue, new VCDRangeProperty( 0, 255, 1, 64 ) );
			wbRed = AddRange( "White balance red", WhiteBalance, Red, new VCDRangeProperty( 0, 255, 1, 64 ) );
		}

		private VCDRangeProperty AddRange( string name, string item, string element, VCDRangeProperty range )
		{
			shownValues.Add( new KeyValuePair<string, VCDPropertyInterface>( name, range ) );
			return VCDPropertyItems.Add( item, element, Range, range );
		}

		/// <summary>The scene: cells with dark nuclei and fine grain on a light, reddish background.</summary>
		private byte[] Scene()
		{
			if( scene != null )
				return scene;
			int w = frameSize.Width, h = frameSize.Height;
			scene = new byte[w * h * 3];
			Random rnd = new Random( 1 );
			float[] cells = new float[60 * 3];
			for( int i = 0; i < cells.Length; i += 3 )
			{
				cells[i] = rnd.Next( w );
				cells[i + 1] = rnd.Next( h );
				cells[i + 2] = 20 + rnd.Next( 40 );
			}
			for( int y = 0; y < h; y++ )
				for( int x = 0; x < w; x++ )
				{
					float v = 150 + rnd.Next( 30 );
					for( int i = 0; i < cells.Length; i += 3 )
					{
						float dx = x - cells[i], dy = y - cells[i + 1], r = cells[i + 2];
						float d2 = dx * dx + dy * dy;
						if( d2 < r * r )
							v = d2 < r * r / 9 ? 40 : 100 + rnd.Next( 20 );
					}
					int p = ( y * w + x ) * 3;
					scene[p] = (byte)( v * 0.8f );		// blue
					scene[p + 1] = (byte)v;			// green
					scene[p + 2] = (byte)Math.Min( 255f, v * 1.2f );	// red
				}
			return scene;
		}

		/// <summary>Sets the blue and red gains so that the scene's mean colour comes out grey.</summary>
		private void BalanceWhite()
		{
			byte[] s = Scene();
			double b = 0, g = 0, r = 0;
			for( int p = 0; p < s.Length; p += 3 )
			{
				b += s[p];
				g += s[p + 1];
				r += s[p + 2];
			}
			wbBlue.Value = (int)Math.Round( 64 * g / b );
			wbRed.Value = (int)Math.Round( 64 * g / r );
		}

		/// <summary>Brightness factor: exposure relative to 0.2 ms (or range position 100), times the gain.</summary>
		private float Level()
		{
			float e = exposureAbs != null ? (float)( exposureAbs.Value / 0.0002 ) : exposure.Value / 100f;
			return e * ( 0.5f + gain.Value / 32f );
		}

		private Bitmap NewFrame()
		{
			if( wbAuto.Switch )
				BalanceWhite();
			byte[] s = Scene();
			float level = Level();
			float[] k = { level * wbBlue.Value / 64f, level, level * wbRed.Value / 64f };
			byte[][] lut = new byte[3][];
			for( int c = 0; c < 3; c++ )
			{
				lut[c] = new byte[256];
				for( int v = 0; v < 256; v++ )
					lut[c][v] = (byte)Math.Min( 255f, v * k[c] );
			}
			byte[] pixels = new byte[s.Length];
			for( int p = 0; p < s.Length; p += 3 )
			{
				pixels[p] = lut[0][s[p]];
				pixels[p + 1] = lut[1][s[p + 1]];
				pixels[p + 2] = lut[2][s[p + 2]];
			}
			Bitmap bmp = new Bitmap( frameSize.Width, frameSize.Height, PixelFormat.Format24bppRgb );
			BitmapData data = bmp.LockBits( new Rectangle( Point.Empty, frameSize ), ImageLockMode.WriteOnly, bmp.PixelFormat );
			for( int y = 0; y < frameSize.Height; y++ )
				System.Runtime.InteropServices.Marshal.Copy( pixels, y * frameSize.Width * 3, data.Scan0 + y * data.Stride, frameSize.Width * 3 );
			bmp.UnlockBits( data );
			return bmp;
		}

		public void LiveStart()
		{
			if( !DeviceValid )
				throw new InvalidOperationException( "No video capture device." );
			LiveVideoRunning = true;
			liveTimer.Start();
		}

		public void LiveStop()
		{
			LiveVideoRunning = false;
			liveTimer.Stop();
		}

		/// <summary>Shows the last snapped image.</summary>
		public void Display()
		{
			if( ImageActiveBuffer.Bitmap != null )
				shown = ImageActiveBuffer.Bitmap;
			Invalidate();
		}

		/// <summary>Snaps a frame of the live video, with the overlay drawn on it, into ImageActiveBuffer.</summary>
		public void MemorySnapImage()
		{
			if( !LiveVideoRunning )
				throw new InvalidOperationException( "Live video is not running." );
			// This stub never reads MemorySnapTimeout. The SDK waits for a frame up to that
			// timeout, while here a snap fails at once, and only when FramesLeft has reached 0.
			if( FramesLeft == 0 )
				throw new TimeoutException( "No frame within the snap timeout." );
			if( FramesLeft > 0 )
				FramesLeft--;
			Bitmap frame = NewFrame();
			using( Graphics g = Graphics.FromImage( frame ) )
				OverlayBitmap.DrawOver( g, new Rectangle( Point.Empty, frame.Size ) );
			ImageActiveBuffer.Bitmap = frame;
		}

		public void MemorySaveImage( string filename )
		{
			if( ImageActiveBuffer.Bitmap == null )
				throw new InvalidOperationException( "No image snapped." );
			ImageActiveBuffer.Bitmap.Save( filename, ImageFormat.Bmp );
		}

		/// <summary>Records the live video into an uncompressed AVI file; throws when the file can't be created.</summary>
		public void AviStartCapture( string filename, string compressor )
		{
			// This stub ignores compressor and always writes uncompressed 24-bit frames at the
			// live timer's rate, 1000 / 100 = 10 frames per second. The SDK encodes with the
			// compressor that is named.
			avi = new AviWriter( filename, frameSize, 1000 / liveTimer.Interval );
		}

		public void AviStopCapture()
		{
			if( avi != null )
				avi.Close();
			avi = null;
		}

		/// <summary>The camera's property dialog: a box for each value, named as the label beside it.</summary>
		public void ShowPropertyDialog()
		{
			using( Form dialog = new Form() )
			{
				dialog.Text = "Properties: " + device;
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.ClientSize = new Size( 300, shownValues.Count * 28 + 50 );
				for( int i = 0; i < shownValues.Count; i++ )
				{
					VCDRangeProperty range = shownValues[i].Value as VCDRangeProperty;
					VCDAbsoluteValueProperty abs = shownValues[i].Value as VCDAbsoluteValueProperty;
					dialog.Controls.Add( new Label { Text = shownValues[i].Key, Location = new Point( 10, 12 + i * 28 ), AutoSize = true } );
					NumericUpDown box = new NumericUpDown { Name = shownValues[i].Key, Location = new Point( 170, 10 + i * 28 ), Width = 110 };
					if( range != null )
					{
						box.Minimum = range.RangeMin;
						box.Maximum = range.RangeMax;
						box.Increment = range.Delta;
						box.Value = range.Value;
						box.ValueChanged += delegate { range.Value = (int)box.Value; };
					}
					else
					{
						box.DecimalPlaces = 4;
						box.Increment = 0.0001m;
						box.Minimum = (decimal)abs.RangeMin;
						box.Maximum = (decimal)abs.RangeMax;
						box.Value = (decimal)abs.Value;
						box.ValueChanged += delegate { abs.Value = (double)box.Value; };
					}
					dialog.Controls.Add( box );
				}
				Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point( 205, shownValues.Count * 28 + 15 ) };
				dialog.Controls.Add( ok );
				dialog.AcceptButton = ok;
				dialog.ShowDialog( this );
			}
		}

		protected override void OnPaintBackground( PaintEventArgs e )
		{
		}

		/// <summary>The video, then the overlay, composed off screen and drawn at once.</summary>
		protected override void OnPaint( PaintEventArgs e )
		{
			using( Bitmap screen = new Bitmap( Math.Max( 1, Width ), Math.Max( 1, Height ) ) )
			{
				using( Graphics g = Graphics.FromImage( screen ) )
				{
					g.Clear( Color.Black );
					if( shown != null && LiveDisplayDefault )
						g.DrawImage( shown, ClientRectangle );
					else if( shown != null )
						g.DrawImage( shown, LiveDisplayLeft, LiveDisplayTop,
							LiveDisplayWidth * LiveDisplayZoomFactor, LiveDisplayHeight * LiveDisplayZoomFactor );
					if( overlay != null )
						overlay.DrawOver( g, new Rectangle( Point.Empty, overlay.Bitmap.Size ) );
				}
				e.Graphics.DrawImageUnscaled( screen, 0, 0 );
			}
		}

		private MouseEventArgs Args( System.Windows.Forms.MouseEventArgs e )
		{
			return new MouseEventArgs { x = e.X, y = e.Y, Button = e.Button, ModifierKeys = Control.ModifierKeys };
		}

		protected override void OnMouseDown( System.Windows.Forms.MouseEventArgs e )
		{
			Focus();
			base.OnMouseDown( e );
			if( MouseDown != null )
				MouseDown( this, Args( e ) );
		}

		protected override void OnMouseUp( System.Windows.Forms.MouseEventArgs e )
		{
			base.OnMouseUp( e );
			if( MouseUp != null )
				MouseUp( this, Args( e ) );
		}

		protected override void OnMouseMove( System.Windows.Forms.MouseEventArgs e )
		{
			base.OnMouseMove( e );
			if( MouseMove != null )
				MouseMove( this, Args( e ) );
		}
	}

	/// <summary>Writes 24-bit frames into an uncompressed AVI file (RIFF: hdrl, movi, idx1).</summary>
	internal class AviWriter
	{
		private readonly BinaryWriter w;
		private readonly Size size;
		private readonly List<long> offsets = new List<long>();
		private readonly long moviStart;

		public AviWriter( string filename, Size size, int fps )
		{
			this.size = size;
			w = new BinaryWriter( new FileStream( filename, FileMode.Create ) );
			int frameBytes = size.Width * size.Height * 3;
			Chars( "RIFF" ); w.Write( 0 ); Chars( "AVI " );
			Chars( "LIST" ); w.Write( 4 + 64 + 12 + 64 + 48 ); Chars( "hdrl" );
			Chars( "avih" ); w.Write( 56 );
			foreach( int v in new[] { 1000000 / fps, frameBytes * fps, 0, 0x10, 0, 0, 1, frameBytes, size.Width, size.Height, 0, 0, 0, 0 } )
				w.Write( v );
			Chars( "LIST" ); w.Write( 4 + 64 + 48 ); Chars( "strl" );
			Chars( "strh" ); w.Write( 56 ); Chars( "vids" ); Chars( "DIB " );
			foreach( int v in new[] { 0, 0, 0, 1, fps, 0, 0, frameBytes, -1, 0, 0, 0 } )
				w.Write( v );
			Chars( "strf" ); w.Write( 40 );
			w.Write( 40 ); w.Write( size.Width ); w.Write( size.Height ); w.Write( (short)1 ); w.Write( (short)24 );
			foreach( int v in new[] { 0, frameBytes, 0, 0, 0, 0 } )
				w.Write( v );
			Chars( "LIST" ); w.Write( 0 ); moviStart = w.BaseStream.Position; Chars( "movi" );
		}

		private void Chars( string s )
		{
			w.Write( s.ToCharArray() );
		}

		public void AddFrame( Bitmap frame )
		{
			offsets.Add( w.BaseStream.Position - moviStart );
			Chars( "00db" ); w.Write( size.Width * size.Height * 3 );
			BitmapData data = frame.LockBits( new Rectangle( Point.Empty, size ), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb );
			byte[] row = new byte[size.Width * 3];
			for( int y = size.Height - 1; y >= 0; y-- )
			{
				System.Runtime.InteropServices.Marshal.Copy( data.Scan0 + y * data.Stride, row, 0, row.Length );
				w.Write( row );
			}
			frame.UnlockBits( data );
		}

		public void Close()
		{
			long moviEnd = w.BaseStream.Position;
			Chars( "idx1" ); w.Write( offsets.Count * 16 );
			foreach( long offset in offsets )
			{
				Chars( "00db" ); w.Write( 0x10 ); w.Write( (int)offset ); w.Write( size.Width * size.Height * 3 );
			}
			long end = w.BaseStream.Position;
			w.Seek( 4, SeekOrigin.Begin ); w.Write( (int)( end - 8 ) );
			w.Seek( 48, SeekOrigin.Begin ); w.Write( offsets.Count );
			w.Seek( (int)( moviStart - 4 ), SeekOrigin.Begin ); w.Write( (int)( moviEnd - moviStart ) );
			w.Seek( 140, SeekOrigin.Begin ); w.Write( offsets.Count );
			w.Close();
		}
	}
}
