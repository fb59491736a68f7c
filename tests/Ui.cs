using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Example;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Tests
{
	/// <summary>Opens the example host with a chosen camera, pumps its messages, and closes modal windows.</summary>
	public static class Ui
	{
		private static Exception failure;

		static Ui()
		{
			Application.ThreadException += ( o, e ) => failure = e.Exception;
		}

		public static MainForm Open( string cameras = "DFx 31AF03" )
		{
			Environment.SetEnvironmentVariable( "ICIMAGING_CAMERAS", cameras );
			MainForm form = new MainForm();
			form.Show();
			Pump();
			return form;
		}

		/// <summary>Runs the message loop for a while; an exception thrown in an event handler fails the test.</summary>
		public static void Pump( int ms = 30 )
		{
			Stopwatch watch = Stopwatch.StartNew();
			do
				Application.DoEvents();
			while( watch.ElapsedMilliseconds < ms );
			Exception e = failure;
			failure = null;
			if( e != null )
				throw new Exception( "An event handler failed", e );
		}

		public static TIS.Imaging.ICImagingControl Camera( MainForm form )
		{
			return (TIS.Imaging.ICImagingControl)form.Panel.Controls[0];
		}

		private static readonly Timer modalTimer = new Timer { Interval = 50 };
		private static List<string> seen;
		private static Action<Form> onModal;

		/// <summary>
		/// From now on (until the next call) closes each modal window that opens, after running
		/// act on it: message boxes and dialogs block under Mono. The list gets each one's message
		/// or title.
		/// </summary>
		public static List<string> CloseModals( Action<Form> act = null )
		{
			seen = new List<string>();
			onModal = act;
			if( !modalTimer.Enabled )
			{
				modalTimer.Tick += delegate
				{
					foreach( Form f in Application.OpenForms )
						if( f.Modal )
						{
							FieldInfo text = f.GetType().GetField( "msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance );
							seen.Add( text != null ? (string)text.GetValue( f ) : f.Text );
							if( onModal != null )
								onModal( f );
							f.Close();
							break;
						}
				};
				modalTimer.Start();
			}
			return seen;
		}

		/// <summary>The number of overlay pixels of a colour within a box around a point.</summary>
		public static int Count( MainForm form, Color c, int x, int y, int half )
		{
			Bitmap overlay = (Bitmap)typeof( TIS.Imaging.OverlayBitmap ).GetField( "Bitmap", BindingFlags.NonPublic | BindingFlags.Instance )
				.GetValue( Camera( form ).OverlayBitmap );
			int n = 0;
			for( int i = Math.Max( 0, x - half ); i <= Math.Min( overlay.Width - 1, x + half ); i++ )
				for( int j = Math.Max( 0, y - half ); j <= Math.Min( overlay.Height - 1, y + half ); j++ )
					if( overlay.GetPixel( i, j ).ToArgb() == c.ToArgb() )
						n++;
			return n;
		}
	}
}
