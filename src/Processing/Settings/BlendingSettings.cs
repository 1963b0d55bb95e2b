/*
 * Holds the settings of one blending method as a keyed property bag inherited from
 * SharedProcessingSettings, with typed properties that read and write named keys. The method
 * number is stored under the "BlendingType" key. It decides which slots of a flat float array
 * SetParams reads and GetParams fills. That array is the form exchanged with the native layer for
 * defaults, XMP loading and XMP writing. Constructors choose the starting values: native defaults,
 * a sticky file named after the method, a builtin preset file, or a copy. Loads go through the
 * shared XMP cache, and a save drops that file's cache entry.
 */
using System;
using System.Text;
using System.Collections;
using System.Drawing.Design;
using System.IO;
using System.Xml;
using System.Xml.Schema;

using System.Windows.Forms;

using Quarevel.Misc;
using Quarevel.Misc.Exceptions;


namespace AldeFen.Processing.Settings
{
	public class BlendingSettings : SharedProcessingSettings
	{
		/// <summary>
		/// Order must match EFusionAdjustBuiltinPreset, because the builtin constructor indexes
		/// this array with the enum value: Painterly5 = 3 picks "Painterly5.xmp" and
		/// MonochromeNatural = 2 picks "FusionBW.xmp".
		/// </summary>
		public static readonly string[] BuiltinPresetFilesAdjust = {	"FusionAdjusted.xmp", 
																		"Surreal2.xmp",
																		"FusionBW.xmp", 
																		"Painterly5.xmp",
																		"Soft4.xmp"};

		public static readonly string[] BuiltinPresetFilesAdjustShortList = {"FusionAdjusted.xmp"};

		/// <summary>
		/// Indexed by EFusionRealisticBuiltinPreset in the same way; Interior2 = 0 picks the only
		/// entry.
		/// </summary>
		public static readonly string[] BuiltinPresetFilesRealistic = {	"Interior2.xmp"};

		/// <summary>
		/// Each value is the index of its file in BuiltinPresetFilesAdjust, so a new preset needs
		/// an entry at the same position in both, or the constructor loads the wrong file or
		/// indexes past the end.
		/// </summary>
		public enum EFusionAdjustBuiltinPreset
		{
			FusionAdjusted          = 0,
			Surreal2 				= 1,
            MonochromeNatural		= 2,
			Painterly5 				= 3,
			Soft4 					= 4
		};

		public enum EFusionRealisticBuiltinPreset
		{
			Interior2   			= 0
		};

		
		#region Excposed XMP parameters
		/// <summary>
		/// Each property below keeps its value in the inherited bag under the quoted key. The
		/// quoted key, not the property name, is what SaveXmpParamsOld writes as the element name
		/// and what LoadXmpParamsOld looks up.
		/// </summary>
		public float AdjustAccentuation
		{
			get{return GetPropertyFloat("AdjustAccentuation");}
			set{this["AdjustAccentuation"] = value;}
		}

		public float AdjustBlendingPoint
		{
			get{return GetPropertyFloat("AdjustBlendingPoint");}
			set{this["AdjustBlendingPoint"] = value;}
		}

		public float AdjustShadows
		{
			get{return GetPropertyFloat("AdjustShadows");}
			set{this["AdjustShadows"] = value;}
		}

		/// <summary>
		/// Alias of GlobalSaturation, as are IntensiveColorSaturation and RealisticColorSaturation,
		/// so setting any one of the three changes all of them; the switches in SetParams and
		/// GetParams never assign it directly.
		/// </summary>
		public float AdjustColorSaturation
		{
			get{return this.GlobalSaturation;}
			set{this.GlobalSaturation = value;}
		}

		/// <summary>
		/// Stored under "AdjustWhite", not the property name; AdjustBlackClip likewise uses
		/// "AdjustBlack".
		/// </summary>
		public float AdjustWhiteClip
		{
			get{return GetPropertyFloat("AdjustWhite");}
			set{this["AdjustWhite"] = value;}
		}

		public float AdjustBlackClip
		{
			get{return GetPropertyFloat("AdjustBlack");}
			set{this["AdjustBlack"] = value;}
		}

		/// <summary>
		/// Alias of GlobalBrightness, shared with RealisticMidtone.
		/// </summary>
		public float AdjustMidtone
		{
			get{return this.GlobalBrightness;}
			set{this.GlobalBrightness = value;}
		}

		public float AdjustSharpness
		{
			get{return GetPropertyFloat("AdjustSharpness");}
			set{this["AdjustSharpness"] = value;}
		}

		/// <summary>
		/// Stored as "IsPano360" and used by both the Adjust and Realistic methods; in the param
		/// array it is slot 7, read as true for any value above zero.
		/// </summary>
		public bool AdjustIs360
		{
			get{return GetPropertyBool("IsPano360");}
			set{this["IsPano360"] = value;}
		}


		/// <summary>
		/// An int, so a value taken from the float param array is truncated: 70.9 becomes 70.
		/// </summary>
		public int IntensiveRadius
		{
			get{return GetPropertyInt("BlendingIntensiveRadius");}
			set{this["BlendingIntensiveRadius"] = value;}
		}

		public float IntensiveColorSaturation
		{
			get{return this.GlobalSaturation;}
			set{this.GlobalSaturation = value;}
		}
      
		public float IntensiveStrength
		{
			get{return GetPropertyFloat("BlendingIntensiveStrength");}
			set{this["BlendingIntensiveStrength"] = value;}
		}

		/// <summary>
		/// Image indices for the TwoImages method, held in slots 0 and 1 of the param array;
		/// SetDefault and SetSticky reset them to 0 and 1.
		/// </summary>
		public int TwoImagesIndexImage1
		{
			get{return GetPropertyInt("TwoImagesIndexImage1");}
			set{this["TwoImagesIndexImage1"] = value;}
		}

		public int TwoImagesIndexImage2
		{
			get{return GetPropertyInt("TwoImagesIndexImage2");}
			set{this["TwoImagesIndexImage2"] = value;}
		}

		public float RealisticStrength
		{
			get{return GetPropertyFloat("RealisticStrength");}
			set{this["RealisticStrength"] = value;}
		}

		/// <summary>
		/// Compared in Equals but, unlike the other Realistic values, given no slot by SetParams or
		/// GetParams.
		/// </summary>
		public float RealisticBlendingPoint
		{
			get{return GetPropertyFloat("RealisticBlendingPoint");}
			set{this["RealisticBlendingPoint"] = value;}
		}

		public float RealisticHighlights
		{
			get{return GetPropertyFloat("RealisticHighlights");}
			set{this["RealisticHighlights"] = value;}
		}

		public float RealisticShadows
		{
			get{return GetPropertyFloat("RealisticShadows");}
			set{this["RealisticShadows"] = value;}
		}

		public float RealisticColorSaturation
		{
			get{return this.GlobalSaturation;}
			set{this.GlobalSaturation = value;}
		}

		public float RealisticMidtone
		{
			get{return this.GlobalBrightness;}
			set{this.GlobalBrightness = value;}
		}

		public float RealisticSharpness
		{
			get{return GetPropertyFloat("RealisticSharpness");}
			set{this["RealisticSharpness"] = value;}
		}

		/// <summary>
		/// Slot 9 of the param array, with RealisticInfluence in slot 10; SetDefault forces them to
		/// 5 and 10.
		/// </summary>
		public float RealisticRadiusFactor
		{
			get{return GetPropertyFloat("RealisticRadiusFactor");}
			set{this["RealisticRadiusFactor"] = value;}
		}

		public float RealisticInfluence
		{
			get{return GetPropertyFloat("RealisticInfluence");}
			set{this["RealisticInfluence"] = value;}
		}
		#endregion

		/// <summary>
		/// True only when the sticky file exists. A path that FileInfo rejects, for instance one
		/// with invalid characters, raises a SystemException, which is reported as no sticky file.
		/// </summary>
		public override bool HasSticky
		{
			get
			{
				try
				{
					FileInfo fileInfo = new FileInfo(this.StickyFileName);
					return fileInfo.Exists;
				}
				catch(System.SystemException)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Combines the sticky folder with "&lt;short method name&gt;&lt;sticky
		/// suffix&gt;.&lt;extension&gt;", so each blending type gets its own sticky file and
		/// BlendingType must be set before this is read.
		/// </summary>
		public override string StickyFileName
		{
			get
			{
				return Path.Combine(RegistryAccess.XmpSettingsStickyPath, 
					string.Format("{0}{1}.{2}",  LocalText.GetMethodNameShort(this.BlendingType), RegistryAccess.XmpSettingsSuffixSticky, QuarevelConstants.XmpDefaultExtension));
			}
		}

		/// <summary>
		/// Uses the copy constructor, which hands the whole bag to the base class. GetCopy differs:
		/// it starts from defaults and then applies this object's settings.
		/// </summary>
		public override object Clone()
		{
			return new BlendingSettings(this);
		}

		#region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
		public BlendingSettings():base()
		{
		}

        /// <summary>
        /// Copy/other values constructor
        /// </summary>
        /// <param name="method">Blending type</param>
        /// <param name="settingType">Sticky/Default</param>
		public BlendingSettings(EBlendingType method, XmpSettings.ESettingsType settingType):this()
		{
			// BlendingType is set first because SetDefault asks the native layer for this method's
			// defaults and SetSticky builds the file name from it. Every settings type except
			// Sticky, None included, ends in SetDefault.
			this.BlendingType = method;
			if(settingType == XmpSettings.ESettingsType.Default)
				this.SetDefault();
			else if (settingType == XmpSettings.ESettingsType.Sticky)
				this.SetSticky();
			else
				this.SetDefault(); //all non sticky settings are default
		}

        /// <summary>
        /// Copy/other values constructor
        /// </summary>
        /// <param name="method">Blending type</param>
        /// <param name="settingType">Sticky/Default</param>
        /// <param name="categories">Categories</param>
        public BlendingSettings(EBlendingType method, XmpSettings.ESettingsType settingType, string[] categories) : this(method, settingType)
		{
			// Categories are appended after the values are loaded, adding to whatever
			// SettingsCategories already holds.
			this.SettingsCategories.AddRange(categories);
		}

        /// <summary>
        /// Initialising xmpfile constructor
        /// </summary>
        /// <param name="method">Blending type</param>
        /// <param name="initXmpFile">xmp file to initialize </param>
        public BlendingSettings(EBlendingType method, string initXmpFile)
		{
			// This constructor chains only to the base default constructor. The method must be set
			// before LoadXmpParams, which passes BlendingType to the native reader on a cache
			// miss.
			this.BlendingType = method;
			LoadXmpParams(initXmpFile);
		}

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="baseSettings"></param>
        public BlendingSettings(XmpSettings baseSettings) : base(baseSettings)
		{
		}

        /// <summary>
        /// Builtin constructor
        /// </summary>
        /// <param name="method">Blending type</param>
        /// <param name="preset">Builtin xmp file </param>
        public BlendingSettings(EBlendingType method, EFusionAdjustBuiltinPreset preset)
            : this(method, Path.Combine(RegistryAccess.BuiltinSettingsPath, BuiltinPresetFilesAdjust[(int)preset])){}

        /// <summary>
        /// Builtin constructor
        /// </summary>
        /// <param name="method">Blending type</param>
        /// <param name="preset">Builtin xmp file </param>
        public BlendingSettings(EBlendingType method, EFusionRealisticBuiltinPreset preset)
            : this(method, Path.Combine(RegistryAccess.BuiltinSettingsPath, BuiltinPresetFilesRealistic[(int)preset])){}

        /// <summary>
        /// Builtin constructor
        /// </summary>
        /// <param name="method">Blending type</param>
        /// <param name="preset">Builtin xmp file </param>
        /// <param name="categories">Categories</param>
        public BlendingSettings(EBlendingType method, EFusionAdjustBuiltinPreset preset, string[] categories) : this(method, preset)
		{
			// The preset file comes from the builtin settings folder through the enum-indexed
			// array, and the categories are appended after it is loaded.
			this.SettingsCategories.AddRange(categories);
		}

        /// <summary>
        /// Builtin constructor
        /// </summary>
        /// <param name="method">Blending type</param>
        /// <param name="preset">Builtin xmp file </param>
        /// <param name="categories">Categories</param>
        public BlendingSettings(EBlendingType method, EFusionRealisticBuiltinPreset preset, string[] categories) : this(method, preset)
		{
			this.SettingsCategories.AddRange(categories);
		}

        /// <summary>
        /// constructor for non builtin realistic/realistic defaults
        /// </summary>
        /// <param name="method"></param>
        public BlendingSettings(EBlendingType method):this(method, ESettingsType.None)
		{
		}

        /// <summary>
        /// constructor for non builtin realistic/realistic defaults
        /// </summary>
        /// <param name="method">Blending type</param>
        /// <param name="categories">Categories</param>
        public BlendingSettings(EBlendingType method, string[] categories) : this (method)
		{
			// Reached through ESettingsType.None, which the two-argument constructor maps to
			// SetDefault, so these settings start from native defaults before the categories are
			// added.
			this.SettingsCategories.AddRange(categories);
		}

		#endregion constructors
		
		#region XMP
        /// <summary>
        /// Gets the blending type
        /// </summary>
		public EBlendingType BlendingType
		{
			// Casts the stored int directly. A number with no matching EBlendingType member still
			// comes back as that value, and the switches then touch no method-specific slot.
			get { return (EBlendingType)MethodNumber; }
			set { MethodNumber = (int)value; }
		}

        /// <summary>
        /// Gets the blending type number
        /// </summary>
        public override int MethodNumber
		{
			// Stored under the "BlendingType" key; BlendingType is a typed view of this number,
			// and LoadXmpParams keys its cache entries by it.
			get {return GetPropertyInt("BlendingType");}
			set { this["BlendingType"] = value; }
		}

        /// <summary>
        /// Initialized xmp settings for the blending type
        /// </summary>
        /// <param name="blendingParams">Array/list of params</param>
		public void SetParams(float[] blendingParams)
		{
			// The lock serialises whole updates on this instance with other code that locks it.
			// Change events are switched off across all the assignments, and one event is fired
			// once they are done.
			lock(this)
			{
				this.allowFireSettingsChanged = false;

				// Shared values go through the base class before the method's own slots are
				// written. The array must cover the highest slot used: 9 elements for Adjust, 11
				// for Realistic, 3 for Intensive and 2 for TwoImages. A shorter array throws
				// IndexOutOfRangeException.
				base.SetParams(blendingParams);

				switch(BlendingType)
				{
					case EBlendingType.Adjust:
						this.AdjustAccentuation = blendingParams[0];
						this.AdjustBlendingPoint = blendingParams[1];
						this.AdjustShadows = blendingParams[2];
						this.AdjustWhiteClip = blendingParams[4];
						this.AdjustBlackClip = blendingParams[5];
						// Any positive slot-7 value counts as 360: 0.5 gives true, while 0 or -1
						// gives false.
						this.AdjustIs360 = (blendingParams[7] > 0.0);
						this.AdjustSharpness = blendingParams[8];
						break;
					case EBlendingType.Intensive:
						this.IntensiveStrength = blendingParams[0];
						// The cast truncates toward zero: 69.9 becomes 69.
						this.IntensiveRadius = (int)blendingParams[2];
						break;
					case EBlendingType.TwoImages:
						this.TwoImagesIndexImage1 = (int)blendingParams[0];
						this.TwoImagesIndexImage2 = (int)blendingParams[1];
						break;
					case EBlendingType.Realistic:
						this.RealisticStrength = blendingParams[0];
						this.RealisticHighlights = blendingParams[1];
						this.RealisticShadows = blendingParams[2];
						this.AdjustIs360 = (blendingParams[7] > 0.0);
						this.RealisticSharpness = blendingParams[8];
						this.RealisticRadiusFactor = blendingParams[9];
						this.RealisticInfluence = blendingParams[10];
						break;
				}

				this.allowFireSettingsChanged = true;
				this.FireSettingsChangedEvent();
			}
		}


		public override void SetParams(Object[] paramObjects)
		{
			// Each element is unboxed with (float), so it must be a boxed float. A boxed double or
			// int throws InvalidCastException, and a null element throws NullReferenceException.
			float[] blendingParams = new float[paramObjects.Length];
			for(int i=0; i < paramObjects.Length; i++)
				blendingParams[i] = (float)paramObjects[i];
			this.SetParams(blendingParams);
		}

        /// <summary>
        /// Gets an array/list of xmp param values
        /// </summary>
        /// <returns>List/array of xmp params</returns>
		public override float[] GetParams()
		{
			// Starts from the base class's array and overwrites only the current method's slots;
			// with None or an unknown type the base array is returned unchanged.
			float[] blendingParams =  base.GetParams();

			switch(BlendingType)
			{
				case EBlendingType.None:
					break;								
				case EBlendingType.Adjust:
					blendingParams[0] = this.AdjustAccentuation;
					blendingParams[1] = this.AdjustBlendingPoint;
					blendingParams[2] = this.AdjustShadows;
					blendingParams[4] = this.AdjustWhiteClip;
					blendingParams[5] = this.AdjustBlackClip;
					// Slot 7 is only ever raised to 1, never cleared, so when AdjustIs360 is false
					// the slot keeps whatever the base array held.
					if(this.AdjustIs360)
						blendingParams[7] = 1;
					blendingParams[8] = this.AdjustSharpness;
					break;
				case EBlendingType.Intensive:
					blendingParams[0] = this.IntensiveStrength;
					// The int radius is written as a float, so 70 becomes 70.0.
					blendingParams[2] = this.IntensiveRadius;
					break;								
				case EBlendingType.TwoImages:
					blendingParams[0] = TwoImagesIndexImage1;
					blendingParams[1] = TwoImagesIndexImage2;
					break;
				case EBlendingType.Realistic:
					blendingParams[0] = this.RealisticStrength;
					blendingParams[1] = this.RealisticHighlights;
					blendingParams[2] = this.RealisticShadows;
					if(this.AdjustIs360)
						blendingParams[7] = 1;
					blendingParams[8] = this.RealisticSharpness;
					blendingParams[9] = this.RealisticRadiusFactor;
					blendingParams[10] = this.RealisticInfluence;
					break;
			}

			return blendingParams;
		}

        /// <summary>
        /// Gets whether this equals another object
        /// </summary>
        /// <param name="obj">Object to compare to </param>
        /// <returns>True if equal</returns>
		public override bool Equals(object obj)
		{
			bool equal = false;

			// Requires an exact runtime type match, so an instance of a subclass never equals a
			// BlendingSettings.
			if(obj == null || obj.GetType() != this.GetType())
				return false;
            
			BlendingSettings bSettings = obj as BlendingSettings;

			if(bSettings == null)
				return false;
            
			if(bSettings.BlendingType != this.BlendingType)
				return false;

			// After the type and method checks, the base comparison must also pass before any
			// method-specific fields are compared.
			if(!base.Equals(obj))
				return false;


			// Only the fields of the current method are compared here. For TwoImages, None or any
			// other type, passing the base comparison is enough, and the image indices are not
			// compared in this method.
			if(bSettings.BlendingType == EBlendingType.Adjust)
				equal = (bSettings.AdjustAccentuation == this.AdjustAccentuation)
					&& (bSettings.AdjustBlendingPoint == this.AdjustBlendingPoint)
					&& (bSettings.AdjustShadows == this.AdjustShadows)
					&& (bSettings.AdjustColorSaturation == this.AdjustColorSaturation)
					&& (bSettings.AdjustWhiteClip == this.AdjustWhiteClip)
					&& (bSettings.AdjustBlackClip == this.AdjustBlackClip)
					&& (bSettings.AdjustMidtone == this.AdjustMidtone)
					&& (bSettings.AdjustSharpness == this.AdjustSharpness)
					&& (bSettings.AdjustIs360 == this.AdjustIs360);
			else if(bSettings.BlendingType == EBlendingType.Intensive)
				equal = (bSettings.IntensiveRadius == this.IntensiveRadius)
					&& (bSettings.IntensiveColorSaturation == this.IntensiveColorSaturation)
					&& (bSettings.IntensiveStrength == this.IntensiveStrength);
			else if(bSettings.BlendingType == EBlendingType.Realistic)
				equal = (bSettings.RealisticStrength == this.RealisticStrength)
					&& (bSettings.RealisticBlendingPoint == this.RealisticBlendingPoint)
					&& (bSettings.RealisticHighlights == this.RealisticHighlights)
					&& (bSettings.RealisticShadows == this.RealisticShadows)
					&& (bSettings.RealisticColorSaturation == this.RealisticColorSaturation)
					&& (bSettings.RealisticMidtone == this.RealisticMidtone)
					&& (bSettings.RealisticSharpness == this.RealisticSharpness)
					&& (bSettings.AdjustIs360 == this.AdjustIs360);
			else
				equal = true;


			return equal;
		}


		public void LoadXmpParamsOld(string xmpFileName)
		{
			// The event flag is cleared for the load and restored in the finally block, even when
			// loading or parsing throws.
			this.allowFireSettingsChanged = false;

			try
			{
				// Defaults are applied first, so keys absent from the file keep their default
				// values.
				this.SetDefault();

				XmlDocument xmlDoc = new XmlDocument();
				// With no resolver, external resources the document refers to, such as a DTD, are
				// not fetched.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(xmpFileName);

				XmlNode settingsNode = xmlDoc.SelectSingleNode("settings");
				string propName;
				object propValue;
				Type type;
				XmlText xmlText;
				string s;
				// Expects a top-level "settings" element. A child is parsed only when its name is
				// an existing key and its first child is text. The text is parsed into the type of
				// the current value, so a float key gets float.Parse. Unknown element names are
				// skipped, and text that does not parse throws FormatException.
				foreach (XmlNode node in settingsNode.ChildNodes)
				{
					propName = node.Name;
					if(this.ContainsKey(propName))
					{
						propValue = this[propName];
						type = propValue.GetType();
						if(node.FirstChild is XmlText)
						{
							xmlText = node.FirstChild as XmlText;
							s = xmlText.Value;
							if(type.Equals(typeof(float)))
								this[propName] = float.Parse(s);
							else if (type.Equals(typeof(int)))
								this[propName] = int.Parse(s);
							else if (type.Equals(typeof(bool)))
								this[propName] = bool.Parse(s);
							else
								this[propName] = s; //string formatted properly
						}
					}
				}
			}
			finally
			{
				this.allowFireSettingsChanged = true;
			}
		}

        /// <summary>
        /// Sets and populates the object from xmp file params
        /// </summary>
        /// <param name="xmpFileName">The file name of the xmp file</param>
        /// <returns>The xmp file params</returns>
		public override float[] LoadXmpParams(string xmpFileName)
		{
			// A null from the base call is treated as a cache miss. The file is then read through
			// the native wrapper, and the result is cached under the current SettingsType, the
			// file name and the method number, so a later load of the same file skips the native
			// read.
			float[] blendingParams = base.LoadXmpParams(xmpFileName);
			if(blendingParams == null)
			{
				blendingParams = InteropWrapper.GetXmpParams(xmpFileName, BlendingType);
				XmpSettings.AddSettingsToCache(base.SettingsType, xmpFileName, blendingParams, this.MethodNumber);
			}
			// Values reach this object only through SetParams, which also fires the change event;
			// the method itself returns null, not the array.
			this.SetParams(blendingParams);
			return null;
            
		}

		public void SaveXmpParamsOld(string xmpFileName)
		{
			// Writes a flat <settings> document with one element per key. Each element gets a
			// "type" attribute holding the value's .NET type name and the value's ToString text.
			// LoadXmpParamsOld reads elements from this layout, matching them by name.
			XmlWriter xmlWriter = new XmlTextWriter(xmpFileName, new UTF8Encoding());
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml("<settings/>");
			object val;
			XmlElement elem;
			XmlText text;
			foreach (string key in this.Keys)
			{
				val = this[key];
				elem = xmlDoc.CreateElement(key);
				elem.SetAttribute("type", val.GetType().ToString());
				text = xmlDoc.CreateTextNode(val.ToString());
				elem.AppendChild(text);
				xmlDoc.DocumentElement.AppendChild(elem);
			}
			xmlDoc.WriteTo(xmlWriter);
			xmlWriter.Close();
		}

        /// <summary>
        /// Accepts a filename and saves the xmp file with the settings in it
        /// </summary>
        /// <param name="xmpFileName">Xmp filename to save</param>
		public override void SaveXmpParams(string xmpFileName)
		{
			// Only the Intensive, Adjust and Realistic methods are written; any other method
			// returns without touching the file or the cache.
			float[] blendingParams = GetParams();
			if(this.BlendingType != EBlendingType.Intensive && this.BlendingType != EBlendingType.Adjust
				&& this.BlendingType != EBlendingType.Realistic)
				return;
			int rc = InteropPM.WriteXmp(xmpFileName, (int)this.BlendingType, blendingParams);
			// A negative code from the native writer is treated as an error; zero or a positive
			// code counts as success.
			if(rc < 0)
				throw new QuarevelException("Couldn't save XMP params, rc=" + rc);
			// The cache entry for this path is dropped after a write, so the next LoadXmpParams
			// reads the new file instead of returning stale params.
			XmpSettings.RemoveFromCache(xmpFileName);
		}

        /// <summary>
        /// Sets to the default from inside dll, no reading from files
        /// </summary>
        public override void SetDefault()
		{
            // Native defaults for the current method go through SetParams, so BlendingType must
            // already be set. The assignments that follow then override those slots with fixed
            // values, such as IntensiveRadius 70 and RealisticInfluence 10, and reset the
            // TwoImages indices to 0 and 1.
            SetParams(InteropWrapper.GetDefaultXmpParams((int)BlendingType));
            AdjustIs360 = false;
            IntensiveRadius = 70;
            TwoImagesIndexImage1 = 0;
            TwoImagesIndexImage2 = 1;
            RealisticRadiusFactor = 5;
            RealisticInfluence = 10;
		}

        /// <summary>
        /// Sets the sticky xmp settings if it exists, else sets defaults 
        /// </summary>
		public override void SetSticky()
		{	
			try
			{
				// SettingsType is set before loading because LoadXmpParams caches under the
				// current SettingsType. Any failure, such as a missing sticky file, falls back to
				// SetDefault, and SettingsType stays Sticky.
				this.SettingsType = ESettingsType.Sticky;
				this.LoadXmpParams(this.StickyFileName);
				// Image indices are reset after loading, so they never come from the sticky file.
				this.TwoImagesIndexImage1 = 0;
				this.TwoImagesIndexImage2 = 1;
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
			// All failures are swallowed, including the exception for a negative native return
			// code; for methods other than Intensive, Adjust and Realistic nothing is written.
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
			// The single-argument constructor first loads native defaults for the method, and
			// ApplySettings then copies this object's settings over them.
			BlendingSettings settings = new BlendingSettings(this.BlendingType);
			settings.ApplySettings(this);
			return settings;
		}
		#endregion XMP
			
	}
}
