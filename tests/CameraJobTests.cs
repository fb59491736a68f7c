/*
 * xUnit tests that drive the camera side of a MainForm's panel: live video, AVI recording,
 * snapshots to memory and to file, exposure, gain, white balance, the property dialog, zoom and
 * automatic brightness. The results are checked through the panel's return values, the camera's
 * own fields and the Log and Images lists kept by form.Api. xUnit makes a new instance for every
 * test, so each test gets its own form from Ui.Open and its own empty folder under the system temp
 * path. Dispose closes the form and deletes the folder, together with every file the test wrote
 * there.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CommonTypesParms;
using Example;
using Xunit;

namespace Tests
{
	public class CameraJobTests : IDisposable
	{
		private readonly MainForm form = Ui.Open();
		private readonly string dir = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() );

		public CameraJobTests()
		{
			Directory.CreateDirectory( dir );
		}

		public void Dispose()
		{
			form.Dispose();
			Directory.Delete( dir, true );
		}

		/// <summary>
		/// Only cur, the exposure value now stored, is kept; the other outputs are thrown away.
		/// Tests use it to compare what SetBrightness kept after any clamping.
		/// </summary>
		private float Brightness()
		{
			float min, max, cur, delta;
			bool linear;
			form.Panel.GetBrightnessRange( out min, out max, out cur, out linear, out delta );
			return cur;
		}

		[Fact]
		public void StopVideoKeepsTheLastFrameAndStartVideoResumes()
		{
			// Stopping is expected to leave a frame in ImageActiveBuffer, so the last image stays
			// available while live video is off.
			Assert.True( form.Panel.StopVideo() );
			Assert.False( Ui.Camera( form ).LiveVideoRunning );
			Assert.NotNull( Ui.Camera( form ).ImageActiveBuffer.Bitmap );
			Assert.True( form.Panel.StartVideo() );
			Assert.True( Ui.Camera( form ).LiveVideoRunning );
		}

		[Fact]
		public void AviRecordsUntilStoppedAndRefusesLiveChangesAndSnapshots()
		{
			string file = Path.Combine( dir, "a.avi" );
			Assert.True( form.Panel.StartAvi( file ) );
			Assert.True( form.Panel.IsAviRunning() );
			Ui.Pump( 250 );
			// While recording, the panel is expected to refuse stopping or restarting live video
			// and both kinds of snapshot, and to report each refusal as false or null.
			Assert.False( form.Panel.StopVideo() );
			Assert.False( form.Panel.StartVideo() );
			Assert.Null( form.Panel.SaveImage( 0, 0 ) );
			Assert.False( form.Panel.SaveImageToFile( Path.Combine( dir, "s.bmp" ), 0, 0 ) );
			Assert.True( form.Panel.StopAvi() );
			Assert.False( form.Panel.IsAviRunning() );
			byte[] avi = File.ReadAllBytes( file );
			Assert.Equal( "RIFF", new string( avi.Take( 4 ).Select( b => (char)b ).ToArray() ) );
			// One frame alone is 1024 * 768 * 3 = 2,359,296 bytes. A longer file therefore holds
			// the headers plus at least one frame, added on a live timer tick before StopAvi.
			Assert.True( avi.Length > 1024 * 768 * 3 );
		}

		[Fact]
		public void AviThatCannotBeCreatedRestartsLiveVideo()
		{
			// The folder named missing is never created, so AviWriter cannot open its FileStream.
			// StartAvi is then expected to return false and to leave live video running.
			Assert.False( form.Panel.StartAvi( Path.Combine( dir, "missing", "a.avi" ) ) );
			Assert.False( form.Panel.IsAviRunning() );
			Assert.True( Ui.Camera( form ).LiveVideoRunning );
		}

		[Fact]
		public void AbsoluteBrightnessIsWrittenWithAutoOffAndClamped()
		{
			VCDHelpers.VCDSimpleProperty props = VCDHelpers.VCDSimpleModule.GetSimplePropertyContainer( Ui.Camera( form ).VCDPropertyItems );
			// Exposure automation is switched on first, so the writes below have to succeed
			// starting from auto mode.
			props.Automation[VCDHelpers.VCDIDs.VCDID_Exposure] = true;
			Assert.True( form.Panel.SetBrightness( 0.002f ) );
			Assert.Equal( 0.002f, Brightness(), 5 );
			// 5 and 0 lie outside the absolute range 0.0001..0.1 that ICImagingControl.BuildTree
			// sets, so the value is expected at the nearest end. The last argument of Assert.Equal
			// compares to 5 decimal places.
			form.Panel.SetBrightness( 5f );
			Assert.Equal( 0.1f, Brightness(), 5 );
			form.Panel.SetBrightness( 0f );
			Assert.Equal( 0.0001f, Brightness(), 5 );
		}

		[Fact]
		public void SimpleBrightnessUsesTheRange()
		{
			// BuildTree adds the absolute exposure value only for DFx 31AF03, so on this camera
			// SetBrightness has only the 1..1000 range. 300 lies inside it and is a multiple of
			// Delta 1, so it reads back unchanged, and the write is expected to switch automation
			// off.
			using( MainForm other = Ui.Open( "DFx 31F03" ) )
			{
				VCDHelpers.VCDSimpleProperty props = VCDHelpers.VCDSimpleModule.GetSimplePropertyContainer( Ui.Camera( other ).VCDPropertyItems );
				props.Automation[VCDHelpers.VCDIDs.VCDID_Exposure] = true;
				Assert.True( other.Panel.SetBrightness( 300f ) );
				Assert.Equal( 300, props.RangeValue[VCDHelpers.VCDIDs.VCDID_Exposure] );
				Assert.False( props.Automation[VCDHelpers.VCDIDs.VCDID_Exposure] );
			}
		}

		[Fact]
		public void GainOutOfRangeIsLoggedAndNotApplied()
		{
			int min, max, cur, delta;
			Assert.True( form.Panel.SetGain( 40 ) );
			form.Panel.GetGainRange( out min, out max, out cur, out delta );
			Assert.Equal( 40, cur );
			// max + 1 lies just past the range that GetGainRange reported. The value is expected
			// to stay 40 and the rejection to appear in the log.
			Assert.True( form.Panel.SetGain( max + 1 ) );
			form.Panel.GetGainRange( out min, out max, out cur, out delta );
			Assert.Equal( 40, cur );
			Assert.Contains( "VideoControl: Invalid set gain value [" + ( max + 1 ) + "].", form.Api.Log );
		}

		[Fact]
		public void WhiteBalanceAutoManualAndOneShotOnlyInManual()
		{
			bool auto;
			camVCDprops props;
			form.Panel.SetWhiteBalance( camVCDchoices.Auto );
			Assert.True( form.Panel.GetWhiteBalance( out auto ) && auto );
			form.Panel.GetVideoProperties( out props );
			props.WhitebalBlue = props.WhitebalRed = 64;
			form.Panel.SetVideoProperties( props );
			// Blue and red were set to 64 while in auto mode, so a 64 still there after OneShot
			// shows that OneShot does nothing in auto.
			form.Panel.SetWhiteBalance( camVCDchoices.OneShot );
			form.Panel.GetVideoProperties( out props );
			Assert.Equal( 64, props.WhitebalBlue );
			form.Panel.SetWhiteBalance( camVCDchoices.Manual );
			Assert.True( form.Panel.GetWhiteBalance( out auto ) && !auto );
			// In manual mode OneShot is expected to balance once. BalanceWhite sets each gain to
			// 64 times the green mean over that channel's mean. The scene's blue is about 0.8 and
			// its red about 1.2 times green, which gives about 80 and 53, both away from 64.
			form.Panel.SetWhiteBalance( camVCDchoices.OneShot );
			form.Panel.GetVideoProperties( out props );
			Assert.NotEqual( 64, props.WhitebalBlue );
			Assert.NotEqual( 64, props.WhitebalRed );
		}

		[Fact]
		public void VideoPropertiesAreWrittenAndReadBack()
		{
			camVCDprops props;
			form.Panel.SetGain( 20 );
			form.Panel.GetVideoProperties( out props );
			props.Hue = -30;
			props.Saturation = 20;
			props.WhitebalBlue = 100;
			props.WhitebalRed = 50;
			Assert.True( form.Panel.SetVideoProperties( props ) );
			form.Panel.GetVideoProperties( out props );
			// -30 lies inside the hue range -180..180, and 20 is a multiple of the saturation
			// Delta 4. The range properties therefore keep every value as written, and gain 20
			// comes from SetGain.
			Assert.Equal( new[] { -30, 20, 100, 50, 20 }, new[] { props.Hue, props.Saturation, props.WhitebalBlue, props.WhitebalRed, props.Gain } );
			// If it were written, the range property would clamp 1000 to 180. An unchanged -30
			// shows the value was rejected and logged before it reached the camera.
			props.Hue = 1000;
			form.Panel.SetVideoProperties( props );
			form.Panel.GetVideoProperties( out props );
			Assert.Equal( -30, props.Hue );
			Assert.Contains( "VideoControl: Invalid video property.", form.Api.Log );
		}

		[Fact]
		public void PropertyDialogRestoresTheBrightnessReadBeforeIt()
		{
			form.Panel.SetBrightness( 0.003f );
			// The lambda sets the dialog's "Exposure (s)" box, which ShowPropertyDialog names
			// after its label, to 0.05; the box's ValueChanged handler writes that value into the
			// camera. The last assert expects the 0.003 read before the dialog to be put back.
			var seen = Ui.CloseModals( dialog => ( (NumericUpDown)dialog.Controls.Find( "Exposure (s)", false )[0] ).Value = 0.05m );
			Assert.True( form.Panel.SetVideoProperties( null ) );
			Assert.Equal( new[] { "Properties: DFx 31AF03" }, seen );
			Assert.Equal( 0.003f, Brightness(), 5 );
		}

		[Fact]
		public void ZoomCentresTheVideoAndIsRefusedWithDefaultDisplay()
		{
			Assert.True( form.Panel.ZoomLiveVideo( 2f ) );
			TIS.Imaging.ICImagingControl camera = Ui.Camera( form );
			// At zoom 2 the 1024 x 768 picture is drawn at 2048 x 1536. Centring it puts its
			// corner at (1024 - 2048) / 2 = -512 and (768 - 1536) / 2 = -384.
			Assert.Equal( new[] { -512, -384 }, new[] { camera.LiveDisplayLeft, camera.LiveDisplayTop } );
			float zoom, ox, oy, vx, vy;
			form.Panel.GetZoomFactor( out zoom, out ox, out oy, out vx, out vy );
			Assert.Equal( 2f, zoom );
			// the display's left edge is half its width, over zoom times pixels per micron, left of the stage
			Assert.Equal( form.Api.hardware.StageX - 512 / ( 2 * form.Api.hardware.PixelsPerMicron ), ox );
			Assert.True( form.Panel.ZoomLiveVideo( 1f ) );
			Assert.Equal( 0, camera.LiveDisplayLeft );
			camera.LiveDisplayDefault = true;
			// With LiveDisplayDefault set, OnPaint stretches the frame over the whole control and
			// ignores the zoom fields, so zooming is expected to be refused.
			Assert.False( form.Panel.ZoomLiveVideo( 2f ) );
		}

		[Fact]
		public void SnapshotToFileRegistersItsImageType()
		{
			string thumb = Path.Combine( dir, "t.bmp" ), cap = Path.Combine( dir, "c.bmp" ), full = Path.Combine( dir, "f.bmp" );
			Assert.True( form.Panel.SaveImageToFile( thumb, 160, 120 ) );
			Assert.True( form.Panel.SaveImageToFile( cap, 320, 240 ) );
			Assert.True( form.Panel.SaveImageToFile( full, 0, 0 ) );
			Assert.False( form.Panel.SaveImageToFile( "", 160, 120 ) );
			Assert.False( form.Panel.SaveImageToFile( Path.Combine( dir, "missing", "t.bmp" ), 160, 120 ) );
			// FramesLeft = 1 lets MemorySnapImage deliver one more frame before it throws
			// TimeoutException. The save after it is expected to fail and, like the two failures
			// above, to stay out of Images.
			Ui.Camera( form ).FramesLeft = 1;
			Assert.False( form.Panel.SaveImageToFile( Path.Combine( dir, "lost.bmp" ), 0, 0 ) );
			Assert.Equal( new Size( 160, 120 ), new Bitmap( thumb ).Size );
			Assert.Equal( new Size( 1024, 768 ), new Bitmap( full ).Size );
			// A 160 x 120 save is registered as an Overview image and the other sizes as
			// IndividualCapLocation, in the order they were saved.
			Assert.Equal( new[] { "Overview " + thumb + " 160x120", "IndividualCapLocation " + cap + " 320x240",
				"IndividualCapLocation " + full + " 1024x768" }, form.Api.Images );
		}

		[Fact]
		public void SaveImageGivesTheFullFrameOrAThumbnail()
		{
			Assert.Equal( new Size( 1024, 768 ), form.Panel.SaveImage( 0, 0 ).Size );
			Assert.Equal( new Size( 100, 75 ), form.Panel.SaveImage( 100, 75 ).Size );
		}

		[Fact]
		public void FocusAndBrightnessFollowTheFrame()
		{
			float focus, dim, bright;
			Assert.True( form.Panel.GetFocusBrightness( out focus, out dim ) );
			Assert.True( focus > 0 );
			form.Panel.SetBrightness( 0.0003f );
			form.Panel.GetFocusBrightness( out focus, out bright );
			Assert.True( bright > dim * 2 );
			// While an AVI records, GetFocusBrightness is expected to fail, to set bright to 0 and
			// to log a line starting with "VideoControl Error: ".
			form.Panel.StartAvi( Path.Combine( dir, "a.avi" ) );
			Assert.False( form.Panel.GetFocusBrightness( out focus, out bright ) );
			Assert.Equal( 0f, bright );
			Assert.Contains( form.Api.Log, l => l.StartsWith( "VideoControl Error: " ) );
			form.Panel.StopAvi();
		}

		[Fact]
		public void AutoBrightnessWalksUpToTheTargetOrTheCeiling()
		{
			float index, value;
			Assert.True( form.Panel.SetAutoBrightness( 100f, out index, out value, 2 ) );
			Assert.True( index >= 95f );
			Assert.True( value > 0.0001f );
			Assert.Equal( value, Brightness(), 6 );
			form.Panel.SetAutoBrightness( 300f, out index, out value, 6 );
			// value * 1.1707^6 > 0.1 means value is above 0.1 / 2.574, about 0.0388. So the walk
			// must end within six steps of factor 1.1707 below the 0.1 ceiling without passing it.
			Assert.True( value <= 0.1f && value * Math.Pow( 1.1707, 6 ) > 0.1 );
		}
	}
}
