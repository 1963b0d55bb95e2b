// Stand-in for the native engine (PMLib): Jpeg group of InteropPM. JPEG and BMP pixels through System.Drawing,
// EXIF, ICC and IPTC through MetadataExtractor (and LibTiff for TIFF tags), and the EXIF block, a small
// little-endian TIFF, that WriteJpeg writes and GetBinaryMetadata asks for.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		const string XmpId = "http://ns.adobe.com/xap/1.0/\0";
		const string IccId = "ICC_PROFILE\0";
		const string PsId = "Photoshop 3.0\0";

		/// <summary>
		/// Appends an IPTC keyword record (2:25) to the IPTC records; returns the new length
		/// </summary>
		public static int AddIptcKeyword(int bufLenIn, byte[] iptcBufIn, int keywordLength, string keyword, byte[] iptcBufOut)
		{
			byte[] k = System.Text.Encoding.UTF8.GetBytes(keyword);
			Array.Copy(iptcBufIn, iptcBufOut, bufLenIn);
			Bytes("\x1c\x02\x19" + (char)(k.Length >> 8) + (char)(k.Length & 255)).CopyTo(iptcBufOut, bufLenIn);
			k.CopyTo(iptcBufOut, bufLenIn + 5);
			return bufLenIn + 5 + k.Length;
		}

		/// <summary>
		/// Reads an ICC profile file into the buffer (as much as fits); returns the file's length
		/// </summary>
		public static int ExtractColorProfile(string profileFileName, byte[] profileBuffer)
		{
			try
			{
				byte[] b = File.ReadAllBytes(profileFileName);
				Array.Copy(b, profileBuffer, Math.Min(b.Length, profileBuffer.Length));
				return b.Length;
			}
			catch (Exception)
			{
				return Failed;
			}
		}

		/// <summary>
		/// Sizes of the EXIF block made from the Exif and GPS buffers, as GetBinaryMetadata lays it out
		/// </summary>
		public static int get_exif_count(int[] exifBuffer, int[] nFields, int[] exifSize, int[] gpsBuffer, int[] gpsSize, int[] gpsStrLen, int[] exifStrLen, int[] subExifStrLen, int[] strUserCommentLen, int[] iptcLen, int[] iccLen, byte[] version)
		{
			SortedList<int, byte[]>[] ifd = ExifIfds(exifBuffer, gpsBuffer, 1);
			nFields[0] = ifd[1].Count;
			exifSize[0] = DataLen(ifd[1]);
			gpsSize[0] = ifd[2].Count;
			gpsStrLen[0] = DataLen(ifd[2]);
			exifStrLen[0] = ifd[0].ContainsKey(0x1102) ? ifd[0][0x1102].Length : 0;
			subExifStrLen[0] = ifd[0].ContainsKey(0x1322) ? ifd[0][0x1322].Length : 0;
			ifd[1][0x90007].CopyTo(version, 0);
			return ifd.Sum(l => l.Count);
		}

		/// <summary>
		/// Fills the info buffer of a BMP file; returns bits per sample
		/// </summary>
		public static int GetBmpInfo(string fileName, int[] infoBuffer)
		{
			return DrawingInfo(fileName, infoBuffer);
		}

		/// <summary>
		/// Fills the Exif buffer (and GPS buffer) from the file's metadata; 0 on success
		/// </summary>
		public static int GetExifData(string fileName, int fileType, int[] exifBuffer, int[] gpsBuffer)
		{
			IReadOnlyList<MetadataExtractor.Directory> dirs;
			try
			{
				dirs = ImageMetadataReader.ReadMetadata(fileName);
			}
			catch (Exception)
			{
				return Failed;
			}
			Rational r;
			int v;
			int[] rationals = { ExifDirectoryBase.TagExposureTime, 0, ExifDirectoryBase.TagFNumber, 2, ExifDirectoryBase.TagFocalLength, 10 };
			for (int i = 0; i < rationals.Length; i += 2)
				if (Exif(dirs, rationals[i]).TryGetRational(rationals[i], out r))
					Put(exifBuffer, rationals[i + 1], r);
			if (Exif(dirs, ExifDirectoryBase.TagIsoEquivalent).TryGetInt32(ExifDirectoryBase.TagIsoEquivalent, out v))
				exifBuffer[5] = v;
			exifBuffer[20] = Exif(dirs, ExifDirectoryBase.TagOrientation).TryGetInt32(ExifDirectoryBase.TagOrientation, out v) ? v : 1;
			PutString(exifBuffer, 23, 64, Exif(dirs, ExifDirectoryBase.TagModel).GetString(ExifDirectoryBase.TagModel));
			PutString(exifBuffer, AldeFen.ExifInfo.IndexTime, 20, Exif(dirs, ExifDirectoryBase.TagDateTimeOriginal).GetString(ExifDirectoryBase.TagDateTimeOriginal) ?? Exif(dirs, ExifDirectoryBase.TagDateTime).GetString(ExifDirectoryBase.TagDateTime));
			PutString(exifBuffer, AldeFen.ExifInfo.IndexLens, 64, Exif(dirs, ExifDirectoryBase.TagLensModel).GetString(ExifDirectoryBase.TagLensModel));

			GpsDirectory g = dirs.OfType<GpsDirectory>().FirstOrDefault();
			Rational[] la = g?.GetRationalArray(GpsDirectory.TagLatitude), lo = g?.GetRationalArray(GpsDirectory.TagLongitude);
			if (gpsBuffer != null && la != null && lo != null && la.Length == 3 && lo.Length == 3)
			{
				for (int i = 0; i < 3; i++)
				{
					Put(gpsBuffer, 2 * i, la[i]);
					Put(gpsBuffer, 6 + 2 * i, lo[i]);
				}
				gpsBuffer[14] = (g.GetString(GpsDirectory.TagLatitudeRef) ?? "N")[0];
				gpsBuffer[15] = (g.GetString(GpsDirectory.TagLongitudeRef) ?? "E")[0];
				if (g.TryGetRational(GpsDirectory.TagAltitude, out r))
					Put(gpsBuffer, 12, r);
				gpsBuffer[16] = g.TryGetInt32(GpsDirectory.TagAltitudeRef, out v) ? v : 0;
			}

			long offset;
			byte[] iptc = Iptc(fileName, out offset);
			if (iptc != null)
			{
				exifBuffer[18] = (int)offset;
				exifBuffer[19] = iptc.Length;
			}
			foreach (KeyValuePair<long, byte[]> x in Segments(fileName, XmpId).Take(1))
			{
				exifBuffer[21] = (int)x.Key;
				exifBuffer[22] = x.Value.Length;
			}
			return 0;
		}

		/// <summary>
		/// Copies the file's IPTC records (at most iptcLen bytes) into the buffer; returns the count copied
		/// </summary>
		public static unsafe int GetIptcData(string fileName, int iptcLen, int iptcOffset, byte* buffer)
		{
			long offset;
			byte[] b = Iptc(fileName, out offset);
			return Copy(b, Math.Min(b?.Length ?? 0, iptcLen), buffer);
		}

		/// <summary>
		/// Copies the ICC profile of a JPEG file (its APP2 chunks) into the buffer; returns its length
		/// </summary>
		public static unsafe int GetJpegIccProfile(string fileName, byte* buffer)
		{
			byte[] b = JpegIcc(fileName);
			return Copy(b, b.Length, buffer);
		}

		/// <summary>
		/// Fills the info buffer of a JPEG file; returns bits per sample
		/// </summary>
		public static int GetJpegInfo(string fileName, int[] infoBuffer)
		{
			int bps = DrawingInfo(fileName, infoBuffer);
			if (bps > 0)
				infoBuffer[6] = JpegIcc(fileName).Length;
			return bps;
		}

		/// <summary>
		/// The profile's description (desc tag, text or mluc) into the 32-byte array, null padded; returns its length
		/// </summary>
		public static int GetProfileName(int profileLen, byte[] profileBuffer, byte[] profileName32)
		{
			byte[] p = profileBuffer;
			int o = IccTag(p, profileLen, "desc");
			if (o < 0)
				return Failed;
			string s = p[o] == 'm' ? System.Text.Encoding.BigEndianUnicode.GetString(p, o + BE(p, o + 24, 4), BE(p, o + 20, 4))
				: System.Text.Encoding.ASCII.GetString(p, o + 12, BE(p, o + 8, 4));
			s = s.TrimEnd('\0');
			Array.Clear(profileName32, 0, 32);
			Bytes(s.Substring(0, Math.Min(31, s.Length))).CopyTo(profileName32, 0);
			return s.Length;
		}

		/// <summary>
		/// A PSD's profile is not read (PSD reading is refused)
		/// </summary>
		public static unsafe int GetPsdIccProfile(string fileName, byte* buffer)
		{
			return Failed;
		}

		/// <summary>
		/// Reads a Radiance header: EXPOSURE (exposure time = 1 / EXPOSURE), CAPDATE, CAMERA and the colour space
		/// (from PRIMARIES or a profile name) into the Exif buffer; 0 on success
		/// </summary>
		public static int GetRadianceMetadata(string fileName, int[] exifBuffer)
		{
			List<string> head = new List<string>();
			double exposure = 1;
			try
			{
				using (StreamReader f = new StreamReader(fileName, System.Text.Encoding.ASCII))
					for (string l = f.ReadLine(); !string.IsNullOrEmpty(l) && head.Count < 100; l = f.ReadLine())
						head.Add(l);
				if (head.Count == 0 || !head[0].StartsWith("#?"))
					return Failed;
				exifBuffer[7] = -1;
				foreach (string l in head)
				{
					int i = l.IndexOf('=');
					string key = i > 0 ? l.Substring(0, i).Trim() : "", val = l.Substring(i + 1).Trim();
					if (key == "EXPOSURE")
						exposure *= double.Parse(val, CultureInfo.InvariantCulture);
					else if (key == "CAPDATE")
						PutString(exifBuffer, AldeFen.ExifInfo.IndexTime, 20, val);
					else if (key == "CAMERA")
						PutString(exifBuffer, 23, 64, val);
					else if (key == "PRIMARIES")
					{
						double[] p = val.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
						exifBuffer[7] = p[0] > 0.7 ? 0 : (p[2] < 0.25 ? 2 : 1);
					}
					else
						for (int c = 0; c < 3; c++)
							if (l.Contains(new[] { "ProPhoto", "sRGB", "Adobe" }[c]))
								exifBuffer[7] = c;
				}
			}
			catch (Exception)
			{
				return Failed;
			}
			if (exposure != 1)
			{
				exifBuffer[1] = exposure > 1 ? 1000000 : 1000;
				exifBuffer[0] = (int)Math.Round(exifBuffer[1] / exposure);
			}
			return 0;
		}

		/// <summary>
		/// Copies the ICC profile of a TIFF directory into the buffer; returns its length
		/// </summary>
		public static unsafe int GetTiffIccProfile(string fileName, int directory, byte* buffer)
		{
			using (Tiff t = OpenTiff(fileName))
			{
				FieldValue[] v = t != null && t.SetDirectory((short)directory) ? t.GetField(TiffTag.ICCPROFILE) : null;
				byte[] b = v?[1].GetBytes();
				return Copy(b, b?.Length ?? 0, buffer);
			}
		}

		/// <summary>
		/// Reads a JPEG (or any System.Drawing image) as 8-bit RGB, rows unpadded
		/// </summary>
		public static int ReadJpegFile(string fileName, PBuffer image, long offset)
		{
			return ReadImage(fileName, 0, false, image, offset);
		}

		/// <summary>
		/// Reads a JPEG (or any System.Drawing image) as 8-bit BGR, rows of rowStride bytes, top row first
		/// </summary>
		public static int ReadJpegFileAsDib(string fileName, int rowStride, PBuffer image, long offset)
		{
			return ReadImage(fileName, rowStride, true, image, offset);
		}

		/// <summary>
		/// Gamma of the profile's gray or green TRC (curv or para); 2.2 and 0 returned when unknown, 1 when read
		/// </summary>
		public static int trc_from_profile(byte[] profileBuffer, int profileLen, float[] gamma)
		{
			byte[] p = profileBuffer;
			int o = Math.Max(IccTag(p, profileLen, "gTRC"), IccTag(p, profileLen, "kTRC")), n = o < 0 ? 0 : BE(p, o + 8, 4);
			gamma[0] = 2.2f;
			if (o < 0)
				return 0;
			if (p[o] == 'p')
				gamma[0] = BE(p, o + 12, 4) / 65536f;
			else if (n < 2)
				gamma[0] = n == 0 ? 1 : BE(p, o + 12, 2) / 256f;
			else
				gamma[0] = (float)(Math.Log(BE(p, o + 12 + n / 2 * 2, 2) / 65535.0) / Math.Log(n / 2 / (n - 1.0)));
			return 1;
		}

		/// <summary>
		/// Writes the EXIF block made from the Exif and GPS buffers into metaBuffer; returns its length
		/// </summary>
		public static int write_exif_buf(int nFields, int exifSize, int gpsSize, int gpsStrLen, int exifStrLen, int subExifStrLen, int strUserCommentLen, int iptcLen, int orientation, int[] exifBuffer, int[] gpsBuffer, byte[] version, byte[] metaBuffer)
		{
			byte[] b = ExifBlock(exifBuffer, gpsBuffer, orientation);
			Array.Copy(b, metaBuffer, Math.Min(b.Length, metaBuffer.Length));
			return b.Length;
		}

		/// <summary>
		/// Writes a 24-bit BMP from a BGR buffer of 8 or 16 bits
		/// </summary>
		public static int WriteBmp(string fileName, int w, int h, int rowStride, int spp, int bps, PBuffer image)
		{
			try
			{
				using (Bitmap bm = ToBitmap(w, h, rowStride, spp, bps, image))
					bm.Save(fileName, ImageFormat.Bmp);
				return 0;
			}
			catch (Exception)
			{
				return Failed;
			}
		}

		/// <summary>
		/// Writes an 8-bit JPEG from a BGR buffer (infos: width, height, spp, bps) with an EXIF segment, the settings
		/// XMP packet when method > 0, the ICC profile and the IPTC records
		/// </summary>
		public static int WriteJpeg(string fileName, int quality, int[] infos, int rowStride, byte[] profile, int[] exifBuffer, int[] gpsBuffer, int iptcLen, byte[] iptcBuffer, int method, float[] tmParams, PBuffer image)
		{
			try
			{
				byte[] jpg;
				using (Bitmap bm = ToBitmap(infos[0], infos[1], rowStride, infos[2], infos[3], image))
				using (MemoryStream m = new MemoryStream())
				{
					EncoderParameters ep = new EncoderParameters(1);
					ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(0, Math.Min(100, quality)));
					bm.Save(m, ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid), ep);
					jpg = m.ToArray();
				}
				int p = jpg[3] == 0xE0 ? 4 + BE(jpg, 4, 2) : 2;
				using (FileStream f = File.Create(fileName))
				{
					f.Write(jpg, 0, p);
					Segment(f, 0xE1, "Exif\0\0", ExifBlock(exifBuffer, gpsBuffer, 1));
					if (method > 0 && tmParams != null)
						Segment(f, 0xE1, XmpId, MakeXmpPacket(method, tmParams));
					for (int i = 0, n = (profile?.Length ?? 0) < 128 ? 0 : (profile.Length + 65518) / 65519; i < n; i++)
						Segment(f, 0xE2, IccId + (char)(i + 1) + (char)n, profile.Skip(i * 65519).Take(65519).ToArray());
					if (iptcLen > 0)
						Segment(f, 0xED, PsId + "8BIM\x04\x04\0\0" + (char)(iptcLen >> 24) + (char)(iptcLen >> 16 & 255) + (char)(iptcLen >> 8 & 255) + (char)(iptcLen & 255),
							iptcBuffer.Take(iptcLen).Concat(new byte[iptcLen & 1]).ToArray());
					f.Write(jpg, p, jpg.Length - p);
				}
				return 0;
			}
			catch (OutOfMemoryException)
			{
				return OutOfMemory;
			}
			catch (Exception)
			{
				return Failed;
			}
		}

		/// <summary>
		/// The IFDs of the EXIF block: IFD0, Exif IFD, GPS IFD; entries keyed tag * 16 + TIFF type, values little-endian.
		/// GPS buffer: latitude and longitude (3 rationals each) at 0 and 6, altitude at 12, their refs at 14, 15, 16
		/// </summary>
		static SortedList<int, byte[]>[] ExifIfds(int[] exif, int[] gps, int orientation)
		{
			SortedList<int, byte[]>[] ifd = { new SortedList<int, byte[]>(), new SortedList<int, byte[]>(), new SortedList<int, byte[]>() };
			exif = exif ?? new int[60];
			string model = GetString(exif, 23, 64), date = GetString(exif, AldeFen.ExifInfo.IndexTime, 20), lens = GetString(exif, AldeFen.ExifInfo.IndexLens, 64);
			if (model != "")
				ifd[0].Add(0x1102, Str(model));
			ifd[0].Add(0x1123, BitConverter.GetBytes((short)(orientation > 0 ? orientation : 1)));
			if (date != "")
			{
				ifd[0].Add(0x1322, Str(date));
				ifd[1].Add(0x90032, Str(date));
			}
			if (exif[1] > 0)
				ifd[1].Add(0x829A5, Rat(exif, 0, 1));
			if (exif[3] > 0)
				ifd[1].Add(0x829D5, Rat(exif, 2, 1));
			if (exif[5] > 0)
				ifd[1].Add(0x88274, BitConverter.GetBytes(exif[5]));
			ifd[1].Add(0x90007, Bytes("0230"));
			if (exif[11] > 0)
				ifd[1].Add(0x920A5, Rat(exif, 10, 1));
			if (lens != "")
				ifd[1].Add(0xA4342, Str(lens));
			if (gps != null && gps[14] != 0)
			{
				ifd[2].Add(0x01, new byte[] { 2, 2, 0, 0 });
				ifd[2].Add(0x12, new byte[] { (byte)gps[14], 0 });
				ifd[2].Add(0x25, Rat(gps, 0, 3));
				ifd[2].Add(0x32, new byte[] { (byte)gps[15], 0 });
				ifd[2].Add(0x45, Rat(gps, 6, 3));
				ifd[2].Add(0x51, new byte[] { (byte)gps[16] });
				ifd[2].Add(0x65, Rat(gps, 12, 1));
				ifd[0].Add(0x88254, new byte[4]);
			}
			ifd[0].Add(0x87694, new byte[4]);
			ifd[0][0x87694] = BitConverter.GetBytes(8 + IfdSize(ifd[0]));
			if (ifd[2].Count > 0)
				ifd[0][0x88254] = BitConverter.GetBytes(8 + IfdSize(ifd[0]) + IfdSize(ifd[1]));
			return ifd;
		}

		/// <summary>
		/// The EXIF block: a little-endian TIFF holding the IFDs, each followed by its out-of-line data
		/// </summary>
		internal static byte[] ExifBlock(int[] exif, int[] gps, int orientation)
		{
			SortedList<int, byte[]>[] ifd = ExifIfds(exif, gps, orientation);
			byte[] b = new byte[8 + ifd.Sum(IfdSize)];
			Bytes("II*\0\b").CopyTo(b, 0);
			int p = 8;
			foreach (SortedList<int, byte[]> l in ifd.Where(l => l.Count > 0))
			{
				int q = p + 6 + 12 * l.Count;
				BitConverter.GetBytes((short)l.Count).CopyTo(b, p);
				foreach (KeyValuePair<int, byte[]> e in l)
				{
					int t = e.Key & 15;
					BitConverter.GetBytes((short)(e.Key >> 4)).CopyTo(b, p + 2);
					BitConverter.GetBytes((short)t).CopyTo(b, p + 4);
					BitConverter.GetBytes(e.Value.Length / (t == 3 ? 2 : t == 4 ? 4 : t == 5 ? 8 : 1)).CopyTo(b, p + 6);
					if (e.Value.Length > 4)
					{
						BitConverter.GetBytes(q).CopyTo(b, p + 10);
						e.Value.CopyTo(b, q);
						q += e.Value.Length;
					}
					else
						e.Value.CopyTo(b, p + 10);
					p += 12;
				}
				p = q;
			}
			return b;
		}

		/// <summary>
		/// Bytes an IFD takes with its out-of-line data (none when empty)
		/// </summary>
		static int IfdSize(SortedList<int, byte[]> ifd)
		{
			return ifd.Count == 0 ? 0 : 6 + 12 * ifd.Count + DataLen(ifd);
		}

		/// <summary>
		/// Bytes of an IFD's out-of-line values (all of even length)
		/// </summary>
		static int DataLen(SortedList<int, byte[]> ifd)
		{
			return ifd.Values.Where(v => v.Length > 4).Sum(v => v.Length);
		}

		/// <summary>
		/// n rationals (numerator, denominator pairs) of an int buffer from index i, as TIFF bytes
		/// </summary>
		static byte[] Rat(int[] b, int i, int n)
		{
			byte[] r = new byte[8 * n];
			Buffer.BlockCopy(b, 4 * i, r, 0, r.Length);
			return r;
		}

		/// <summary>
		/// A TIFF ASCII value null padded to an even length of at least 6, so that it is always stored out of line
		/// </summary>
		static byte[] Str(string s)
		{
			return Bytes(s.PadRight(Math.Max(6, (s.Length + 2) & ~1), '\0'));
		}

		/// <summary>
		/// The low bytes of a string's chars
		/// </summary>
		static byte[] Bytes(string s)
		{
			return s.Select(c => (byte)c).ToArray();
		}

		/// <summary>
		/// Big-endian unsigned value of n (2 or 4) bytes at i
		/// </summary>
		static int BE(byte[] b, int i, int n)
		{
			return n == 2 ? b[i] << 8 | b[i + 1] : b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
		}

		/// <summary>
		/// A rational into two ints of a buffer
		/// </summary>
		static void Put(int[] b, int i, Rational r)
		{
			b[i] = (int)r.Numerator;
			b[i + 1] = (int)r.Denominator;
		}

		/// <summary>
		/// A string of at most n - 1 chars, null terminated, into the bytes of an int buffer from index i
		/// </summary>
		static void PutString(int[] b, int i, int n, string s)
		{
			s = (s ?? "").Trim();
			Buffer.BlockCopy(Bytes(s), 0, b, 4 * i, Math.Min(s.Length, n - 1));
		}

		/// <summary>
		/// The null terminated string held in n bytes of an int buffer from index i
		/// </summary>
		static string GetString(int[] b, int i, int n)
		{
			byte[] s = new byte[n];
			Buffer.BlockCopy(b, 4 * i, s, 0, n);
			return new string(s.TakeWhile(c => c != 0).Select(c => (char)c).ToArray()).Trim();
		}

		/// <summary>
		/// The first EXIF directory holding the tag (an empty one when none does)
		/// </summary>
		static MetadataExtractor.Directory Exif(IEnumerable<MetadataExtractor.Directory> dirs, int tag)
		{
			return dirs.OfType<ExifDirectoryBase>().FirstOrDefault(d => d.ContainsTag(tag)) ?? new ExifIfd0Directory();
		}

		/// <summary>
		/// Payloads (after id) of the JPEG segments that start with id, keyed by their offset in the file
		/// </summary>
		static List<KeyValuePair<long, byte[]>> Segments(string fileName, string id)
		{
			List<KeyValuePair<long, byte[]>> list = new List<KeyValuePair<long, byte[]>>();
			byte[] h = Bytes(id);
			try
			{
				foreach (JpegSegment s in JpegSegmentReader.ReadSegments(fileName, null))
					if (s.Bytes.Length >= h.Length && s.Bytes.Take(h.Length).SequenceEqual(h))
						list.Add(new KeyValuePair<long, byte[]>(s.Offset + h.Length, s.Bytes.Skip(h.Length).ToArray()));
			}
			catch (Exception)
			{
			}
			return list;
		}

		/// <summary>
		/// Writes a JPEG segment: marker, length, id and data
		/// </summary>
		static void Segment(Stream f, int marker, string id, byte[] data)
		{
			int n = 2 + id.Length + data.Length;
			byte[] h = Bytes("\xFF" + (char)marker + (char)(n >> 8) + (char)(n & 255) + id);
			f.Write(h, 0, h.Length);
			f.Write(data, 0, data.Length);
		}

		/// <summary>
		/// The ICC profile of a JPEG file: its APP2 chunks in order (empty when none)
		/// </summary>
		static byte[] JpegIcc(string fileName)
		{
			return Segments(fileName, IccId).OrderBy(s => s.Value[0]).SelectMany(s => s.Value.Skip(2)).ToArray();
		}

		/// <summary>
		/// The IPTC records of a JPEG (Photoshop resource 0x0404 in APP13, with its offset in the file) or TIFF file, or null
		/// </summary>
		static byte[] Iptc(string fileName, out long offset)
		{
			offset = 0;
			foreach (KeyValuePair<long, byte[]> s in Segments(fileName, PsId))
			{
				byte[] b = s.Value;
				for (int p = 0; p + 12 <= b.Length;)
				{
					int q = p + 6 + ((b[p + 6] + 2) & ~1), n = BE(b, q, 4);
					if (b[p + 4] == 4 && b[p + 5] == 4)
					{
						offset = s.Key + q + 4;
						return b.Skip(q + 4).Take(n).ToArray();
					}
					p = q + 4 + ((n + 1) & ~1);
				}
			}
			try
			{
				using (Tiff t = OpenTiff(fileName))
					return t?.GetField(TiffTag.RICHTIFFIPTC)?[1].GetBytes();
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Opens a file with LibTiff when it starts like a TIFF, else null
		/// </summary>
		static Tiff OpenTiff(string fileName)
		{
			byte[] m = new byte[2];
			using (FileStream f = File.OpenRead(fileName))
				f.Read(m, 0, 2);
			return m[0] == m[1] && (m[0] == 'I' || m[0] == 'M') ? Tiff.Open(fileName, "r") : null;
		}

		/// <summary>
		/// Copies n bytes of src to dst; returns n, or Failed when there is nothing
		/// </summary>
		static unsafe int Copy(byte[] src, int n, byte* dst)
		{
			if (n <= 0)
				return Failed;
			Marshal.Copy(src, 0, (IntPtr)dst, n);
			return n;
		}

		/// <summary>
		/// Offset of the tag with signature sig in an ICC profile, or -1
		/// </summary>
		static int IccTag(byte[] p, int len, string sig)
		{
			for (int i = 0, n = len >= 132 ? BE(p, 128, 4) : 0; i < n && 144 + 12 * i <= len; i++)
				if (BE(p, 132 + 12 * i, 4) == BE(Bytes(sig), 0, 4))
					return BE(p, 136 + 12 * i, 4);
			return -1;
		}

		/// <summary>
		/// Fills the info buffer of an image System.Drawing reads (width, height, 3 samples of 8 bits, resolution); returns 8
		/// </summary>
		static int DrawingInfo(string fileName, int[] info)
		{
			try
			{
				using (FileStream f = File.OpenRead(fileName))
				using (Image im = Image.FromStream(f, false, false))
				{
					info[0] = im.Width;
					info[1] = im.Height;
					info[2] = 3;
					info[3] = 8;
					info[4] = im.HorizontalResolution > 1 ? (int)Math.Round(im.HorizontalResolution) : 72;
					info[5] = im.VerticalResolution > 1 ? (int)Math.Round(im.VerticalResolution) : 72;
					info[10] = 1;
					return 8;
				}
			}
			catch (Exception)
			{
				return Failed;
			}
		}

		/// <summary>
		/// Reads an image with System.Drawing into 8-bit rows, BGR or RGB, top row first; rowStride 0: unpadded
		/// </summary>
		static unsafe int ReadImage(string fileName, int rowStride, bool bgr, PBuffer image, long offset)
		{
			try
			{
				using (Bitmap bm = new Bitmap(fileName))
				{
					int w = bm.Width, h = bm.Height;
					BitmapData d = bm.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
					for (int y = 0; y < h; y++)
					{
						byte* s = (byte*)d.Scan0 + (long)y * d.Stride, o = Ptr(image, offset + (long)y * (rowStride > 0 ? rowStride : 3 * w));
						for (int x = 0; x < 3 * w; x += 3)
						{
							o[x] = s[bgr ? x : x + 2];
							o[x + 1] = s[x + 1];
							o[x + 2] = s[bgr ? x + 2 : x];
						}
					}
					bm.UnlockBits(d);
					return 0;
				}
			}
			catch (Exception)
			{
				return Failed;
			}
		}

		/// <summary>
		/// A 24-bit bitmap from a BGR (or gray) buffer of 8 or 16 bits, rows of rowStride samples
		/// </summary>
		static unsafe Bitmap ToBitmap(int w, int h, int rowStride, int spp, int bps, PBuffer image)
		{
			Bitmap bm = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			BitmapData d = bm.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			byte* p = Ptr(image);
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					for (int c = 0; c < 3; c++)
						SetSample((byte*)d.Scan0 + (long)y * d.Stride, 3 * x + c, 8, GetSample(p, (long)y * rowStride + x * spp + (spp < 3 ? 0 : c), bps));
			bm.UnlockBits(d);
			return bm;
		}
	}
}
