/*
 * Builds a window that holds the camera panel and a status line at the bottom, and links the two
 * ways between the panel and one shared API object. The API gets delegates back into the panel for
 * its drawing tool and overlay refresh. A "Camera" menu runs four panel jobs. A 200 ms timer
 * rewrites the status line from the API.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VideoControl;

namespace Example
{
	/// <summary>
	/// The host's part: a form that hands the instrument API (the host stand-in) to the camera
	/// panel through GetApiInterface, with a short menu of the panel's jobs and a status line.
	/// </summary>
	public class MainForm : Form
	{
		public readonly P3API.P3api Api = new P3API.P3api();
		public readonly UserControlICImaging Panel = new UserControlICImaging();
		private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 20 };
		private readonly Timer statusTimer = new Timer { Interval = 200 };

		public MainForm()
		{
			Text = "Camera panel example";
			ClientSize = new Size( 1024, 788 );
			// Hands the API a way back into the panel, so API calls can reach the panel's drawing
			// tool and redraw its overlay.
			Api.DrawingToolSource = Panel.GetDrawingTool;
			Api.OverlayUpdater = () => Panel.UpdateOverlay( -1, 0, 0, Color.Black );
			Controls.Add( Panel );
			Controls.Add( status );
			MenuItem camera = new MenuItem( "Camera" );
			AddItem( camera, "Start video", () => Panel.StartVideo() );
			AddItem( camera, "Stop video", () => Panel.StopVideo() );
			AddItem( camera, "Snapshot", () => Panel.SaveImageToFile( "snapshot.bmp", 0, 0 ) );
			AddItem( camera, "Properties", () => Panel.SetVideoProperties( null ) );
			Menu = new MainMenu( new[] { camera } );
			statusTimer.Tick += delegate
			{
				// Adds the newest log entry after a separator, and only when the log has one.
				status.Text = Api.StatusText + ( Api.Log.Count > 0 ? "   |   " + Api.Log[Api.Log.Count - 1] : "" );
			};
			statusTimer.Start();
		}

		private void AddItem( MenuItem parent, string text, Action job )
		{
			VideoCustomMenuItems item = new VideoCustomMenuItems { Text = text };
			// The job runs only when the item is clicked, not when the menu is built.
			item.Click += delegate { job(); };
			parent.MenuItems.Add( item );
		}

		/// <summary>
		/// The id is ignored, so every caller gets the same API instance.
		/// </summary>
		public P3API.P3api GetApiInterface( int id )
		{
			return Api;
		}

		[STAThread]
		static void Main()
		{
			Application.Run( new MainForm() );
		}
	}
}
