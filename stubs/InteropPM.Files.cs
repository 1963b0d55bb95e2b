// Stand-in for the native engine (PMLib): Files group of InteropPM.
// Image files (TIFF and DNG through BitMiracle.LibTiff.NET, Radiance RGBE in plain C#), raw buffers and geometry.
using System;
using System.IO;
using System.Text;
using BitMiracle.LibTiff.Classic;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		/// <summary>
		/// Return code of a raw file that is not a readable DNG
		/// </summary>
		private const int BadRawFile = -1300;

		/// <summary>
		/// Return code of the lens correction: database not found
		/// </summary>
		private const int NoLensDatabase = -103;

		/// <summary>
		/// Return code of a PSD file that cannot be read (the callers' badPsdFormat)
		/// </summary>
		private const int BadPsdFile = -3;

		/// <summary>
		/// RGBE to 8-bit BGR with a 2.2 gamma; lut gives the factor of each exponent, rows end with strideDiff bytes
		/// </summary>
		public static unsafe int applyGammaToHDR(int w, int h, float[] lut, int strideDiff, PBuffer source, PBuffer destination)
		{
			byte* s = Ptr(source), d = Ptr(destination);
			for (int y = 0; y < h; y++, d += strideDiff)
				for (int x = 0; x < w; x++, s += 4, d += 3)
					for (int c = 0; c < 3; c++)
						SetSample(d, 2 - c, 8, s[3] == 0 ? 0 : (float)Math.Pow((s[c] + 0.5f) * lut[s[3]], 1 / 2.2));
			return 0;
		}

		/// <summary>
		/// Swaps the first and third samples of every pixel in place
		/// </summary>
		public static unsafe int BgrToRgb(int w, int h, int rowStride, int spp, int bps, PBuffer image)
		{
			float[] v = new float[8];
			for (int y = 0; y < h && spp >= 3; y++)
			{
				byte* r = Ptr(image, (long)y * rowStride * (bps / 8));
				for (int x = 0; x < w; x++)
				{
					Load(r, x, spp, bps, v);
					Swap(v);
					Store(r, x, spp, bps, v);
				}
			}
			return 0;
		}

		/// <summary>
		/// Writes an 8 or 16-bit RGB buffer (rows of rowStride samples) as a TIFF with its ICC profile and XMP packet
		/// </summary>
		public static unsafe int Buf2Tif(PBuffer image, int[] dimInfos, int rowStride, byte[] profile, int[] exifBuffer, int[] gpsBuffer, int iptcLen, byte[] iptcBuffer, int tmMethod, float[] tmParams, int xmpLen, byte[] xmpData, string fileName)
		{
			int w = dimInfos[0], h = dimInfos[1], spp = dimInfos[2], bps = dimInfos[3];
			using (Tiff t = CreateTiff(fileName, w, h, spp, bps, SampleFormat.UINT))
			{
				if (t == null)
					return Failed;
				int n = profile == null || profile.Length < 128 ? 0 : Math.Min(profile.Length, profile[0] << 24 | profile[1] << 16 | profile[2] << 8 | profile[3]);
				if (n >= 128)
					t.SetField(TiffTag.ICCPROFILE, n, profile);
				if (xmpLen > 0 && xmpData != null)
					t.SetField(TiffTag.XMLPACKET, Math.Min(xmpLen, xmpData.Length), xmpData);
				byte[] row = new byte[w * spp * bps / 8];
				for (int y = 0; y < h; y++)
				{
					System.Runtime.InteropServices.Marshal.Copy((IntPtr)Ptr(image, (long)y * rowStride * (bps / 8)), row, 0, row.Length);
					if (!t.WriteScanline(row, y))
						return Failed;
				}
			}
			return 0;
		}

		/// <summary>
		/// Copies length bytes between two buffers
		/// </summary>
		public static unsafe int CopyMem(PBuffer source, long sourceOffset, long length, PBuffer destination, long destinationOffset)
		{
			Buffer.MemoryCopy(Ptr(source, sourceOffset), Ptr(destination, destinationOffset), length, length);
			return 1;
		}

		/// <summary>
		/// Copies the w x h rectangle at (x, y) of an 8 or 16-bit image
		/// </summary>
		public static unsafe int CropLdr(int bps, int rowStrideIn, int w, int h, int rowStrideOut, int spp, int x, int y, PBuffer source, PBuffer destination)
		{
			int b = bps / 8;
			CopyRows(Ptr(source, ((long)y * rowStrideIn + (long)x * spp) * b), (long)rowStrideIn * b, Ptr(destination), (long)rowStrideOut * b, (long)w * spp * b, h);
			return 0;
		}

		/// <summary>
		/// Area-averaged preview of an HDR image into RGBE; documentType 0 reads RGBE, others 16-bit samples
		/// </summary>
		public static unsafe int Extract_Preview(int documentType, int w, int h, int spp, int rowStrideIn, int rowStrideOut, int wOut, int hOut, PBuffer source, PBuffer destination)
		{
			bool rgbe = documentType == 0;
			Resample(w, h, rgbe ? w * 4L : rowStrideIn * 2L, rgbe ? 32 : 16, wOut, hOut, wOut * 4L, 32, spp, Ptr(source), Ptr(destination));
			return 0;
		}

		/// <summary>
		/// Copies rows between two strides (samples); input and output may be the same buffer
		/// </summary>
		public static unsafe int fillRowStride(int w, int h, int spp, int bps, int inRowStride, int outRowStride, PBuffer input, PBuffer output)
		{
			int b = bps / 8;
			CopyRows(Ptr(input), (long)inRowStride * b, Ptr(output), (long)outRowStride * b, (long)w * spp * b, h);
			return 0;
		}

		/// <summary>
		/// OpenEXR is not read
		/// </summary>
		public static int GetExrInfo(string fileName, int[] infoBuffer)
		{
			return Failed;
		}

		/// <summary>
		/// No lens database: writes the hex-coded status "ERR: -103" its caller parses
		/// </summary>
		public static unsafe int getMatchingLenses(string fileName, string model, string lensInfo, float aperture, float focalLength, PBuffer buffer, int[] bufferLength)
		{
			byte* p = Ptr(buffer);
			int n = 0;
			foreach (byte c in Encoding.ASCII.GetBytes("ERR: " + NoLensDatabase + " lens database not found"))
			{
				p[n++] = (byte)"0123456789abcdef"[c >> 4];
				p[n++] = (byte)"0123456789abcdef"[c & 15];
			}
			p[n++] = 0;
			p[n++] = 0;
			bufferLength[0] = n;
			return NoLensDatabase;
		}

		/// <summary>
		/// PSD is not read: the callers' badPsdFormat
		/// </summary>
		public static int GetPsdInfo(string fileName, int[] infoBuffer)
		{
			return BadPsdFile;
		}

		/// <summary>
		/// Info of a DNG's main image as raw_convert gives it (16-bit RGB), with its shooting data; -1300 for other raws
		/// </summary>
		public static int GetRawInfo(string fileName, float[] rgbwCoords, int[] infoBuffer)
		{
			using (Tiff t = OpenDng(fileName, infoBuffer, out _))
			{
				if (t == null)
					return BadRawFile;
				// the indices QuarevelLib.SetExif copies back: rationals as value x 100000, then plain values
				int[] exif = new int[60], rational = { 0, 7, 2, 8, 10, 11, 13, 13 }, plain = { 5, 9, 12, 12, 15, 14, 16, 16, 17, 17 };
				GetExifData(fileName, 0, exif, new int[24]);
				for (int i = 0; i < rational.Length; i += 2)
				{
					int k = rational[i];
					infoBuffer[rational[i + 1]] = exif[k + 1] > 0 ? (int)Math.Round(exif[k] * 1e5 / exif[k + 1]) : 0;
				}
				for (int i = 0; i < plain.Length; i += 2)
					infoBuffer[plain[i + 1]] = exif[plain[i]];
				Array.Copy(exif, 23, infoBuffer, 35, 37);
				t.SetDirectory(0);
				int o = Int(t, TiffTag.ORIENTATION);
				infoBuffer[18] = o == 6 ? 6 : o == 8 ? 5 : 0;
				infoBuffer[19] = 1000;
				return 16;
			}
		}

		/// <summary>
		/// Width and height of a Radiance file and its PRIMARIES; returns 32
		/// </summary>
		public static int GetRgbeInfo(string fileName, float[] rgbwCoords, int[] infoBuffer)
		{
			byte[] b = new byte[65536];
			int n, w, h;
			using (FileStream f = File.OpenRead(fileName))
				n = f.Read(b, 0, b.Length);
			if (RgbeHeader(b, n, out w, out h, rgbwCoords) < 0)
				return Failed;
			infoBuffer[0] = w;
			infoBuffer[1] = h;
			infoBuffer[2] = 3;
			infoBuffer[3] = 32;
			return 32;
		}

		/// <summary>
		/// Fills the info buffer (width, height, spp, bps, resolution, ICC length, compression, orientation, sample format); returns bps
		/// </summary>
		public static int GetTiffInfo(string fileName, int directory, int[] infoBuffer)
		{
			using (Tiff t = OpenTiff(fileName, directory))
				return t == null ? Failed : TiffInfo(t, infoBuffer);
		}

		/// <summary>
		/// No lens database
		/// </summary>
		public static int lensCorrectionWithLens(string fileName, string model, string lensInfo, float aperture, float focalLength, int correctionIndex, int[] dims, int alignRowStride, int spp, int bps, PBuffer image, long offset, PBuffer destination)
		{
			return NoLensDatabase;
		}

		/// <summary>
		/// Reads up to length bytes of a file; bytesRead[0] gets the count
		/// </summary>
		public static unsafe int load_buffer(string fileName, PBuffer buffer, long length, IntPtr[] bytesRead)
		{
			using (FileStream f = File.OpenRead(fileName))
			using (UnmanagedMemoryStream m = new UnmanagedMemoryStream(Ptr(buffer), 0, length, FileAccess.Write))
			{
				f.CopyTo(m);
				bytesRead[0] = (IntPtr)m.Position;
				return 0;
			}
		}

		/// <summary>
		/// Area-average resize of an 8 or 16-bit image (bps 32: RGBE)
		/// </summary>
		public static unsafe int pm_downsample(int inW, int inH, int inRowStride, int outW, int outH, int outRowStride, int spp, int bps, PBuffer source, long sourceOffset, PBuffer destination, long destinationOffset)
		{
			int b = bps == 32 ? 1 : bps / 8;
			Resample(inW, inH, (long)inRowStride * b, bps, outW, outH, (long)outRowStride * b, bps, spp, Ptr(source, sourceOffset), Ptr(destination, destinationOffset));
			return 0;
		}

		/// <summary>
		/// Rotates a display buffer (rows padded as CalcRowStride) clockwise by 90, 180 or 270; bps 32: RGBE
		/// </summary>
		public static unsafe int pm_rotate(int angle, int w, int h, int spp, int bps, PBuffer source, long sourceOffset, PBuffer destination, long destinationOffset)
		{
			int b = bps / 8, ow = angle == 180 ? w : h;
			if (bps == 32)
				return Rotate(angle, w, h, 4, w * 4L, ow * 4L, Ptr(source, sourceOffset), Ptr(destination, destinationOffset));
			return Rotate(angle, w, h, spp * b, (long)AldeFen.QuarevelLib.CalcRowStride(w, spp) * b, (long)AldeFen.QuarevelLib.CalcRowStride(ow, spp) * b, Ptr(source, sourceOffset), Ptr(destination, destinationOffset));
		}

		/// <summary>
		/// A DNG's main image as 16-bit RGB (CFA data as 2x2 superpixels), black/white levels and as-shot white balance applied
		/// </summary>
		public static unsafe int raw_convert(int nbProc, string fileName, int[] conversionParams, int[] infos, int rowOut, int isBgr, int applySrgb, PBuffer image, long offset)
		{
			int[] info = new int[4];
			float[] neutral;
			using (Tiff t = OpenDng(fileName, info, out neutral))
			{
				if (t == null)
					return BadRawFile;
				int bps = infos[3] == 8 ? 8 : 16, b = bps / 8, fbps = Int(t, TiffTag.BITSPERSAMPLE), sl = t.ScanlineSize();
				bool cfa = Int(t, TiffTag.PHOTOMETRIC) == 32803;
				float full = (1 << fbps) - 1, black = Floats(t, TiffTag.BLACKLEVEL, 0)[0] / full, range = Floats(t, TiffTag.WHITELEVEL, full)[0] / full - black;
				float[] mul = new float[3], v = new float[8], sum = new float[3], cnt = new float[3];
				for (int c = 0; c < 3; c++)
					mul[c] = (neutral.Length < 3 ? 1 : neutral[1] / neutral[c]) / range;
				FieldValue[] pf = t.GetField((TiffTag)33422);
				byte[] pat = pf == null ? new byte[] { 0, 1, 1, 2 } : pf[pf.Length - 1].GetBytes();
				byte[] prev = new byte[sl];
				return ReadRows(t, (y, row, o) =>
				{
					if (cfa && (y & 1) == 0)
					{
						Buffer.BlockCopy(row, o, prev, 0, sl);
						return;
					}
					byte* q = Ptr(image, offset + (long)(cfa ? y / 2 : y) * rowOut * b);
					fixed (byte* r0 = row, p0 = prev)
						for (int x = 0; x < info[0]; x++)
						{
							if (cfa)
							{
								Array.Clear(sum, 0, 3);
								Array.Clear(cnt, 0, 3);
								for (int k = 0; k < 4; k++)
								{
									sum[pat[k] % 3] += GetSample(k < 2 ? p0 : r0 + o, 2 * x + (k & 1), fbps);
									cnt[pat[k] % 3]++;
								}
							}
							for (int c = 0; c < 3; c++)
							{
								float s = cfa ? sum[c] / Math.Max(1, cnt[c]) : GetSample(r0 + o, 3 * x + c, fbps);
								s = Math.Max(0, Math.Min(1, (s - black) * mul[c]));
								v[c] = applySrgb == 0 ? s : s <= 0.0031308f ? 12.92f * s : 1.055f * (float)Math.Pow(s, 1 / 2.4) - 0.055f;
							}
							if (isBgr != 0)
								Swap(v);
							Store(q, x, 3, bps, v);
						}
				}) ? bps : BadRawFile;
			}
		}

		/// <summary>
		/// OpenEXR is not read
		/// </summary>
		public static int ReadExrFile(string fileName, float[] pixDimensions, PBuffer image)
		{
			return Failed;
		}

		/// <summary>
		/// PSD is not read: the callers' badPsdFormat
		/// </summary>
		public static int ReadPsdFile(int toBgr, string fileName, int[] infoBuffer, int rowWidth, PBuffer image, long offset)
		{
			return BadPsdFile;
		}

		/// <summary>
		/// Reads a Radiance file (flat or RLE scanlines) into RGBE, 4 bytes a pixel; dimensions gets width and height
		/// </summary>
		public static unsafe int ReadRadianceFileWithLoadingInMem(string fileName, int[] dimensions, PBuffer image)
		{
			byte[] b = File.ReadAllBytes(fileName);
			int w, h, p = RgbeHeader(b, b.Length, out w, out h, null);
			if (p < 0 || (long)w * h * 4 > image.Length)
				return Failed;
			dimensions[0] = w;
			dimensions[1] = h;
			byte* d = Ptr(image);
			for (int y = 0; y < h; y++, d += w * 4)
			{
				if (p + 4 <= b.Length && w >= 8 && w < 32768 && b[p] == 2 && b[p + 1] == 2 && (b[p + 2] << 8 | b[p + 3]) == w)
				{
					p += 4;
					for (int c = 0; c < 4; c++)
						for (int x = 0; x < w && p < b.Length;)
						{
							int n = b[p++];
							if (n == 0)
								return Failed;
							if (n > 128)
							{
								byte v = p < b.Length ? b[p++] : (byte)0;
								for (n -= 128; n > 0 && x < w; n--)
									d[4 * x++ + c] = v;
							}
							else
								for (; n > 0 && x < w && p < b.Length; n--)
									d[4 * x++ + c] = b[p++];
						}
				}
				else
					for (int i = 0; i < w * 4 && p < b.Length; i++)
						d[i] = b[p++];
			}
			return 0;
		}

		/// <summary>
		/// Reads a TIFF as RGB, rows unpadded; 8/16-bit samples, or RGBE when bps is 32
		/// </summary>
		public static int ReadTiffFile(string fileName, int directory, int w, int h, int spp, int bps, PBuffer image, long offset)
		{
			return ReadTiff(fileName, directory, w, h, w * spp, spp, bps, false, image, offset);
		}

		/// <summary>
		/// Reads a TIFF as BGR, rows padded to rowStride samples, top row first; RGBE (in its RGB order) when bps is 32
		/// </summary>
		public static int ReadTiffFileAsDib(string fileName, int directory, int w, int h, int rowStride, int spp, int bps, PBuffer image, long offset)
		{
			return ReadTiff(fileName, directory, w, h, rowStride, spp, bps, true, image, offset);
		}

		/// <summary>
		/// Rotates an RGBE image clockwise by 90, 180 or 270
		/// </summary>
		public static unsafe int RotateHdr(int angle, int w, int h, PBuffer source, PBuffer destination)
		{
			return Rotate(angle, w, h, 4, w * 4L, (angle == 180 ? w : h) * 4L, Ptr(source), Ptr(destination));
		}

		/// <summary>
		/// Rotates an 8 or 16-bit image clockwise by 90, 180 or 270 into rows of rowStrideOut samples
		/// </summary>
		public static unsafe int RotateLdr(int angle, int bps, int w, int h, int rowStride, int spp, int rowStrideOut, PBuffer source, PBuffer destination)
		{
			int b = bps / 8;
			return Rotate(angle, w, h, spp * b, (long)rowStride * b, (long)rowStrideOut * b, Ptr(source), Ptr(destination));
		}

		/// <summary>
		/// Writes length bytes of a buffer to a file
		/// </summary>
		public static unsafe int save_buffer(string fileName, PBuffer buffer, long length)
		{
			using (FileStream f = File.Create(fileName))
			using (UnmanagedMemoryStream m = new UnmanagedMemoryStream(Ptr(buffer), length))
				m.CopyTo(f);
			return 0;
		}

		/// <summary>
		/// OpenEXR is not written
		/// </summary>
		public static int WriteExr(string fileName, int w, int h, int compressionType, PBuffer image)
		{
			return Failed;
		}

		/// <summary>
		/// Writes an RGBE image as a 32-bit float RGB TIFF, scaled so that its maximum is 1 when needNormalise
		/// </summary>
		public static unsafe int WriteFloatingPointTiff(string fileName, int w, int h, int needNormalise, PBuffer image)
		{
			byte* s = Ptr(image);
			float max = 0, r, g, b;
			float[] row = new float[w * 3];
			byte[] bytes = new byte[w * 12];
			for (long i = 0; needNormalise != 0 && i < (long)w * h; i++)
			{
				FromRgbe(s + 4 * i, out r, out g, out b);
				max = Math.Max(max, Math.Max(r, Math.Max(g, b)));
			}
			float scale = max > 0 ? 1 / max : 1;
			using (Tiff t = CreateTiff(fileName, w, h, 3, 32, SampleFormat.IEEEFP))
			{
				if (t == null)
					return Failed;
				for (int y = 0; y < h; y++)
				{
					for (int x = 0; x < w; x++, s += 4)
					{
						FromRgbe(s, out row[3 * x], out row[3 * x + 1], out row[3 * x + 2]);
						for (int c = 0; c < 3; c++)
							row[3 * x + c] *= scale;
					}
					Buffer.BlockCopy(row, 0, bytes, 0, bytes.Length);
					if (!t.WriteScanline(bytes, y))
						return Failed;
				}
			}
			return 0;
		}

		/// <summary>
		/// Writes an RGBE image as a Radiance file: header with PRIMARIES when given, RLE scanlines (flat when too narrow or wide)
		/// </summary>
		public static unsafe int WriteRgbe(string fileName, int w, int h, int[] exifBuffer, float[] rgbwCoords, byte[] profileName32, PBuffer image)
		{
			StringBuilder hd = new StringBuilder("#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n");
			if (rgbwCoords != null && rgbwCoords.Length >= 8 && Array.Exists(rgbwCoords, f => f != 0))
				hd.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "PRIMARIES={0} {1} {2} {3} {4} {5} {6} {7}\n", rgbwCoords[0], rgbwCoords[1], rgbwCoords[2], rgbwCoords[3], rgbwCoords[4], rgbwCoords[5], rgbwCoords[6], rgbwCoords[7]);
			hd.Append("\n-Y " + h + " +X " + w + "\n");
			byte* s = Ptr(image);
			byte[] comp = new byte[w];
			using (BufferedStream f = new BufferedStream(File.Create(fileName), 1 << 16))
			{
				byte[] head = Encoding.ASCII.GetBytes(hd.ToString());
				f.Write(head, 0, head.Length);
				for (int y = 0; y < h; y++, s += w * 4)
				{
					if (w < 8 || w >= 32768)
					{
						for (int i = 0; i < w * 4; i++)
							f.WriteByte(s[i]);
						continue;
					}
					f.Write(new byte[] { 2, 2, (byte)(w >> 8), (byte)w }, 0, 4);
					for (int c = 0; c < 4; c++)
					{
						for (int x = 0; x < w; x++)
							comp[x] = s[4 * x + c];
						WriteRle(f, comp);
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Writes one component of a scanline as Radiance runs (count > 128: count - 128 copies of one byte) and literals
		/// </summary>
		private static void WriteRle(Stream f, byte[] comp)
		{
			int w = comp.Length;
			for (int i = 0; i < w;)
			{
				int j = i, run = 0;
				for (; j < w; j += run)
				{
					run = 1;
					while (j + run < w && run < 127 && comp[j + run] == comp[j])
						run++;
					if (run >= 4)
						break;
				}
				for (int n; i < j; i += n)
				{
					f.WriteByte((byte)(n = Math.Min(128, j - i)));
					f.Write(comp, i, n);
				}
				if (j < w)
				{
					f.WriteByte((byte)(128 + run));
					f.WriteByte(comp[j]);
					i = j + run;
				}
			}
		}

		/// <summary>
		/// Copies rows of rowBytes between two strides (bytes), bottom-up when the rows move forward (in place)
		/// </summary>
		private static unsafe void CopyRows(byte* s, long inRow, byte* d, long outRow, long rowBytes, int h)
		{
			// through a row of its own: under Mono Buffer.MemoryCopy is not safe for overlapping memory
			byte[] row = new byte[rowBytes];
			for (int i = 0; i < h; i++)
			{
				int y = d + outRow > s + inRow ? h - 1 - i : i;
				System.Runtime.InteropServices.Marshal.Copy((IntPtr)(s + y * inRow), row, 0, row.Length);
				System.Runtime.InteropServices.Marshal.Copy(row, 0, (IntPtr)(d + y * outRow), row.Length);
			}
		}

		/// <summary>
		/// Reads pixel x of a row: spp samples in [0, 1] (bps 8 or 16), or linear RGB from RGBE (bps 32)
		/// </summary>
		private static unsafe void Load(byte* row, int x, int spp, int bps, float[] v)
		{
			if (bps == 32)
				FromRgbe(row + x * 4L, out v[0], out v[1], out v[2]);
			else
				for (int c = 0; c < spp; c++)
					v[c] = GetSample(row, (long)x * spp + c, bps);
		}

		/// <summary>
		/// Writes pixel x of a row, the inverse of Load
		/// </summary>
		private static unsafe void Store(byte* row, int x, int spp, int bps, float[] v)
		{
			if (bps == 32)
				ToRgbe(v[0], v[1], v[2], row + x * 4L);
			else
				for (int c = 0; c < spp; c++)
					SetSample(row, (long)x * spp + c, bps, v[c]);
		}

		/// <summary>
		/// Swaps the first and third values of a pixel (RGB/BGR)
		/// </summary>
		private static void Swap(float[] v)
		{
			float t = v[0];
			v[0] = v[2];
			v[2] = t;
		}

		/// <summary>
		/// Area average of an image into another size (nearest pixel when enlarging); strides in bytes, bps 32 = RGBE
		/// </summary>
		private static unsafe void Resample(int inW, int inH, long inRow, int inBps, int outW, int outH, long outRow, int outBps, int spp, byte* s, byte* d)
		{
			float[] v = new float[8], acc = new float[8];
			for (int y = 0; y < outH; y++)
			{
				int y0 = (int)((long)y * inH / outH), y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * inH / outH));
				for (int x = 0; x < outW; x++)
				{
					int x0 = (int)((long)x * inW / outW), x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * inW / outW));
					Array.Clear(acc, 0, 8);
					for (int j = y0; j < y1; j++)
						for (int i = x0; i < x1; i++)
						{
							Load(s + j * inRow, i, spp, inBps, v);
							for (int c = 0; c < 8; c++)
								acc[c] += v[c];
						}
					for (int c = 0; c < 8; c++)
						acc[c] /= (y1 - y0) * (x1 - x0);
					Store(d + y * outRow, x, spp, outBps, acc);
				}
			}
		}

		/// <summary>
		/// Rotates clockwise by 90, 180 or 270 pixels of px bytes; strides in bytes
		/// </summary>
		private static unsafe int Rotate(int angle, int w, int h, int px, long inRow, long outRow, byte* s, byte* d)
		{
			if (angle != 90 && angle != 180 && angle != 270)
				return Failed;
			int ow = angle == 180 ? w : h, oh = angle == 180 ? h : w;
			for (int y = 0; y < oh; y++)
				for (int x = 0; x < ow; x++)
				{
					int sx = angle == 90 ? y : angle == 180 ? w - 1 - x : w - 1 - y;
					int sy = angle == 90 ? h - 1 - x : angle == 180 ? h - 1 - y : x;
					byte* p = s + sy * inRow + (long)sx * px, q = d + y * outRow + (long)x * px;
					for (int k = 0; k < px; k++)
						q[k] = p[k];
				}
			return 0;
		}

		/// <summary>
		/// Parses a Radiance header ("#?" line, variables, blank line, "-Y h +X w"); returns the data offset or -1
		/// </summary>
		private static int RgbeHeader(byte[] b, int n, out int w, out int h, float[] primaries)
		{
			w = h = 0;
			bool blank = false;
			for (int p = 0; p < n;)
			{
				int e = Array.IndexOf(b, (byte)'\n', p, n - p);
				if (e < 0 || (p == 0 && (b[0] != '#' || b[1] != '?')))
					return Failed;
				string line = Encoding.ASCII.GetString(b, p, e - p).Trim();
				p = e + 1;
				string[] t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (blank)
				{
					if (t.Length != 4)
						return Failed;
					for (int i = 0; i < 4; i += 2)
						if (t[i].EndsWith("Y"))
							h = int.Parse(t[i + 1]);
						else
							w = int.Parse(t[i + 1]);
					return p;
				}
				blank = line.Length == 0;
				if (primaries != null && line.StartsWith("PRIMARIES="))
				{
					t = line.Substring(10).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < 8 && i < t.Length && i < primaries.Length; i++)
						primaries[i] = float.Parse(t[i], System.Globalization.CultureInfo.InvariantCulture);
				}
			}
			return Failed;
		}

		/// <summary>
		/// Silences LibTiff's messages (unknown tags of camera files, files that are no TIFF): the return codes tell
		/// </summary>
		private class QuietTiff : TiffErrorHandler
		{
			public override void WarningHandler(Tiff tif, string method, string format, params object[] args)
			{
			}

			public override void WarningHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args)
			{
			}

			public override void ErrorHandler(Tiff tif, string method, string format, params object[] args)
			{
			}

			public override void ErrorHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args)
			{
			}
		}

		/// <summary>
		/// Opens a TIFF for reading at the given directory, or null
		/// </summary>
		private static Tiff OpenTiff(string fileName, int directory)
		{
			Tiff.SetErrorHandler(new QuietTiff());
			Tiff t = Tiff.Open(fileName, "r");
			if (t != null && !t.SetDirectory((short)directory))
			{
				t.Dispose();
				return null;
			}
			return t;
		}

		/// <summary>
		/// Creates a TIFF with the fields of one interleaved image, LZW compressed, or null
		/// </summary>
		private static Tiff CreateTiff(string fileName, int w, int h, int spp, int bps, SampleFormat format)
		{
			Tiff.SetErrorHandler(new QuietTiff());
			Tiff t = Tiff.Open(fileName, "w");
			if (t == null)
				return null;
			t.SetField(TiffTag.IMAGEWIDTH, w);
			t.SetField(TiffTag.IMAGELENGTH, h);
			t.SetField(TiffTag.SAMPLESPERPIXEL, spp);
			t.SetField(TiffTag.BITSPERSAMPLE, bps);
			t.SetField(TiffTag.SAMPLEFORMAT, format);
			t.SetField(TiffTag.PHOTOMETRIC, spp >= 3 ? Photometric.RGB : Photometric.MINISBLACK);
			t.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
			t.SetField(TiffTag.COMPRESSION, Compression.LZW);
			t.SetField(TiffTag.ROWSPERSTRIP, t.DefaultStripSize(0));
			if (spp == 2 || spp == 4)
				t.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
			return t;
		}

		/// <summary>
		/// First value of a field as int, its default when absent (0 when none)
		/// </summary>
		private static int Int(Tiff t, TiffTag tag)
		{
			FieldValue[] v = t.GetFieldDefaulted(tag);
			return v == null ? 0 : v[0].ToInt();
		}

		/// <summary>
		/// Values of a numeric field as floats (LibTiff keeps arrays as bytes of their declared type), or { dflt } when absent
		/// </summary>
		private static float[] Floats(Tiff t, TiffTag tag, float dflt)
		{
			FieldValue[] v = t.GetField(tag);
			if (v == null)
				return new[] { dflt };
			FieldValue a = v[v.Length - 1];
			TiffType type = t.FindFieldInfo(tag, TiffType.ANY).Type;
			if (!(a.Value is byte[]))
				return new[] { a.ToFloat() };
			if (type == TiffType.LONG)
				return Array.ConvertAll(a.ToIntArray(), i => (float)i);
			return type == TiffType.SHORT ? Array.ConvertAll(a.ToShortArray(), i => (float)(ushort)i) : a.ToFloatArray();
		}

		/// <summary>
		/// Fills the TIFF info indices of the current directory; returns bps
		/// </summary>
		private static int TiffInfo(Tiff t, int[] info)
		{
			FieldValue[] icc = t.GetField(TiffTag.ICCPROFILE);
			info[0] = Int(t, TiffTag.IMAGEWIDTH);
			info[1] = Int(t, TiffTag.IMAGELENGTH);
			info[2] = Int(t, TiffTag.SAMPLESPERPIXEL);
			info[3] = Int(t, TiffTag.BITSPERSAMPLE);
			info[4] = (int)Floats(t, TiffTag.XRESOLUTION, 0)[0];
			info[5] = (int)Floats(t, TiffTag.YRESOLUTION, 0)[0];
			info[6] = icc == null ? 0 : icc[0].ToInt();
			info[7] = Int(t, TiffTag.COMPRESSION);
			info[10] = Int(t, TiffTag.ORIENTATION);
			info[12] = Int(t, TiffTag.SAMPLEFORMAT);
			return info[3];
		}

		/// <summary>
		/// Calls row(y, buffer, offset) with every decoded row of the current directory, from strips or tiles
		/// </summary>
		private static bool ReadRows(Tiff t, Action<int, byte[], int> row)
		{
			int h = Int(t, TiffTag.IMAGELENGTH), sl = t.ScanlineSize();
			if (!t.IsTiled())
			{
				byte[] b = new byte[sl];
				for (int y = 0; y < h; y++)
				{
					if (!t.ReadScanline(b, y))
						return false;
					row(y, b, 0);
				}
				return true;
			}
			int tw = Int(t, TiffTag.TILEWIDTH), th = Int(t, TiffTag.TILELENGTH), tr = t.TileRowSize(), px = tr / tw;
			byte[] tile = new byte[t.TileSize()], band = new byte[th * sl];
			for (int ty = 0; ty < h; ty += th)
			{
				for (int tx = 0; tx * px < sl; tx += tw)
				{
					if (t.ReadTile(tile, 0, tx, ty, 0, 0) < 0)
						return false;
					for (int r = 0; r < th; r++)
						Buffer.BlockCopy(tile, r * tr, band, r * sl + tx * px, Math.Min(tr, sl - tx * px));
				}
				for (int r = 0; r < th && ty + r < h; r++)
					row(ty + r, band, r * sl);
			}
			return true;
		}

		/// <summary>
		/// Reads an 8/16-bit or float TIFF into rows of rowStride samples (RGBE, unpadded, when bps is 32), BGR when asked
		/// </summary>
		private static unsafe int ReadTiff(string fileName, int directory, int w, int h, int rowStride, int spp, int bps, bool bgr, PBuffer image, long offset)
		{
			int[] info = new int[13];
			using (Tiff t = OpenTiff(fileName, directory))
			{
				if (t == null)
					return Failed;
				TiffInfo(t, info);
				int fspp = info[2], fbps = info[3];
				bool fl = info[12] == (int)SampleFormat.IEEEFP && fbps == 32;
				if (!fl && fbps != 8 && fbps != 16)
					return Failed;
				long rowBytes = bps == 32 ? w * 4L : (long)rowStride * (bps / 8);
				float[] v = new float[8];
				return ReadRows(t, (y, b, o) =>
				{
					if (y >= h)
						return;
					byte* q = Ptr(image, offset + y * rowBytes);
					fixed (byte* r = &b[o])
						for (int x = 0; x < w && x < info[0]; x++)
						{
							if (fl)
								for (int c = 0; c < fspp && c < 8; c++)
									v[c] = ((float*)r)[x * fspp + c];
							else
								Load(r, x, fspp, fbps, v);
							if (fspp < 3)
								v[2] = v[1] = v[0];
							if (bgr && bps != 32)
								Swap(v);
							Store(q, x, spp, bps, v);
						}
				}) ? 0 : Failed;
			}
		}

		/// <summary>
		/// Opens a DNG at its full-resolution image (IFD0 or a SubIFD) when LibTiff can read it; info gets its size as raw_convert gives it
		/// </summary>
		private static Tiff OpenDng(string fileName, int[] info, out float[] neutral)
		{
			Tiff t = OpenTiff(fileName, 0);
			neutral = null;
			if (t == null)
				return null;
			neutral = Floats(t, TiffTag.ASSHOTNEUTRAL, 1);
			bool dng = t.GetField(TiffTag.DNGVERSION) != null;
			FieldValue[] sub = t.GetField(TiffTag.SUBIFD);
			if (dng && Int(t, TiffTag.SUBFILETYPE) != 0 && sub != null)
				foreach (long o in sub[1].TolongArray())
					if (t.SetSubDirectory(o) && Int(t, TiffTag.SUBFILETYPE) == 0)
						break;
			int ph = Int(t, TiffTag.PHOTOMETRIC), bps = Int(t, TiffTag.BITSPERSAMPLE), spp = Int(t, TiffTag.SAMPLESPERPIXEL);
			bool cfa = ph == 32803 && spp == 1;
			if (!dng || Int(t, TiffTag.SUBFILETYPE) != 0 || Int(t, TiffTag.COMPRESSION) != (int)Compression.NONE || bps != 8 && bps != 16 || !cfa && spp != 3)
			{
				t.Dispose();
				return null;
			}
			info[0] = Int(t, TiffTag.IMAGEWIDTH) / (cfa ? 2 : 1);
			info[1] = Int(t, TiffTag.IMAGELENGTH) / (cfa ? 2 : 1);
			info[2] = 3;
			info[3] = 16;
			return t;
		}
	}
}
