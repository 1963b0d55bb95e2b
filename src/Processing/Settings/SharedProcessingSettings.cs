/*
 * Holds the color and blending adjustments shared by tone-mapping and blending settings, and
 * converts them to and from a flat float parameter array. Global saturation, brightness and
 * temperature and the four blend values live in the base class's keyed store and raise the
 * settings-changed event when set. Per-color values live in a private dictionary of three-element
 * arrays and raise nothing. The color name DefaultSettings routes reads and writes to the global
 * values, so the generic get and set methods cover both stores. Copying, comparing and applying
 * walk every color and setting index through those two methods, and the parameter methods place
 * the globals by checking whether the instance is a ToneMappingSettings or a BlendingSettings.
 */
using System;
using System.Collections.Generic;
using Quarevel.Misc;

namespace AldeFen.Processing.Settings
{
    public class SharedProcessingSettings: XmpSettings
    {
        #region Public Constants
        #endregion

        #region Public Enums
        /// <summary>
        /// Each value is both the slot in a color's three-element array and the block number in the
        /// parameter layout, so reordering the members moves data in both places.
        /// </summary>
        public enum ESettingColorIndex
        {
            Saturation = 0,
            Temperature = 1,
            Brightness = 2
        }
        #endregion

        #region Private Constants
        /// <summary>
        /// Computed once at type initialization; the loops cast 0 to count-1 to the enum, so they
        /// reach each member only when the members are numbered from 0 without gaps.
        /// </summary>
        private static int TotalNumberOfColors = Enum.GetValues(typeof(ESettingsColorNames)).Length;
        private static int NumberOfSettingsPerColor = Enum.GetValues(typeof(ESettingColorIndex)).Length;
        /// <summary>
        /// Custom color values start at slot 20 of the parameter array, with one block of 10 slots
        /// per setting index. The block for index i covers 20 + 10*i + j for color j from 1 up.
        /// </summary>
        private const int CustomColorParamStartIndex = 20;
        private const int CustomColorParamStepBetweenColors = 10;
        private const int NumberOfParamsPerCustomColor = 3;
        #endregion

        #region Private Fields
        /// <summary>
        /// Colors with no entry read as 0. The 30 is only an initial capacity, not a limit.
        /// </summary>
        private Dictionary<ESettingsColorNames, float[]> singleColors = new Dictionary<ESettingsColorNames, float[]>(30);
        #endregion

        #region Constructors
        public SharedProcessingSettings(XmpSettings baseSettings)
            : base (baseSettings)
        { }

        public SharedProcessingSettings()
        {}

        #endregion

        #region Event Handlers
        #endregion

        #region Public Properties
        /// <summary>
        /// Values are read back with Convert.ToSingle, so a stored null reads as 0 and any
        /// convertible stored type is accepted.
        /// </summary>
        public float GlobalSaturation { get { return Convert.ToSingle(this["GlobalSaturation"]); } set { this["GlobalSaturation"] = value; FireSettingsChangedEvent(); } }
        public float GlobalBrightness { get { return Convert.ToSingle(this["GlobalBrightness"]); } set { this["GlobalBrightness"] = value; FireSettingsChangedEvent(); } }
        public float GlobalTemperature { get { return Convert.ToSingle(this["GlobalTemperature"]); } set { this["GlobalTemperature"] = value; FireSettingsChangedEvent(); } }

        public float BlendOpacity { get { return Convert.ToSingle(this["BlendOpacity"]); } set { this["BlendOpacity"] = value; FireSettingsChangedEvent(); } }
        public float BlendRelativeEV { get { return Convert.ToSingle(this["BlendRelativeEV"]); } set { this["BlendRelativeEV"] = value; FireSettingsChangedEvent(); } }
        public float BlendSelectionsCount { get { return Convert.ToSingle(this["BlendSelectionsCount"]); } set { this["BlendSelectionsCount"] = value; FireSettingsChangedEvent(); } }
        /// <summary>
        /// The stored key is "BlendCustomPhoto", not the property name, so direct indexer access
        /// must use that key.
        /// </summary>
        public float BlendWithCustomPhoto { get { return Convert.ToSingle(this["BlendCustomPhoto"]); } set { this["BlendCustomPhoto"] = value; FireSettingsChangedEvent(); } }
        #endregion

        #region Public Methods

        /// <summary>
        /// DefaultSettings maps Saturation and Brightness to the matching global and any other
        /// index to GlobalTemperature. For other colors, a missing entry, a null array or an index
        /// past its end all return 0 instead of throwing.
        /// </summary>
        public float GetGivenColorSettingAtIndex(ESettingsColorNames givenColor, ESettingColorIndex settingColorIndex)
        {
            if (givenColor == ESettingsColorNames.DefaultSettings)
            {
                return settingColorIndex == ESettingColorIndex.Saturation ? GlobalSaturation : (settingColorIndex == ESettingColorIndex.Brightness ? GlobalBrightness : GlobalTemperature);
            }

            return (singleColors.ContainsKey(givenColor) && singleColors[givenColor] != null && (int)settingColorIndex < singleColors[givenColor].Length) ? singleColors[givenColor][(int)settingColorIndex] : 0.0f;
        }

        public float GetGivenColorSaturation(ESettingsColorNames givenColor)
        {
            return GetGivenColorSettingAtIndex(givenColor, ESettingColorIndex.Saturation);
        }

        public float GetGivenColorBrightness(ESettingsColorNames givenColor)
        {
            return GetGivenColorSettingAtIndex(givenColor, ESettingColorIndex.Brightness);
        }

        public float GetGivenColorTemperature(ESettingsColorNames givenColor)
        {
            return GetGivenColorSettingAtIndex(givenColor, ESettingColorIndex.Temperature);
        }

        /// <summary>
        /// Only the DefaultSettings path goes through the global property setters and so fires the
        /// settings-changed event. Per-color writes change the dictionary silently.
        /// </summary>
        public void SetGivenColorSettingAtIndex(ESettingsColorNames givenColor, ESettingColorIndex settingColorIndex, float colorValue)
        {
            if (givenColor == ESettingsColorNames.DefaultSettings)
            {
                if (settingColorIndex == ESettingColorIndex.Saturation) GlobalSaturation = colorValue;
                else if (settingColorIndex == ESettingColorIndex.Brightness) GlobalBrightness = colorValue;
                else GlobalTemperature = colorValue;
            }
            else
            {
                // A missing or null entry gets a fresh array of three zeros before the write, so
                // setting one value of a new color leaves its other two at 0.
                if (!singleColors.ContainsKey(givenColor) || singleColors[givenColor] == null || (int)settingColorIndex > singleColors[givenColor].Length)
                {
                    singleColors[givenColor] = new float[NumberOfParamsPerCustomColor];
                }
                singleColors[givenColor][(int)settingColorIndex] = colorValue;
            }
        }

        public void SetGivenColorSaturation(ESettingsColorNames givenColor, float colorValue)
        {
            SetGivenColorSettingAtIndex(givenColor, ESettingColorIndex.Saturation, colorValue);
        }

        public void SetGivenColorBrightness(ESettingsColorNames givenColor, float colorValue)
        {
            SetGivenColorSettingAtIndex(givenColor, ESettingColorIndex.Brightness, colorValue);
        }

        public void SetGivenColorTemperature(ESettingsColorNames givenColor, float colorValue)
        {
            SetGivenColorSettingAtIndex(givenColor, ESettingColorIndex.Temperature, colorValue);
        }

    /// <summary>
    /// The copy is always a SharedProcessingSettings, and receives base, color and blending values
    /// from this instance.
    /// </summary>
    public override XmpSettings GetCopy()
    {
        SharedProcessingSettings newSetting = new SharedProcessingSettings();
        newSetting.ApplySettings(this);
        newSetting.ApplyColorSettings(this);
        return newSetting;
    }

        /// <summary>
        /// Global values take part only through whichever color index casts to DefaultSettings.
        /// Base-class values set by ApplySettings are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            SharedProcessingSettings otherSettings = obj as SharedProcessingSettings;
            if (otherSettings == null) return false;
            if (BlendOpacity != otherSettings.BlendOpacity || BlendRelativeEV != otherSettings.BlendRelativeEV || BlendWithCustomPhoto != otherSettings.BlendWithCustomPhoto || BlendSelectionsCount != otherSettings.BlendSelectionsCount) return false;

            // Compares every setting index of every color through the getter, so an absent entry
            // and an explicit 0 count as equal.
            for (int i = 0; i < NumberOfSettingsPerColor; i++)
            {
                ESettingColorIndex colorIndex = (ESettingColorIndex)i;
                for (int j = 0; j < TotalNumberOfColors; j++)
                {
                    ESettingsColorNames colorName = (ESettingsColorNames)j;
                    if (otherSettings.GetGivenColorSettingAtIndex(colorName, colorIndex) != GetGivenColorSettingAtIndex(colorName, colorIndex)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks colors in enum order and returns the first one with any of its three values
        /// differing. Example: if only the second color's brightness differs, that color is
        /// returned.
        /// </summary>
        public static ESettingsColorNames GetFirstDifferentColor(SharedProcessingSettings oldSetting, SharedProcessingSettings newSetting)
        {
            for (int j = 0; j < TotalNumberOfColors; j++)
            {
                ESettingsColorNames colorName = (ESettingsColorNames)j;
                for (int i = 0; i < NumberOfSettingsPerColor; i++)
                {
                    ESettingColorIndex colorIndex = (ESettingColorIndex)i;
                    if (oldSetting.GetGivenColorSettingAtIndex(colorName, colorIndex) != newSetting.GetGivenColorSettingAtIndex(colorName, colorIndex))
                    {
                        return colorName;
                    }
                }
            }
            // Reached when nothing differs. A difference found only in DefaultSettings values also
            // returns DefaultSettings, so callers cannot tell the two apart.
            return ESettingsColorNames.DefaultSettings;
        }

        /// <summary>
        /// Returns a new instance with only the color values copied; blend values keep whatever the
        /// parameterless constructor leaves.
        /// </summary>
        public SharedProcessingSettings GetColorSettings()
        {
            SharedProcessingSettings retSettings = new SharedProcessingSettings();
            retSettings.ApplyColorSettings(this);
            return retSettings;
        }

        public SharedProcessingSettings GetBlendingSettings()
        {
            SharedProcessingSettings retSettings = new SharedProcessingSettings();
            retSettings.ApplyBlendingSettings(this);
            return retSettings;
        }

        /// <summary>
        /// A null argument is a no-op. Each global written here fires the settings-changed event
        /// once.
        /// </summary>
        public void ApplyColorSettings(SharedProcessingSettings settings2Apply)
        {
            if (settings2Apply == null) return;          
            for (int i = 0; i < NumberOfSettingsPerColor; i++)
            {
                ESettingColorIndex colorIndex = (ESettingColorIndex)i;
                for (int j = 0; j < TotalNumberOfColors; j++)
                {
                    ESettingsColorNames colorName = (ESettingsColorNames)j;
                    SetGivenColorSettingAtIndex(colorName, colorIndex, settings2Apply.GetGivenColorSettingAtIndex(colorName, colorIndex));
                }
            }

        }

        /// <summary>
        /// Each of the four assignments fires its own settings-changed event.
        /// </summary>
        private void ApplyBlendingSettings(SharedProcessingSettings settings2Apply)
        {
            if (settings2Apply == null) return;
            BlendOpacity = settings2Apply.BlendOpacity;
            BlendRelativeEV = settings2Apply.BlendRelativeEV;
            BlendWithCustomPhoto = settings2Apply.BlendWithCustomPhoto;
            BlendSelectionsCount = settings2Apply.BlendSelectionsCount;
        }

        /// <summary>
        /// The base values are applied first. When the argument is not a SharedProcessingSettings,
        /// the casts give null and both helpers return without changes.
        /// </summary>
        public override void ApplySettings(XmpSettings settings2Apply)
        {
            base.ApplySettings(settings2Apply);
            ApplyColorSettings(settings2Apply as SharedProcessingSettings);
            ApplyBlendingSettings(settings2Apply as SharedProcessingSettings);
        }


        public override void SaveXmpParams(string xmpFileName)
        {
        }

        public override void SetSticky()
        {
        }

        /// <summary>
        /// The per-color dictionary is not cleared here; only the globals and the blend values are
        /// reset.
        /// </summary>
        public override void SetDefault()
        {
            float brightness = 0, saturation = 0, temperature = 0;
            // Only the Details tone-mapping method takes its globals from a freshly defaulted
            // ToneMappingSettings. Every other method gets 0 for all three.
            if (MethodNumber == (int)EToneMappingMethod.Details)
            {
                ToneMappingSettings def = new ToneMappingSettings(EToneMappingMethod.Details);
                def.SetDefault();
                brightness = def.GlobalBrightness;
                saturation = def.GlobalSaturation;
                temperature = def.GlobalTemperature;
            }

            GlobalBrightness = brightness;
            GlobalSaturation = saturation;
            GlobalTemperature = temperature;

            BlendOpacity = 0;
            BlendRelativeEV = 0;
            BlendSelectionsCount = 0;
            BlendWithCustomPhoto = 0;
        }

        #region Parameter array serializing
       
        /// <summary>
        /// Reads the flat layout written by GetParams. The array needs at least 56 entries or
        /// indexing throws. Globals are read only when this instance is a ToneMappingSettings or a
        /// BlendingSettings.
        /// </summary>
        public void SetParams(float[] tmParams)
        {

            // Temperature is always at slot 12, while the saturation and brightness slots depend
            // on the method. A tone-mapping method not listed below leaves both unchanged.
            ToneMappingSettings setting = this as ToneMappingSettings;
            if (setting != null)
            {
                GlobalTemperature = tmParams[12];
                if (setting.Method == EToneMappingMethod.Details)
                {
                    GlobalSaturation = tmParams[2];
                    GlobalBrightness = tmParams[8];
                }
                else if (setting.Method == EToneMappingMethod.Exposure || setting.Method == EToneMappingMethod.FlexToneHDR)
                {
                    GlobalSaturation = tmParams[13];
                    GlobalBrightness = tmParams[8];
                }
                else if (setting.Method == EToneMappingMethod.Natural)
                {
                    GlobalSaturation = tmParams[13];
                    GlobalBrightness = tmParams[0];
                }
            }
            else
            {
                BlendingSettings blendingSettings = this as BlendingSettings;
                if (blendingSettings != null)
                {
                    if (blendingSettings.BlendingType == EBlendingType.Realistic || blendingSettings.BlendingType == EBlendingType.RealEstate)
                    {
                        GlobalBrightness = tmParams[6];
                        GlobalSaturation = tmParams[3];
                        GlobalTemperature = tmParams[12];
                    }
                    else if (blendingSettings.BlendingType == EBlendingType.Vivid)
                    {
                        GlobalSaturation = tmParams[1];
                        GlobalBrightness = tmParams[6];
                        GlobalTemperature = tmParams[12];
                    }
                    else 
                    {
                        GlobalSaturation = tmParams[13];
                        GlobalBrightness = tmParams[6];
                        GlobalTemperature = tmParams[12];
                    }
                }
            }

            // Slot 54 is skipped; BlendSelectionsCount lives at 55.
            BlendOpacity = tmParams[51];
            BlendRelativeEV = tmParams[52];
            BlendWithCustomPhoto = tmParams[53];
            BlendSelectionsCount = tmParams[55];

            // Color index 0 is skipped, so the value for color j and setting i sits at 20 + 10*i +
            // j. Example: Temperature (1) of color 3 is at slot 20 + 10 + 3 = 33. The blocks stay
            // clear of each other and of slot 51 only while TotalNumberOfColors is at most 11.
            int paramStartId = CustomColorParamStartIndex;
            for (int i = 0; i < NumberOfSettingsPerColor; i++)
            {
                ESettingColorIndex colorIndex = (ESettingColorIndex)i;
                for (int j = 1; j < TotalNumberOfColors; j++)
                {
                    ESettingsColorNames colorName = (ESettingsColorNames)j;
                    SetGivenColorSettingAtIndex(colorName, colorIndex, tmParams[paramStartId + j]);
                }
                paramStartId += CustomColorParamStepBetweenColors;
            }
        }

        /// <summary>
        /// The (float) cast unboxes, so every element must be a boxed float. A boxed double or int
        /// throws InvalidCastException, and a null element throws NullReferenceException.
        /// </summary>
        public override void SetParams(Object[] tmParamsO)
        {
            float[] tmParams = new float[tmParamsO.Length];
            for (int i = 0; i < tmParamsO.Length; i++) tmParams[i] = (float)tmParamsO[i];
            SetParams(tmParams);
        }

        /// <summary>
        /// Mirrors SetParams slot for slot, so a GetParams then SetParams round trip on the same
        /// subtype and method restores the same values.
        /// </summary>
        public override float[] GetParams()
        {
            // Slots that no branch writes stay 0, including the global slots when this instance is
            // neither subtype.
            float[] tmParams = new float[60];

            ToneMappingSettings setting = this as ToneMappingSettings;
            if (setting != null)
            {
                tmParams[12] = GlobalTemperature;
                if (setting.Method == EToneMappingMethod.Details)
                {
                    tmParams[2] = GlobalSaturation;
                    tmParams[8] = GlobalBrightness;
                }
                else if (setting.Method == EToneMappingMethod.Exposure || setting.Method == EToneMappingMethod.FlexToneHDR)
                {
                    tmParams[13] = GlobalSaturation;
                    tmParams[8] = GlobalBrightness;
                }
                else if (setting.Method == EToneMappingMethod.Natural)
                {
                    tmParams[13] = GlobalSaturation;
                    tmParams[0] = GlobalBrightness;
                }
            }
            else
            {
                BlendingSettings blendingSettings = this as BlendingSettings;
                if (blendingSettings != null)
                {
                    if (blendingSettings.BlendingType == EBlendingType.Realistic || blendingSettings.BlendingType == EBlendingType.RealEstate)
                    {
                        tmParams[6] = GlobalBrightness;
                        tmParams[3] = GlobalSaturation;
                        tmParams[12] = GlobalTemperature;
                    }
                    else if (blendingSettings.BlendingType == EBlendingType.Vivid)
                    {
                        tmParams[1] = GlobalSaturation;
                        tmParams[6] = GlobalBrightness;
                        tmParams[12] = GlobalTemperature;
                    }
                    else 
                    {
                        tmParams[13] = GlobalSaturation;
                        tmParams[6] = GlobalBrightness;
                        tmParams[12] = GlobalTemperature;
                    }
                }
            }
            tmParams[51] = BlendOpacity;
            tmParams[52] = BlendRelativeEV;
            tmParams[53] = BlendWithCustomPhoto;
            tmParams[55] = BlendSelectionsCount;

            // Same layout as in SetParams: color j for setting i goes to 20 + 10*i + j, starting
            // from j = 1.
            int paramStartId = CustomColorParamStartIndex;
            for (int i = 0; i < NumberOfSettingsPerColor; i++)
            {
                ESettingColorIndex colorIndex = (ESettingColorIndex)i;
                for (int j = 1; j < TotalNumberOfColors; j++)
                {
                    ESettingsColorNames colorName = (ESettingsColorNames)j;
                    tmParams[paramStartId + j] = GetGivenColorSettingAtIndex(colorName, colorIndex);
                }
                paramStartId += CustomColorParamStepBetweenColors;
            }

            return tmParams;
        }


        #endregion // Parameter array serializing

        #endregion // Public Methods

        #region Protected Methods
        #endregion

        #region Private Methods
        #endregion

    }
}
