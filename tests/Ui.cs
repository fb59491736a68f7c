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

		/// <summary>Mouse input to the camera control, through its own input methods: kind is Down, Move or Up.</summary>
		public static void Mouse( MainForm form, string kind, int x, int y, MouseButtons button = MouseButtons.Left )
		{
			typeof( Control ).GetMethod( "OnMouse" + kind, BindingFlags.NonPublic | BindingFlags.Instance )
				.Invoke( Camera( form ), new object[] { new MouseEventArgs( button, 1, x, y, 0 ) } );
			Pump( 5 );
		}

		public static void Drag( MainForm form, int x1, int y1, int x2, int y2 )
		{
			Mouse( form, "Down", x1, y1 );
			Mouse( form, "Move", ( x1 + x2 ) / 2, ( y1 + y2 ) / 2 );
			Mouse( form, "Move", x2, y2 );
			Mouse( form, "Up", x2, y2 );
		}

		/// <summary>A key press as the panel's window receives it (WM_KEYDOWN through ProcessCmdKey).</summary>
		public static void Key( MainForm form, Keys keyData )
		{
			Message m = Message.Create( form.Panel.Handle, 0x100, (IntPtr)( keyData & Keys.KeyCode ), IntPtr.Zero );
			typeof( Control ).GetMethod( "ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance )
				.Invoke( form.Panel, new object[] { m, keyData } );
		}

		/// <summary>An arrow press as it arrives: WM_KEYDOWN through the registered message filter, then the camera control's key-up.</summary>
		public static void Arrow( MainForm form, Keys keyData )
		{
			Message m = Message.Create( form.Panel.Handle, 0x100, (IntPtr)( keyData & Keys.KeyCode ), IntPtr.Zero );
			( (IMessageFilter)typeof( VideoControl.UserControlICImaging ).GetField( "msgFilter", BindingFlags.NonPublic | BindingFlags.Instance )
				.GetValue( form.Panel ) ).PreFilterMessage( ref m );
			typeof( Control ).GetMethod( "OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance )
				.Invoke( Camera( form ), new object[] { new KeyEventArgs( keyData ) } );
		}

		/// <summary>
		/// Right-clicks at the point; the context menu that opens is read into the returned name
		/// and checked/enabled states, then the entry (a path of texts) is clicked, or it is closed.
		/// </summary>
		public static string RightClick( MainForm form, int x, int y, params string[] entry )
		{
			string opened = null;
			// Runs in the menu's own message loop, which ignores timers.
			form.BeginInvoke( (Action)delegate
			{
				foreach( FieldInfo f in typeof( VideoControl.UserControlICImaging ).GetFields( BindingFlags.NonPublic | BindingFlags.Instance ) )
				{
					ContextMenu menu = f.GetValue( form.Panel ) as ContextMenu;
					object tracker = menu == null ? null : typeof( Menu ).GetField( "tracker", BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( menu );
					if( tracker == null || !(bool)tracker.GetType().GetField( "active", BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( tracker ) )
						continue;
					opened = f.Name;
					Menu items = menu;
					foreach( string text in entry )
						foreach( MenuItem item in items.MenuItems )
							if( item.Text == text )
								items = item;
					tracker.GetType().GetMethod( "Deactivate", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null ).Invoke( tracker, null );
					if( entry.Length > 0 )
						( (MenuItem)items ).PerformClick();
					form.BeginInvoke( (Action)delegate { } );	// wakes the menu's loop to see it is done
				}
			} );
			Mouse( form, "Down", x, y, MouseButtons.Right );
			return opened;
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
