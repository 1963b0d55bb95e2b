// Stand-in for the native engine ("PMLib"): InteropPM is the P/Invoke face of that engine, which is
// not to be had. These managed functions keep the native signatures and return codes (>= 0 success,
// < 0 error, -4 out of memory) and do the work in plain C#, handing on to System.Drawing,
// BitMiracle.LibTiff.NET and MetadataExtractor where they do it. See README.md.
using System;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		/// <summary>
		/// Return code of the engine when it runs out of memory
		/// </summary>
		public const int OutOfMemory = -4;

		/// <summary>
		/// Return code of a failed or refused call
		/// </summary>
		public const int Failed = -1;

		/// <summary>
		/// Pointer to the byte at offset in the buffer
		/// </summary>
		internal static unsafe byte* Ptr(PBuffer buffer, long offset = 0)
		{
			return (byte*)buffer.Address.ToPointer() + offset;
		}

		/// <summary>
		/// Reads sample index i of an 8 or 16 bit buffer as a value in [0, 1]
		/// </summary>
		internal static unsafe float GetSample(byte* data, long i, int bps)
		{
			return bps == 16 ? ((ushort*)data)[i] / 65535f : data[i] / 255f;
		}

		/// <summary>
		/// Writes a value in [0, 1] as sample index i of an 8 or 16 bit buffer
		/// </summary>
		internal static unsafe void SetSample(byte* data, long i, int bps, float v)
		{
			v = v < 0 ? 0 : (v > 1 ? 1 : v);
			if (bps == 16)
				((ushort*)data)[i] = (ushort)(v * 65535f + 0.5f);
			else
				data[i] = (byte)(v * 255f + 0.5f);
		}

		/// <summary>
		/// Decodes one RGBE pixel into linear RGB
		/// </summary>
		internal static unsafe void FromRgbe(byte* p, out float r, out float g, out float b)
		{
			if (p[3] == 0)
			{
				r = g = b = 0;
				return;
			}
			float f = (float)Math.Pow(2, p[3] - 136);
			r = (p[0] + 0.5f) * f;
			g = (p[1] + 0.5f) * f;
			b = (p[2] + 0.5f) * f;
		}

		/// <summary>
		/// Encodes linear RGB into one RGBE pixel
		/// </summary>
		internal static unsafe void ToRgbe(float r, float g, float b, byte* p)
		{
			float v = Math.Max(r, Math.Max(g, b));
			if (v < 1e-32f)
			{
				p[0] = p[1] = p[2] = p[3] = 0;
				return;
			}
			int e = (int)Math.Ceiling(Math.Log(v, 2) + 1e-7);
			float f = (float)Math.Pow(2, -e) * 256f;
			if (v * f >= 256f)
			{
				e++;
				f /= 2;
			}
			p[0] = (byte)Math.Max(0f, Math.Min(255f, r * f));
			p[1] = (byte)Math.Max(0f, Math.Min(255f, g * f));
			p[2] = (byte)Math.Max(0f, Math.Min(255f, b * f));
			p[3] = (byte)(e + 128);
		}

		/// <summary>
		/// Luminance of linear RGB
		/// </summary>
		internal static float Luminance(float r, float g, float b)
		{
			return 0.2126f * r + 0.7152f * g + 0.0722f * b;
		}

		/// <summary>
		/// Colour management of the display device: there is no display here
		/// </summary>
		public static class Cms
		{
			public struct DISPLAY_DEVICE
			{
				public int cb;
			}

			public static int CreateDC(string driver, string device, int output, int initData)
			{
				return 0;
			}

			public static int SetICMMode(int hdc, int mode)
			{
				return 0;
			}

			public static unsafe int GetProfileForDC(int hdc, int* length, byte* profileName)
			{
				return 0;
			}
		}
	}
}
