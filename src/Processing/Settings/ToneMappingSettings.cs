using System;
using Quarevel.Misc;

namespace AldeFen.Processing.Settings
{
	/// <summary>
	/// The settings of one tone mapping method
	/// </summary>
	public class ToneMappingSettings : SharedProcessingSettings
	{
		public ToneMappingSettings()
		{
			throw new NotImplementedException("ToneMappingSettings: issue 5, tone mapping");
		}

		public ToneMappingSettings(EToneMappingMethod method)
		{
			throw new NotImplementedException("ToneMappingSettings: issue 5, tone mapping");
		}

		public EToneMappingMethod Method { get; set; }

		public EHdrDocumentType DocumentType { get; set; }

		public float Contrast { get; set; }

		public float Compression { get; set; }

		public float ScalingFloor { get; set; }

		public float ScalingCeil { get; set; }

		public bool IsPano360 { get; set; }
	}
}
