using Quarevel.Misc.Exceptions;

namespace AldeFen.Utils
{
	/// <summary>
	/// Look-up tables computed once and shared
	/// </summary>
	public class PreCalculated
	{
		private static readonly PreCalculated instance = new PreCalculated();
		private readonly object sync = new object();
		private float[] expLut;

		private PreCalculated()
		{
		}

		/// <summary>
		/// The single instance
		/// </summary>
		public static PreCalculated Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// The 256-entry exponential table of the tone mappers (InteropWrapper.GetExpLut), computed on first use
		/// </summary>
		public float[] GetExpLut()
		{
			// Only one thread computes the table. It is stored only after the native call
			// succeeds, so a failure throws and the next call tries again.
			lock (sync)
			{
				if (expLut == null)
				{
					float[] lut = new float[256];
					int ret = InteropWrapper.GetExpLut(lut);
					if (ret < 0)
						throw new ProcessException(ret);
					expLut = lut;
				}
				// The same array goes to every caller, so writing to it changes it for all of
				// them.
				return expLut;
			}
		}
	}
}
