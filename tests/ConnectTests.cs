/*
 * Unit tests of the add-in's Connect class, run with no host. CreateTrans must turn key-colour
 * pixels into the background colour and keep the others. CreateMask must keep key-colour pixels
 * and clear all others to ARGB zero. QueryStatus must report the four command names as enabled and
 * supported, and must leave any other name's status untouched.
 */
namespace cnvs8addin.Tests {
	using System.Drawing;
	using System.Drawing.Imaging;
	using EnvDTE;
	using Xunit;

	public class ConnectTests
	{
		private static readonly Color key = Color.FromArgb(unchecked((int)0xff007f7f));

		/// <summary>
		/// Two pixels, the key colour at x 0 and red at x 1, so each test checks one pixel that
		/// matches the key and one that does not.
		/// </summary>
		private static Bitmap KeyAndRed()
		{
			Bitmap bitmap = new Bitmap(2, 1, PixelFormat.Format32bppArgb);
			bitmap.SetPixel(0, 0, key);
			bitmap.SetPixel(1, 0, Color.Red);
			return bitmap;
		}

		[Fact]
		public void CreateTransTurnsTheKeyColourIntoTheBackground()
		{
			Bitmap result = Connect.CreateTrans(KeyAndRed(), Color.Black, Color.Blue);

			Assert.Equal(Color.Blue.ToArgb(), result.GetPixel(0, 0).ToArgb());
			Assert.Equal(Color.Red.ToArgb(), result.GetPixel(1, 0).ToArgb());
		}

		[Fact]
		public void CreateMaskClearsAllButTheKeyColour()
		{
			Bitmap result = Connect.CreateMask(KeyAndRed(), Color.Blue);

			Assert.Equal(key.ToArgb(), result.GetPixel(0, 0).ToArgb());
			Assert.Equal(0, result.GetPixel(1, 0).ToArgb());
		}

		[Fact]
		public void QueryStatusEnablesTheFourCommandsAndNoOther()
		{
			Connect connect = new Connect();
			object text = null;
			foreach (string name in new[] { "codenav", "retrieve", "powergrep", "grep" }) {
				vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
				connect.QueryStatus("cnvs8addin.Connect." + name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
				Assert.Equal(vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported, status);
			}
			// Starting from Invisible rather than Unsupported shows that the unknown name's status
			// is left as it was, not reset.
			vsCommandStatus other = vsCommandStatus.vsCommandStatusInvisible;
			connect.QueryStatus("cnvs8addin.Connect.other", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref other, ref text);
			Assert.Equal(vsCommandStatus.vsCommandStatusInvisible, other);
		}
	}
}
