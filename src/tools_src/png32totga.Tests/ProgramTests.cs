/*
 * Runs the png32totga executable, decodes the run-length-encoded 32-bit TGA it makes from a
 * generated PNG and compares every pixel, and checks the usage message for a wrong argument count.
 */
using System;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using Xunit;

namespace png32totga.Tests {
	public class ProgramTests {
		static Process Run(params string [] args) {
			// Arguments are joined with single spaces and are not quoted.
			ProcessStartInfo si = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "png32totga.exe"), string.Join(" ", args));
			si.UseShellExecute = false;
			// Standard error is redirected so Usage can read the message after exit.
			si.RedirectStandardError = true;
			Process p = Process.Start(si);
			p.WaitForExit();
			return p;
		}

		[Fact]
		public void Convert() {
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			string png = Path.Combine(dir, "in.png"), tga = Path.Combine(dir, "out.tga");
			int w = 400, h = 2;
			using( Bitmap bmp = new Bitmap(w, h) ) {
				// row 0: a run of 200, then 200 pixels that differ from their neighbours; row 1 partly transparent
				for( int x = 0; x < w; ++x ) {
					bmp.SetPixel(x, 0, x < 200 ? Color.FromArgb(255, 10, 20, 30) : Color.FromArgb(255, x % 256, 7, x % 2 * 200));
					bmp.SetPixel(x, 1, Color.FromArgb(x / 4 + 1, 200, x % 3 * 50, 90));
				}
				bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
				Assert.Equal(0, Run(png, tga).ExitCode);
				byte [] b = File.ReadAllBytes(tga);
				// TGA image type 10 is run-length-encoded true colour, and width and height are
				// little-endian 16-bit fields.
				Assert.Equal(10, b[2]);
				Assert.Equal(w, BitConverter.ToUInt16(b, 12));
				Assert.Equal(h, BitConverter.ToUInt16(b, 14));
				Assert.Equal(32, b[16]);
				int pos = 18, idx = 0;
				while( pos < b.Length ) {
					// Pixel data follows the 18-byte header, and a set high bit means one BGRA
					// pixel repeated cnt times.
					int hdr = b[pos++], cnt = (hdr & 127) + 1;
					for( int i = 0; i < cnt; ++i ) {
						int p = 0 != (hdr & 128) ? pos : pos + 4*i;
						// TGA rows run bottom-up, so idx 0 maps to bitmap pixel (0, 1).
						Assert.Equal(bmp.GetPixel(idx % w, h - 1 - idx / w), Color.FromArgb(b[p+3], b[p+2], b[p+1], b[p]));
						++idx;
					}
					pos += 0 != (hdr & 128) ? 4 : 4*cnt;
				}
				Assert.Equal(w*h, idx);
			}
			Directory.Delete(dir, true);
		}

		[Fact]
		public void Usage() {
			Process p = Run("in.png");
			Assert.Equal(1, p.ExitCode);
			Assert.Equal("png32totga <input.png> <output.tga>", p.StandardError.ReadToEnd().Trim());
		}
	}
}
