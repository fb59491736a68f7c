/*
 * A WinForms menu item that draws itself. Both constructors run InitializeComponent, which turns
 * on OwnerDraw and hooks DrawItem, MeasureItem and Click. Windows then calls MeasureItem to size
 * the item and DrawItem to paint it. The paint step fills the background, then draws the text in
 * italic Arial 10 with a brown ellipse behind it. DrawMenuItem runs the same two drawing steps on
 * any Graphics at a given point, using DrawItemEventArgs that it builds itself.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VideoControl
{
	public class VideoCustomMenuItems : System.Windows.Forms.MenuItem
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		protected Color _BackColor = Color.Silver;
		protected Color _TextColor = Color.Black;

		/// <summary>
		/// Adding the item to the container means the item is disposed when the container is
		/// disposed.
		/// </summary>
		public VideoCustomMenuItems(System.ComponentModel.IContainer container)
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			container.Add(this);
			InitializeComponent();
		}

		public VideoCustomMenuItems()
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		public System.Drawing.Color BackColor
		{
			get
			{
				return _BackColor;
			}
			set
			{
				_BackColor = value;
			}
		}
		public System.Drawing.Color TextColor
		{
			get
			{
				return _TextColor;
			}
			set
			{
				_TextColor = value;
			}
		}

		public void DrawMenuItem(Graphics g, Point p)
		{
			DrawItemEventArgs e;
			// The box is always 100 by 18 pixels. Because the state is Focus and not None,
			// DrawMenuBackground calls e.DrawBackground instead of filling with _BackColor
			// directly. This Font is created here and disposed at the end of the method.
			e = new DrawItemEventArgs(g, new Font("Arial", 10), new
				Rectangle(p.X, p.Y, 100, 18), base.MenuID, DrawItemState.Focus, _TextColor, _BackColor);
			DrawMenuBackground("", e, _BackColor);
			DrawCustomMenuItem (this, e);
			e.Font.Dispose();
		}


		private void DrawCustomMenuItem(object sender, DrawItemEventArgs e)
		{
			MenuItem item = (MenuItem) sender;
			Brush b = Brushes.DarkMagenta;
			Font font = new Font("Arial", 10, FontStyle.Regular | FontStyle.Italic, GraphicsUnit.Point);
			// The ellipse gets its width and height from the measured text and starts at the
			// top-left corner of the bounds. For example, text measuring 60 by 16 pixels gives a
			// 60 by 16 ellipse.
			SizeF size = e.Graphics.MeasureString(item.Text, font);
			Pen p = new Pen(Color.SaddleBrown);
			e.Graphics.DrawEllipse(p,e.Bounds.X,e.Bounds.Y,(int)size.Width,(int)size.Height);			
			e.Graphics.DrawString(item.Text, font, b,e.Bounds.X,e.Bounds.Y);
			p.Dispose();
			font.Dispose();
		}

		private void DrawMenuBackground(string menu_text, DrawItemEventArgs e, Color c)
		{
			// Any state other than None goes through e.DrawBackground, which uses the colors held
			// by the event args. Only the None state fills the bounds with c.
			if (e.State != DrawItemState.None)
			{
				e.DrawBackground();
			}
			else
			{
				SolidBrush b = new SolidBrush(c);
				e.Graphics.FillRectangle(b, e.Bounds.X,e.Bounds.Y,e.Bounds.Width,e.Bounds.Height);
				b.Dispose();
			}
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.OwnerDraw = true;
			this.DrawItem += new DrawItemEventHandler (VideoCustomMenuItems_DrawItem);
			this.Click += new EventHandler(VideoCustomMenuItems_Click);
			this.MeasureItem += new System.Windows.Forms.MeasureItemEventHandler(this.VideoCustomMenuItems_MeasureItem);
		}

		/// <summary>
		/// Windows calls this to paint the item: first the background, then the ellipse and the
		/// text.
		/// </summary>
		private void VideoCustomMenuItems_DrawItem(object sender, DrawItemEventArgs e)
		{
			DrawMenuBackground(this.Text,e, _BackColor);
			DrawCustomMenuItem(sender, e);		
		}
		
		private void VideoCustomMenuItems_MeasureItem(object sender, System.Windows.Forms.MeasureItemEventArgs e)
		{
			// Width is the text's width in pixels, in the font the item is drawn with, plus 50.
			// Height 18 matches the box DrawMenuItem uses.
			using( Font font = new Font("Arial", 10, FontStyle.Regular | FontStyle.Italic, GraphicsUnit.Point) )
				e.ItemWidth = (int)e.Graphics.MeasureString(this.Text, font).Width + 50;
			e.ItemHeight = 18;
		}

		private void VideoCustomMenuItems_Click(object sender, System.EventArgs e)
		{
			switch (this.Index)
			{
				case 0: break;
				case 1: break;
				case 2: break;
				case 3: break;
				case 4: break;
			}	
		}
		
		#endregion
	}

}
