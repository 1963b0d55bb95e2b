using System;
using System.IO;
using System.Linq;

using Quarevel.Misc;
using Quarevel.Misc.Exceptions;

namespace AldeFen.Processing.Settings
{
	/// <summary>
	/// The settings of one tone mapping method. The methods ToneMapper runs (Details Enhancer, Tone Compressor,
	/// Contrast Optimizer, Tone Balancer) share the stand-in engine's layout of the 60-float parameter array:
	/// 0 strength, 1 contrast, 3/4 white/black clip %, 5 smoothing, 6 gamma, 8 brightness, 13 saturation (2 for the
	/// Details Enhancer), 15 360° panorama, 17/18 scaling floor/ceiling; temperature, colours and blending as
	/// SharedProcessingSettings places them.
	/// </summary>
	public class ToneMappingSettings : SharedProcessingSettings
	{
		#region Exposed XMP parameters
		public float Strength
		{
			get{return GetPropertyFloat("Strength");}
			set{this["Strength"] = value;}
		}

		public float Contrast
		{
			get{return GetPropertyFloat("Contrast");}
			set{this["Contrast"] = value;}
		}

		/// <summary>
		/// Tonal compression of the Tone Compressor: its strength
		/// </summary>
		public float Compression
		{
			get{return this.Strength;}
			set{this.Strength = value;}
		}

		public float WhiteClip
		{
			get{return GetPropertyFloat("WhiteClip");}
			set{this["WhiteClip"] = value;}
		}

		public float BlackClip
		{
			get{return GetPropertyFloat("BlackClip");}
			set{this["BlackClip"] = value;}
		}

		public float Smoothing
		{
			get{return GetPropertyFloat("Smoothing");}
			set{this["Smoothing"] = value;}
		}

		public float Gamma
		{
			get{return GetPropertyFloat("Gamma");}
			set{this["Gamma"] = value;}
		}

		/// <summary>
		/// Scaling floor the Tone Balancer computed, reused by its later runs
		/// </summary>
		public float ScalingFloor
		{
			get{return GetPropertyFloat("ScalingFloor");}
			set{this["ScalingFloor"] = value;}
		}

		/// <summary>
		/// Scaling ceiling the Tone Balancer computed, reused by its later runs
		/// </summary>
		public float ScalingCeil
		{
			get{return GetPropertyFloat("ScalingCeil");}
			set{this["ScalingCeil"] = value;}
		}

		public bool IsPano360
		{
			get{return GetPropertyBool("IsPano360");}
			set{this["IsPano360"] = value;}
		}
		#endregion

		/// <summary>
		/// Kind of HDR document the settings are used on
		/// </summary>
		public EHdrDocumentType DocumentType
		{
			get{return (EHdrDocumentType)GetPropertyInt("DocumentType");}
			set{this["DocumentType"] = (int)value;}
		}

		public override string StickyFileName
		{
			get
			{
				return Path.Combine(RegistryAccess.XmpSettingsStickyPath,
					string.Format("{0}{1}.{2}", LocalText.GetMethodName(this.Method).Replace(" ", ""), RegistryAccess.XmpSettingsSuffixSticky, QuarevelConstants.XmpDefaultExtension));
			}
		}

		#region Constructors
		/// <summary>
		/// Default constructor, no method set
		/// </summary>
		public ToneMappingSettings() : base()
		{
		}

		/// <summary>
		/// Default settings of a method
		/// </summary>
		/// <param name="method">Tone mapping method</param>
		public ToneMappingSettings(EToneMappingMethod method) : this()
		{
			this.Method = method;
			this.SetDefault();
		}
		#endregion Constructors

		#region XMP
		/// <summary>
		/// Gets the tone mapping method
		/// </summary>
		public EToneMappingMethod Method
		{
			get { return (EToneMappingMethod)MethodNumber; }
			set { MethodNumber = (int)value; }
		}

		/// <summary>
		/// Gets the tone mapping method number (the key ToneMapper.Method writes)
		/// </summary>
		public override int MethodNumber
		{
			get { return GetPropertyInt("Method"); }
			set { this["Method"] = value; }
		}

		/// <summary>
		/// True for the methods whose parameters this class names (those ToneMapper runs)
		/// </summary>
		private bool HasMethodParams
		{
			get { return Method >= EToneMappingMethod.Details && Method <= EToneMappingMethod.ToneBalancer; }
		}

		/// <summary>
		/// Initialises the settings from an array of xmp params
		/// </summary>
		/// <param name="tmParams">Array of 60 params</param>
		public new void SetParams(float[] tmParams)
		{
			lock(this)
			{
				this.allowFireSettingsChanged = false;

				base.SetParams(tmParams);

				if(HasMethodParams)
				{
					this.Strength = tmParams[0];
					this.Contrast = tmParams[1];
					this.WhiteClip = tmParams[3];
					this.BlackClip = tmParams[4];
					this.Smoothing = tmParams[5];
					this.Gamma = tmParams[6];
					if(Method != EToneMappingMethod.Details)
					{
						this.GlobalBrightness = tmParams[8];
						this.GlobalSaturation = tmParams[13];
					}
					this.IsPano360 = (tmParams[15] > 0.0);
					this.ScalingFloor = tmParams[17];
					this.ScalingCeil = tmParams[18];
				}

				this.allowFireSettingsChanged = true;
				this.FireSettingsChangedEvent();
			}
		}

		public override void SetParams(Object[] tmParamsO)
		{
			float[] tmParams = new float[tmParamsO.Length];
			for(int i=0; i < tmParamsO.Length; i++)
				tmParams[i] = Convert.ToSingle(tmParamsO[i]);
			this.SetParams(tmParams);
		}

		/// <summary>
		/// Gets the array of xmp param values
		/// </summary>
		/// <returns>Array of 60 params</returns>
		public override float[] GetParams()
		{
			float[] tmParams = base.GetParams();

			if(HasMethodParams)
			{
				tmParams[0] = this.Strength;
				tmParams[1] = this.Contrast;
				tmParams[3] = this.WhiteClip;
				tmParams[4] = this.BlackClip;
				tmParams[5] = this.Smoothing;
				tmParams[6] = this.Gamma;
				if(Method != EToneMappingMethod.Details)
				{
					tmParams[8] = this.GlobalBrightness;
					tmParams[13] = this.GlobalSaturation;
				}
				tmParams[15] = this.IsPano360 ? 1 : 0;
				tmParams[17] = this.ScalingFloor;
				tmParams[18] = this.ScalingCeil;
			}

			return tmParams;
		}

		/// <summary>
		/// Gets whether this equals another object: same method and same params
		/// </summary>
		public override bool Equals(object obj)
		{
			ToneMappingSettings tmSettings = obj as ToneMappingSettings;
			return tmSettings != null && tmSettings.Method == this.Method && tmSettings.GetParams().SequenceEqual(this.GetParams());
		}

		/// <summary>
		/// Sets the settings from an xmp file of the same method
		/// </summary>
		/// <param name="xmpFileName">The file name of the xmp file</param>
		/// <returns>The xmp file params</returns>
		public override float[] LoadXmpParams(string xmpFileName)
		{
			float[] tmParams = base.LoadXmpParams(xmpFileName);
			if(tmParams == null)
			{
				tmParams = InteropWrapper.GetXmpParams(xmpFileName, this.Method);
				XmpSettings.AddSettingsToCache(base.SettingsType, xmpFileName, tmParams, this.MethodNumber);
			}
			this.SetParams(tmParams);
			return tmParams;
		}

		/// <summary>
		/// Saves the settings into an xmp file
		/// </summary>
		/// <param name="xmpFileName">Xmp filename to save</param>
		public override void SaveXmpParams(string xmpFileName)
		{
			int rc = InteropPM.WriteXmp(xmpFileName, this.MethodNumber, GetParams());
			if(rc < 0)
				throw new QuarevelException("Couldn't save XMP params, rc=" + rc);
			XmpSettings.RemoveFromCache(xmpFileName);
		}

		/// <summary>
		/// Sets to the default from inside dll, no reading from files
		/// </summary>
		public override void SetDefault()
		{
			SetParams(InteropWrapper.GetDefaultXmpParams(this.MethodNumber, (int)this.DocumentType));
		}

		/// <summary>
		/// Sets the sticky xmp settings if it exists, else sets defaults
		/// </summary>
		public override void SetSticky()
		{
			try
			{
				this.SettingsType = ESettingsType.Sticky;
				this.LoadXmpParams(this.StickyFileName);
			}
			catch(Exception)
			{
				SetDefault();
			}
		}

		/// <summary>
		/// Save sticky xmp settings
		/// </summary>
		public override void SaveSticky()
		{
			try
			{
				this.SaveXmpParams(this.StickyFileName);
			}
			catch(Exception)
			{
				//silently ignore
			}
		}

		public override XmpSettings GetCopy()
		{
			ToneMappingSettings settings = new ToneMappingSettings();
			settings.ApplySettings(this);
			return settings;
		}
		#endregion XMP
	}
}
