/*
 * Checks the camera panel of the example host by opening a MainForm through Ui.Open, which stores
 * the device list in an environment variable before the form is built, and then inspecting
 * form.Panel and the camera control it holds. The tests cover the brightness set on load for each
 * camera, the missing-device path, device counting and image loading, the defaults of a bare
 * CameraBase, and the owner-drawn menu item. The Ui helpers keep static state, so these tests rely
 * on parallel runs being off.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CommonTypesParms;
using Example;
using VideoControl;
using Xunit;

namespace Tests
{
	public class PanelTests
	{
		[Fact]
		public void LoadSetsUpTheAbsoluteCameraAtMinimumBrightness()
		{
			using( MainForm form = Ui.Open() )
			{
				// GetBrightnessRange fills all five out values; delta is the step between
				// settings.
				float min, max, cur, delta;
				bool linear;
				Assert.True( form.Panel.GetBrightnessRange( out min, out max, out cur, out linear, out delta ) );
				// For the default camera the range is not linear, and loading leaves brightness at
				// its minimum.
				Assert.False( linear );
				Assert.Equal( min, cur );
				Assert.True( Ui.Camera( form ).LiveVideoRunning );
				Assert.Equal( hardwareState.CLOSED, form.Panel.State );
				Assert.True( form.Panel.UpdateOverlay( -1, 0, 0, Color.Black ) );
				// Loading must not have written a read failure into the host's log.
				Assert.DoesNotContain( form.Api.Log, l => l.Contains( "could not read" ) );
			}
		}

		[Fact]
		public void LoadSetsTheOtherCameraToAnEighthOfItsRange()
		{
			using( MainForm form = Ui.Open( "DFx 31F03" ) )
			{
				float min, max, cur, delta;
				bool linear;
				form.Panel.GetBrightnessRange( out min, out max, out cur, out linear, out delta );
				Assert.True( linear );
				Assert.Equal( 5, delta );
				// The cast truncates: with min 0 and max 255, cur must be (int)(255 / 8) = 31.
				Assert.Equal( (int)( ( max - min ) / 8 ), cur );
				Assert.True( Ui.Camera( form ).LiveVideoRunning );
			}
		}

		[Fact]
		public void LoadWithoutCameraSaysSoAndShutsDown()
		{
			// CloseModals is called first so its timer is already running when loading shows its
			// message box, which would otherwise block; seen fills as each modal is closed.
			var seen = Ui.CloseModals();
			using( MainForm form = Ui.Open( "none" ) )
			{
				Assert.Equal( new[] { "Video device not found." }, seen );
				Assert.Equal( hardwareState.Shutdown, form.Panel.State );
				// Once the panel is shut down, StartVideo refuses.
				Assert.False( form.Panel.StartVideo() );
			}
		}

		[Fact]
		public void DevicesFoundAndImageFilename()
		{
			// Two device names joined by ';' give two devices found.
			using( MainForm form = Ui.Open( "DFx 31AF03;DFx 31F03" ) )
			{
				Assert.Equal( 2, form.Panel.GetDevicesFound() );
				string file = Path.GetTempFileName();
				new Bitmap( 4, 4 ).Save( file );
				// The valid 4x4 bitmap is accepted, but after the same file is overwritten with
				// text, loading it must throw.
				form.Panel.SetImageFilename( file );
				File.WriteAllText( file, "not an image" );
				Assert.ThrowsAny<Exception>( () => form.Panel.SetImageFilename( file ) );
				File.Delete( file );
			}
		}

		[Fact]
		public void DefaultPanelAnswersWithItsDefaults()
		{
			// A bare CameraBase with no camera answers with fixed defaults, including zoom 1 and
			// the Select tool.
			CameraBase panel = new CameraBase();
			Assert.NotNull( panel.SaveImage( 10, 10 ) );
			Assert.False( panel.SetBrightness( 1 ) );
			Assert.False( panel.UpdateOverlay( null, 0, 0, Color.Red ) );
			Assert.True( panel.StartVideo() );
			Assert.Equal( drawingTool.Select, panel.GetDrawingTool() );
			float zoom, ox, oy, vx, vy;
			panel.GetZoomFactor( out zoom, out ox, out oy, out vx, out vy );
			Assert.Equal( 1f, zoom );
		}

		[Fact]
		public void CustomMenuItemDrawsMeasuresAndRunsItsJob()
		{
			using( MainForm form = Ui.Open() )
			{
				// The second entry of the first top-level menu is the stop-video item.
				MenuItem stop = form.Menu.MenuItems[0].MenuItems[1];
				Assert.IsType<VideoCustomMenuItems>( stop );
				Bitmap bmp = new Bitmap( 120, 40 );
				using( Graphics g = Graphics.FromImage( bmp ) )
				{
					g.Clear( Color.White );
					( (VideoCustomMenuItems)stop ).DrawMenuItem( g, new Point( 10, 10 ) );
				}
				// (5,5) lies above and left of the draw origin (10,10) and stays white, while
				// (50,20) falls inside the drawn item.
				Assert.Equal( Color.White.ToArgb(), bmp.GetPixel( 5, 5 ).ToArgb() );
				Assert.NotEqual( Color.White.ToArgb(), bmp.GetPixel( 50, 20 ).ToArgb() );
				MeasureItemEventArgs measure = new MeasureItemEventArgs( Graphics.FromImage( bmp ), 1 );
				// OnMeasureItem is protected, so reflection calls it to fill measure.
				typeof( MenuItem ).GetMethod( "OnMeasureItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance )
					.Invoke( stop, new object[] { measure } );
				using( Font font = new Font( "Arial", 10, FontStyle.Italic ) )
					Assert.True( measure.ItemWidth >= measure.Graphics.MeasureString( "Stop video", font ).Width );
				Assert.Equal( 18, measure.ItemHeight );
				// Clicking runs the item's job, which stops the live video.
				stop.PerformClick();
				Assert.False( Ui.Camera( form ).LiveVideoRunning );
			}
		}
	}
}
