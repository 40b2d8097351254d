/*
 * Converts an image file into a run-length-encoded 32-bit TGA (image type 10). Main writes the
 * 18-byte header, then scans pixels from the bottom row up. Runs of equal colours become RLE
 * packets, and single pixels gather into raw packets of up to 128; PacketWriter writes both kinds
 * as BGRA bytes.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;

namespace png32totga {
	class Program {
		static void Main(string [] args) {
			if( args.Length != 2 ) {
				Console.Error.WriteLine("png32totga <input.png> <output.tga>");
				Environment.Exit(1);
			}
			using( Bitmap bmp = (Bitmap)Image.FromFile(args[0]) ) {
				using( FileStream fs = File.Create(args[1]) ) {
					BinaryWriter wr = new BinaryWriter(fs);
					// id_len, col_type, image_type, col_start, col_len, cm_sz, x_org, y_org, w, h, bpp32, attrib
					wr.Write((byte)0); wr.Write((byte)0); wr.Write((byte)10); wr.Write((ushort)0); wr.Write((ushort)0); wr.Write((byte)0); wr.Write((ushort)0); wr.Write((ushort)0); wr.Write(Convert.ToUInt16(bmp.Width)); wr.Write(Convert.ToUInt16(bmp.Height)); wr.Write((byte)32); wr.Write((byte)0);
					int w = bmp.Width;
					int h = bmp.Height;
					int pix = bmp.Width*bmp.Height;
					PacketRaw rp = new PacketRaw();
					for( int idx = 0; idx < pix; ) {
						// Attribute byte 0 means bottom-left origin, so idx walks rows bottom-up;
						// with w=4, h=3, idx 5 maps to x=1, y=1.
						Color clr = bmp.GetPixel( idx % w, h - 1 - idx / w );
						int lim;
						// A run may cross row ends and is capped at 128, the most a 7-bit
						// count-minus-one byte holds.
						for( lim = 1; lim < 128 && idx + lim < pix && clr == bmp.GetPixel((idx+lim) % w, h - 1 - (idx+lim) / w); ++lim ) {}
						if( 1 < lim ) {
							// RLE packet
							PacketWriter.WritePacket(wr, rp);
							rp = new PacketRaw();
							PacketWriter.WritePacket(wr, new PacketRLE(clr, (byte)lim));
							idx += lim;
						} else {
							// add to raw packet
							if( 128 == rp.pixels.Count ) {
								PacketWriter.WritePacket(wr, rp);
								rp = new PacketRaw();
							}
							rp.pixels.Add(clr);
							idx += lim;
						}
					}
					// Writes any trailing raw pixels; an empty packet writes nothing.
					PacketWriter.WritePacket(wr, rp);
				}
			}
		}
	}

	class PacketWriter {
		public static void Write32(BinaryWriter wr, Color clr) {
			wr.Write(clr.B); wr.Write(clr.G); wr.Write(clr.R); wr.Write(clr.A);
		}
		public static void WritePacket(BinaryWriter wr, PacketRaw o) {
			if( 0 == o.pixels.Count ) return;
			if( 128 < o.pixels.Count ) throw new ArgumentOutOfRangeException("o");
			// A clear high bit marks a raw packet, e.g. 128 pixels give 0x7F.
			wr.Write((byte)(o.pixels.Count-1));
			foreach( Color clr in o.pixels ) {
				Write32(wr, clr);
			}
		}
		public static void WritePacket(BinaryWriter wr, PacketRLE o) {
			if( 0 == o.cnt ) return;
			if( 128 < o.cnt ) throw new ArgumentOutOfRangeException("o");
			// A set high bit marks a run, e.g. cnt 5 gives 0x84.
			wr.Write((byte)(128|(o.cnt-1)));
			Write32(wr, o.Color);
		}
	}

	class PacketRaw {
		public List<Color> pixels = new List<Color>();
	}

	class PacketRLE {
		public Color Color; public byte cnt;
		public PacketRLE(Color clr, byte cnt) {
			this.Color = clr;
			this.cnt = cnt;
		}
	}
}
