// Stand-in for the native engine (PMLib): Xmp group of InteropPM.
// Settings are kept as <pm:Settings pm:Method="m" pm:Params="p0 ... p59"/> inside an rdf:Description of an XMP packet;
// a preset file is one such packet. The parameters' meanings are listed in InteropPM.ToneMapping.cs.
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		/// <summary>
		/// One settings block: the method and the parameters
		/// </summary>
		private static readonly Regex SettingsBlock = new Regex("<pm:Settings pm:Method=\"(\\d+)\" pm:Params=\"([^\"]*)\"");

		/// <summary>
		/// Names of the methods by number
		/// </summary>
		private static readonly string[] MethodNames = { "", "Details Enhancer", "Tone Compressor", "Contrast Optimizer", "Tone Balancer", "Exposure", "FlexTone HDR", "Natural", "", "",
			"Fusion Natural", "Fusion Adjust", "Fusion Intensive", "Fusion 2 Images", "Fusion Realistic", "Fusion Real Estate", "Fusion Vivid", "Normal", "Normal NB", "Normal Output Only", "White Balance Only", "White Balance NB" };

		/// <summary>
		/// The settings packet, with the lens when hasLens: its length, copied into outBuffer when given
		/// </summary>
		public static int EmbedXmp(int mode, int method, float[] xmpParams, int hasLens, byte[] lensInfo, byte[] outBuffer)
		{
			string lens = hasLens != 0 && lensInfo != null ? Encoding.ASCII.GetString(lensInfo).Split('\0')[0].Trim() : "";
			byte[] packet = Packet(XmpBlock(method, xmpParams, lens));
			if (outBuffer == null)
				return packet.Length;
			if (outBuffer.Length < packet.Length)
				return Failed;
			packet.CopyTo(outBuffer, 0);
			return packet.Length;
		}

		/// <summary>
		/// Reads the settings of the method from a packet: its name and params; returns the method
		/// </summary>
		public static int GetSettingsFromXmp(int method, int xmpLength, byte[] xmpData, byte[] methodName, float[] xmpParams)
		{
			int found = FindSettings(Encoding.UTF8.GetString(xmpData, 0, Math.Min(xmpLength, xmpData.Length)), method, xmpParams);
			if (found > 0 && methodName != null)
			{
				byte[] name = Encoding.ASCII.GetBytes(found < MethodNames.Length ? MethodNames[found] : "");
				Array.Clear(methodName, 0, methodName.Length);
				Array.Copy(name, methodName, Math.Min(name.Length, methodName.Length - 1));
			}
			return found;
		}

		/// <summary>
		/// Adds a settings block before the packet's rdf:RDF end: its length when xmpBuffer is null, else the new length
		/// </summary>
		public static int InsertXmp(int section, int method, float[] xmpParams, int xmpLength, int extraLength, byte[] xmpBuffer)
		{
			byte[] block = Encoding.UTF8.GetBytes(XmpBlock(method, xmpParams, ""));
			if (xmpBuffer == null)
				return block.Length;
			// the new block goes before the end of the RDF; ASCII keeps byte positions
			int at = Encoding.ASCII.GetString(xmpBuffer, 0, xmpLength).LastIndexOf("</rdf:RDF>", StringComparison.Ordinal);
			if (at < 0 || extraLength < block.Length || xmpBuffer.Length < xmpLength + block.Length)
				return Failed;
			Array.Copy(xmpBuffer, at, xmpBuffer, at + block.Length, xmpLength - at);
			block.CopyTo(xmpBuffer, at);
			return xmpLength + block.Length;
		}

		/// <summary>
		/// Reads a preset file: its method with method -1, else the params when the method matches
		/// </summary>
		public static int ParseXmp(string xmpFileName, int method, float[] xmpParams)
		{
			try
			{
				return FindSettings(File.ReadAllText(xmpFileName, Encoding.UTF8), method, xmpParams);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return Failed;
			}
		}

		/// <summary>
		/// Number of settings blocks in a packet
		/// </summary>
		public static int pmsettings_occurences_in_xmp(int xmpLength, byte[] xmpData)
		{
			return SettingsBlock.Matches(Encoding.UTF8.GetString(xmpData, 0, Math.Min(xmpLength, xmpData.Length))).Count;
		}

		/// <summary>
		/// Default params of a method
		/// </summary>
		public static int SetDefaultXmp(int method, float[] xmpParams)
		{
			Array.Clear(xmpParams, 0, xmpParams.Length);
			if (method < 1 || method >= MethodNames.Length)
				return Failed;
			if (method < (int)EBlendingType.NaturalBlending)
			{
				// strength, white clip %, lighting smoothness, gamma
				xmpParams[0] = method == (int)EToneMappingMethod.Details ? 70 : (method <= (int)EToneMappingMethod.ToneBalancer ? 50 : 0);
				xmpParams[3] = 0.25f;
				xmpParams[5] = 5;
				xmpParams[6] = 1;
			}
			else if (method == (int)EBlendingType.Adjust || method == (int)EBlendingType.Intensive || method == (int)EBlendingType.Realistic)
				xmpParams[0] = 5;
			if (method == (int)EBlendingType.Intensive)
				xmpParams[2] = 70;
			if (method == (int)EBlendingType.TwoImages)
				xmpParams[1] = 1;
			if (method == (int)EBlendingType.Realistic)
			{
				xmpParams[9] = 5;
				xmpParams[10] = 10;
			}
			return method;
		}

		/// <summary>
		/// Writes a preset file
		/// </summary>
		public static int WriteXmp(string xmpFileName, int method, float[] xmpParams)
		{
			try
			{
				File.WriteAllBytes(xmpFileName, MakeXmpPacket(method, xmpParams));
				return 0;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return Failed;
			}
		}

		/// <summary>
		/// The UTF-8 XMP packet holding the settings of a method
		/// </summary>
		internal static byte[] MakeXmpPacket(int method, float[] xmpParams)
		{
			return Packet(XmpBlock(method, xmpParams, ""));
		}

		/// <summary>
		/// A whole XMP packet around one rdf:Description
		/// </summary>
		private static byte[] Packet(string block)
		{
			return Encoding.UTF8.GetBytes("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n"
				+ block + "</rdf:RDF>\n</x:xmpmeta>\n<?xpacket end=\"w\"?>");
		}

		/// <summary>
		/// The rdf:Description of the settings, with the lens when there is one
		/// </summary>
		private static string XmpBlock(int method, float[] xmpParams, string lens)
		{
			StringBuilder sb = new StringBuilder("<rdf:Description rdf:about=\"\" xmlns:pm=\"http://ns.quarevel.com/pm/1.0/\"");
			if (lens.Length > 0)
				sb.Append(" xmlns:aux=\"http://ns.adobe.com/exif/1.0/aux/\" aux:Lens=\"").Append(SecurityElement.Escape(lens)).Append('"');
			sb.Append(">\n<pm:Settings pm:Method=\"").Append(method).Append("\" pm:Params=\"");
			for (int i = 0; i < 60; i++)
				sb.Append(i > 0 ? " " : "").Append((xmpParams != null && i < xmpParams.Length ? xmpParams[i] : 0).ToString("R", CultureInfo.InvariantCulture));
			return sb.Append("\"/>\n</rdf:Description>\n").ToString();
		}

		/// <summary>
		/// Reads the last settings block of the method (of any method when method &lt;= 0) into xmpParams when given;
		/// returns its method, ReturnCode.XMPNOMETHOD when only other methods' blocks are there, Failed when there is none
		/// </summary>
		private static int FindSettings(string xmp, int method, float[] xmpParams)
		{
			MatchCollection blocks = SettingsBlock.Matches(xmp);
			for (int b = blocks.Count - 1; b >= 0; b--)
			{
				int found = int.Parse(blocks[b].Groups[1].Value, CultureInfo.InvariantCulture);
				if (method > 0 && found != method)
					continue;
				string[] values = blocks[b].Groups[2].Value.Split(' ');
				for (int i = 0; xmpParams != null && i < xmpParams.Length && i < values.Length; i++)
					xmpParams[i] = float.Parse(values[i], CultureInfo.InvariantCulture);
				return found;
			}
			return blocks.Count > 0 ? (int)ReturnCode.XMPNOMETHOD : Failed;
		}
	}
}
