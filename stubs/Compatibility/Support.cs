// Stand-in for Microsoft.VisualBasic.Compatibility.VB6.Support, which is not on Mono:
// only ImageToIPicture, the member the add-in calls, giving a stdole picture of the image.
namespace Microsoft.VisualBasic.Compatibility.VB6 {
	using System;
	using System.Drawing;

	public static class Support
	{
		public static object ImageToIPicture(Image image)
		{
			return image == null ? null : new ImagePicture(image);
		}

		// A picture of a System.Drawing image, its size in HIMETRIC (0.01 mm) as OLE gives it.
		private class ImagePicture : stdole.StdPicture
		{
			public readonly Image image;

			public ImagePicture(Image image)
			{
				this.image = image;
			}

			public int Handle { get { return 0; } }
			public int hPal { get { return 0; } set { } }
			public short Type { get { return 1; } } // PICTYPE_BITMAP
			public int Width { get { return (int)Math.Round(image.Width * 2540 / image.HorizontalResolution); } }
			public int Height { get { return (int)Math.Round(image.Height * 2540 / image.VerticalResolution); } }

			public void Render(int hdc, int x, int y, int cx, int cy, int xSrc, int ySrc, int cxSrc, int cySrc, IntPtr prcWBounds)
			{
				throw new NotSupportedException("no device contexts here");
			}
		}
	}
}
