/*
 * Exposes HDR processing options as typed properties over the inherited XmpSettings property bag,
 * each reading and writing a fixed key. The XMP lifecycle overrides do nothing: setting params,
 * loading, saving, defaults and sticky calls leave the bag unchanged. LoadXmpParams and GetCopy
 * return null, and DetermineFileMethod returns -1. Values therefore reach this object only through
 * the property setters or the base class.
 */
using System;
using System.Drawing.Design;
using System.Xml.Schema;

using System.Windows.Forms;

using Quarevel.Misc;

namespace AldeFen.Processing.Settings
{
	public class HdrSettings : XmpSettings
	{
		public HdrSettings() : base()
		{
		}

        public override void SetParams(Object[] tmParams)
		{
		}

		public override float[] LoadXmpParams(string xmpFileName)
		{
			return null;
		}

        public override void SaveXmpParams(string xmpFileName)
		{
		}

        public override void SetDefault()
		{
		}

        public override void SetSticky()
		{
		}
        
        /// <summary>
        /// Returns -1 for every file name, whereas LoadingSettings returns 0.
        /// </summary>
        public override int DetermineFileMethod(string xmpFileName)
        {
            return -1;
        }
			
		public override XmpSettings GetCopy()
		{
			return null;
		}
		
		// Properties

		public ECurveType CurveType
		{
			// Enum properties are stored as ints. CurveType and CurveTypeInt share the "CurveType"
			// key, so each sees changes made through the other.
			get{return (ECurveType)this.GetPropertyInt("CurveType");}
			set{this["CurveType"] = (int)value;}
		}
		public int CurveTypeInt
		{
			get{return GetPropertyInt("CurveType");}
			set{this["CurveType"] = value;}
		}
		public EGhostingType GhostingType
		{
			get{return (EGhostingType)this.GetPropertyInt("Ghosting");}
			set{this["Ghosting"] = (int)value;}
		}
		public EGhostingDetection GhostingDetection
		{
			// Stored under "GhostingStrength", a key separate from the one DeghostingStrength
			// uses.
			get{return (EGhostingDetection)this.GetPropertyInt("GhostingStrength");}
			set{this["GhostingStrength"] = (int)value;}
		}

		public bool DeghostingEnabled
		{
			get{return GetPropertyBool("DeghostingEnabled");}
			set{this["DeghostingEnabled"] = value;}
		}

		public int DeghostingStrength
		{
			get{return GetPropertyInt("DeghostingStrength");}
			set{this["DeghostingStrength"] = value;}
		}

		public float DeghostingBaseExposure
		{
			get{return GetPropertyFloat("DeghostingBaseExposure");}
			set{this["DeghostingBaseExposure"] = value;}
		}

		public int OutputColorSpace
		{
			get{return GetPropertyInt("OutputColorSpace");}
			set{this["OutputColorSpace"] = value;}
		}

		public int ColorTemperature
		{
			get{return GetPropertyInt("ColorTemperature");}
			set{this["ColorTemperature"] = value;}
		}
		
		public bool StripByStrip
		{
			get{return GetPropertyBool("StripByStrip");}
			set{this["StripByStrip"] = value;}
		}
		public float DefaultEV
		{
			get{return GetPropertyFloat("DefaultEV");}
			set{this["DefaultEV"] = value;}
		}
		public int ForceEvSpacing
		{
			get{return GetPropertyInt("ForceEvSpacing");}
			set{this["ForceEvSpacing"] = value;}
		}

		public bool ReduceChromaticAberrations
		{
			// Stored under the key "ReduceCA".
			get{return GetPropertyBool("ReduceCA");}
			set{this["ReduceCA"] = value;}
		}

		public ENoiseReductionType ReduceNoise
		{
			get{return (ENoiseReductionType)this.GetPropertyInt("ReduceNoise");}
			set{this["ReduceNoise"] = (int)value;}
		}

		public int NoiseReductionStrength
		{
			get{return GetPropertyInt("NoiseReductionStrength");}
			set{this["NoiseReductionStrength"] = value;}
		}

		public bool SaveAlignedOutput
		{
			// Stored under the key "PropertySaveAlignedOutput", not the property name.
			get{return GetPropertyBool("PropertySaveAlignedOutput");}
			set{this["PropertySaveAlignedOutput"] = value;}
		}
			
		public bool AutoLensCorrection
		{
			get{return GetPropertyBool("AutoLensCorrection");}
			set{this["AutoLensCorrection"] = value;}
		}
	}
}
