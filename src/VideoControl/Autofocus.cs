using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VideoControl
{
	/// <summary>
	/// Measures a frame: a brightness index (mean luminance, 0 to 255) and a focus index (mean
	/// squared difference of neighbouring pixels' luminance, so a sharper frame gives more), over
	/// the centred area set by Initialize.
	/// </summary>
	public class Autofocus
	{
		private int areaWidth;
		private int areaHeight;

		public void Initialize( int width, int height )
		{
			areaWidth = width;
			areaHeight = height;
		}

		public void FindAFBrightness( Bitmap bmp, out float focusValue, out float brightnessValue )
		{
			int w = Math.Min( areaWidth, bmp.Width );
			int h = Math.Min( areaHeight, bmp.Height );
			Rectangle area = new Rectangle( ( bmp.Width - w ) / 2, ( bmp.Height - h ) / 2, w, h );
			BitmapData data = bmp.LockBits( area, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb );
			byte[] row = new byte[w * 3];
			float[] above = new float[w];
			double sum = 0;
			double diff = 0;
			long pairs = 0;
			for( int y = 0; y < h; y++ )
			{
				Marshal.Copy( data.Scan0 + y * data.Stride, row, 0, row.Length );
				float left = 0;
				for( int x = 0; x < w; x++ )
				{
					// Luminance from blue, green and red
					float lum = 0.114f * row[3 * x] + 0.587f * row[3 * x + 1] + 0.299f * row[3 * x + 2];
					sum += lum;
					if( x > 0 )
					{
						diff += ( lum - left ) * ( lum - left );
						pairs++;
					}
					if( y > 0 )
					{
						diff += ( lum - above[x] ) * ( lum - above[x] );
						pairs++;
					}
					left = lum;
					above[x] = lum;
				}
			}
			bmp.UnlockBits( data );
			brightnessValue = (float)( sum / ( (double)w * h ) );
			focusValue = pairs > 0 ? (float)( diff / pairs ) : 0f;
		}
	}
}
