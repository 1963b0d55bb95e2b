/*
 * A string-keyed Hashtable of processing parameters that serves as the base for tone-mapping and
 * blending settings; subclasses supply the parameter arrays, defaults and sticky handling.
 * Settings can be built from an xmp file path or from a name of the form "*N", meaning the
 * defaults of method N. A file's method number is found by parsing it once and is kept, with its
 * parameter array, in two static caches shared by all instances. Equals and EqualsFile compare
 * parameter arrays, while CompareSettings compares individual keys. Typed getters turn missing or
 * wrongly typed entries into default values, and a lock-free event reports changes unless firing
 * is disabled.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using Quarevel.Misc;
using Quarevel.Misc.Exceptions;
using System.Threading;
using Quarevel.Utils;

namespace AldeFen.Processing.Settings
{
    public abstract class XmpSettings:Hashtable
    {
        #region variables
        public enum ESettingsType { None, Default,Sticky }
        public abstract void SetParams(object[] tmParams);
        public abstract void SetDefault();
        public abstract void SetSticky();
        public abstract void SaveXmpParams(string xmpFileName);
        public abstract XmpSettings GetCopy();        
        /// <summary>
        /// Backing delegate for SettingsChanged, updated only through the compare-exchange loops in
        /// the event accessors.
        /// </summary>
        private QuarevelEvents.SettingsChangedHandler settingsChangedDelegate;
        
        /// <summary>
        /// When false, FireSettingsChangedEvent calls no handler at all.
        /// </summary>
        protected bool allowFireSettingsChanged = true;
       
        /// <summary>
        /// Created lazily by the static properties and shared by every caller.
        /// </summary>
        private static ToneMappingSettings defaultDetailsEnhancerSettings;
        private static ToneMappingSettings defaultToneCompressorSettings;
        
        #endregion 
        #region caching methods

        /// <summary>
        /// Both caches are keyed by xmp file name. settingsCache holds parameter arrays and
        /// methodsCache holds the method number of the same file. Entries are added and removed in
        /// pairs, so both dictionaries hold the same keys.
        /// </summary>
        protected static  Dictionary<string, float[]> settingsCache = new Dictionary<string,float[]>();
        protected static Dictionary<string, int> methodsCache = new Dictionary<string, int>();

        #endregion //caching methods

        #region overrides
        public override object this[object key]  {
            // A missing key gives null instead of throwing, and the GetProperty helpers turn that
            // null into default values.
            get {   return  base.ContainsKey(key) ? base[key] : null; }
            set {   base[key]=value; }
        }
        /// <summary>
        /// Equal when the other object is an XmpSettings whose GetParams array has the same length
        /// and the same value at every index. The table's key/value entries themselves are not
        /// compared.
        /// </summary>
        public override bool Equals(object obj) {
           XmpSettings compareTo=obj as XmpSettings;
           if (compareTo != null) {
               float[] p =GetParams();
               float[] q = compareTo.GetParams();

               bool equal = p.Length == q.Length; 
               for (int i = 0; (i < p.Length) && equal; i++)
                   if (p[i] != q[i]) equal = false;

               return equal;
           }else
               return false;
        }
        
        #endregion // overrides

        #region public methods
       
        /// <summary>
        /// Compares XmpSettings to an xmp file
        /// </summary>
        public bool EqualsFile(string xmpFile2Comp) {
            XmpSettings otherSettings = GetCopy();
            // A name starting with "*" stands for the defaults of a method. For example, "*3"
            // splits into "" and "3", giving method 3, and the copy is reset with SetDefault
            // instead of loading a file.
            bool isDefault = xmpFile2Comp.StartsWith("*");
            int otherMethodNumber = !isDefault ? DetermineXmpFileMethod(xmpFile2Comp): int.Parse(xmpFile2Comp.Split("*".ToCharArray())[1]);
            
            // Settings with different method numbers are never equal, and the file is loaded only
            // after the method numbers match.
            if(otherMethodNumber != MethodNumber)   //not same type of process settings 
                return false;    
            else {
                if (isDefault) otherSettings.SetDefault();
                else otherSettings.LoadXmpParams(xmpFile2Comp);
                
                return Equals(otherSettings);
            }
        }

        /// <summary>
        /// static Settings objects are aligned to a same level of params
        /// </summary>
        /// <param name="xmpFile"></param>
        /// <returns></returns>
        public static XmpSettings GetSettingsForFile(string xmpFile) {
            // Uses the same "*N" convention as EqualsFile. Method 0, which is also what an
            // unparsable file yields, gives null. Numbers below NaturalBlending give
            // ToneMappingSettings and all others give BlendingSettings.
            bool isDefault = xmpFile.StartsWith("*");
            int method = !isDefault ? DetermineXmpFileMethod(xmpFile) : int.Parse(xmpFile.Split("*".ToCharArray())[1]); 

            XmpSettings xmpSettings =null;

            if (method > 0) {
                if (method < (int)EBlendingType.NaturalBlending)
                    xmpSettings = new ToneMappingSettings((EToneMappingMethod)method);
                else
                    xmpSettings = new BlendingSettings((EBlendingType)method);
               
                if (!isDefault)    
                    xmpSettings.LoadXmpParams(xmpFile);
                else
                    xmpSettings.SetDefault();
            }

            return xmpSettings;
        }
        
        public event QuarevelEvents.SettingsChangedHandler SettingsChanged {
            // Lock-free subscription: the combined delegate is stored only if the field still
            // holds the value that was read. Otherwise the loop retries with the newer value until
            // the swap succeeds. Removal works the same way.
            add {
                QuarevelEvents.SettingsChangedHandler o;
                QuarevelEvents.SettingsChangedHandler n = this.settingsChangedDelegate;
                do {                
                    o = n;
                    n = Interlocked.CompareExchange<QuarevelEvents.SettingsChangedHandler>(ref this.settingsChangedDelegate, (QuarevelEvents.SettingsChangedHandler)System.Delegate.Combine(o, value), o);
                } while (n != o);
            }
            remove {
                QuarevelEvents.SettingsChangedHandler o;
                QuarevelEvents.SettingsChangedHandler n = this.settingsChangedDelegate;
                do {                    
                    o = n;
                    n = Interlocked.CompareExchange<QuarevelEvents.SettingsChangedHandler>(ref this.settingsChangedDelegate, (QuarevelEvents.SettingsChangedHandler)System.Delegate.Remove(o, value), o);
                } while (n != o);
            }
        }        

        protected void FireSettingsChangedEvent(bool manual) {
            // The delegate is copied to a local variable, so an unsubscribe on another thread
            // cannot null it between the check and the call.
            QuarevelEvents.SettingsChangedHandler handler = this.settingsChangedDelegate;
            if (handler != null && allowFireSettingsChanged)
                handler(manual);            
        }
        /// <summary>
        /// This parameterless form reports the change as manual.
        /// </summary>
        protected void FireSettingsChangedEvent() {
            FireSettingsChangedEvent(true);
        }
        
        /// <summary>
        /// Helps control repercussive update of similar settings stored else where
        /// </summary>
        public ESettingsType SettingsType {
            get {   return settingsType;}
            set {   settingsType=value;}
        }
        #endregion //public methods

        #region static properties
        
        /// <summary>
        /// Created and reset to defaults on first access, then the same instance is returned every
        /// time, so changes made to it are seen by later callers.
        /// </summary>
        public static ToneMappingSettings DefaultToneCompressorSettings{
            get {
                if (defaultToneCompressorSettings == null){
                    defaultToneCompressorSettings = new ToneMappingSettings(EToneMappingMethod.ToneCompressor);
                    defaultToneCompressorSettings.SetDefault();
                }
                return defaultToneCompressorSettings;
            }
        }

        /// <summary>
        /// The base class reports method 0 and ignores writes. Subclasses return their own number,
        /// which the method checks in LoadXmpParams and EqualsFile rely on.
        /// </summary>
        public virtual int MethodNumber {
            get { return 0; }
            set { }
        }

        public static ToneMappingSettings DefaultDetailsEnhancerSettings {
            get {
                if (defaultDetailsEnhancerSettings == null){
                    defaultDetailsEnhancerSettings = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer);
                    defaultDetailsEnhancerSettings.SetDefault();
                }
                return defaultDetailsEnhancerSettings;
            }
        }

        #endregion
        
        #region implemented here

        #region applies changes visible to all settings
        /// <summary>
        /// Copies every entry of the given settings into this table, overwriting matching keys and
        /// keeping keys that only this table has. Keys are collected into an array first, so values
        /// are written after enumeration of the source has finished. Every key must be a string or
        /// the cast throws.
        /// </summary>
        public virtual void ApplySettings(XmpSettings setting2Apply) {
            lock (setting2Apply) {
                string[] keys = new string[setting2Apply.Keys.Count];
                int j = 0;
                foreach (DictionaryEntry entry in setting2Apply) {
                    keys[j] = (string)entry.Key;
                    j++;
                }
                foreach (string key in keys) {
                    base[key] = setting2Apply[key];
                }
            }
        }
        /// <summary>
        /// One-directional: returns true when every key of this table has an equal value in the
        /// other. Keys present only in the other table are not checked, and a key missing there
        /// reads as null.
        /// </summary>
        public bool CompareSettings(XmpSettings settings) {
            lock (this) {
                foreach (DictionaryEntry entry in this) {
                    if (!object.Equals(entry.Value, settings[entry.Key])) {
                        return false;
                    }
                }
                return true;
            }
        }

        #region commonly used properties 
        //alignment if true then image buffers aligned in the case of bracketed images
        public bool AllowDifferentSize {
            // Stored as booleans; an absent key reads as false.
            get { return GetPropertyBool("AllowDifferentSize"); }
            set { this["AllowDifferentSize"] = value; }
        }

        public virtual bool AlignImages {
            get { return GetPropertyBool("Align"); }
            set { this["Align"] = value; }
        }
        
        public EAlignmentType AlignmentType {
            // Stored as an int and cast back, so an absent key reads as enum value 0.
            get { return (EAlignmentType)GetPropertyInt("AlignmentType"); }
            set { this["AlignmentType"] = (int)value; }
        }
        
        public float AlignmentMaxShiftProportion {
            get { return GetPropertyFloat("AlignmentMaxShiftProportion"); }
            set { this["AlignmentMaxShiftProportion"] = value; }
        }

        public bool AlignmentCrop {
            get { return GetPropertyBool("AlignmentCrop"); }
            set { this["AlignmentCrop"]=value; }
        }

        #endregion //commonly used properties 
        #endregion //applies changes visible to all settings

        /// <summary>
        /// Defaults to Default, so new settings can be cached unless they are marked Sticky.
        /// </summary>
        private ESettingsType settingsType = ESettingsType.Default;

        public XmpSettings() {
            
        }
        
        public XmpSettings(XmpSettings baseSettings) : this() {
            // Copies all entries of the given settings into the new table.
            ApplySettings(baseSettings);
        }

        /// <summary>
        /// Returns XmpSettings created for a tonemapping or blending method
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        public static XmpSettings GetXmpSettings(int method) {
            // Only the listed tone-mapping and blending methods produce an object, and any other
            // number returns null. Unlike GetSettingsForFile, no defaults or file parameters are
            // applied.
            switch (method) {
                case (int)EToneMappingMethod.Details:
                case (int)EToneMappingMethod.ToneCompressor:
                case (int)EToneMappingMethod.Contrast:
                case (int)EToneMappingMethod.ToneBalancer:
                    return new ToneMappingSettings((EToneMappingMethod)method);
                case (int)EBlendingType.NaturalBlending:
                case (int)EBlendingType.Adjust:
                case (int)EBlendingType.RealEstate:
                    return new BlendingSettings((EBlendingType)method);
            }

            return null;
        }

        #region SETTINGS CATEGORIES   
        private ArrayList settingsCategories = new ArrayList();
        /// <summary>
        /// LoadXmpParams sets this before the cache lookup, so it records the requested name even
        /// when no cached parameters are found.
        /// </summary>
        private string lastFileNameLoaded;

        public string LastFileNameLoaded { get { return lastFileNameLoaded; } }

        public ArrayList SettingsCategories { get { return settingsCategories; } }
        #endregion
        
        #region access to settings cache
        public static void AddSettingsToCache(ESettingsType settingsType, string xmpFileName, float[] parms, int methodNumber) {
            // Sticky settings and null arrays are never cached. A file that is already cached
            // keeps its first entry, so it cannot be replaced without calling RemoveFromCache
            // first.
            if (settingsType != ESettingsType.Sticky) {
                if (!settingsCache.ContainsKey(xmpFileName) && (parms != null)){
                    settingsCache.Add(xmpFileName, parms);
                    methodsCache.Add(xmpFileName, methodNumber);
                }
            }
        }

        /// <summary>
        /// Removes both entries for the file, so the next DetermineXmpFileMethod call parses it
        /// again.
        /// </summary>
        public static void RemoveFromCache(string xmpFileName) {
            if (settingsCache.ContainsKey(xmpFileName)) {
                settingsCache.Remove(xmpFileName);
                methodsCache.Remove(xmpFileName);
            }
        }
        
        /// <summary>
        /// Returns the cached parameter array of an xmp file, or null if it is not cached
        /// </summary>
        /// <returns></returns>
        public virtual float[] LoadXmpParams(string xmpFileName) {
            // The base version reads only the cache. A cached file recorded under a different
            // method number raises XmpSettingsException, and an uncached file returns null.
            lastFileNameLoaded = xmpFileName;
            
            // load settings for the being used xmp
            if (settingsCache.ContainsKey(xmpFileName)){
                // ensure same  type settings
                if (methodsCache[xmpFileName] != MethodNumber)
                    throw new XmpSettingsException(ReturnCode.XMPNOMETHOD, xmpFileName, MethodNumber);
                else
                    return settingsCache[xmpFileName];
            } else
                return null;
        }

        public static bool HasXmpParamsInCache(string xmpFileName) {
            if (settingsCache.ContainsKey(xmpFileName))
                return true;
            else
                return false;
        }
        
        /// <summary>
        /// load the xmp parameters embedded into the jpeg file. Returns true is load settings was succesful
        /// </summary>
        /// <returns></returns>
        public bool LoadEmbeddedSettings(PhotoImage photo) {
            // Needs a positive processing method and embedded xmp data; otherwise nothing changes
            // and false is returned.
            if ((photo == null) || (photo.ProcessingMethod <= 0)) return false; 
            if (photo.XmpData == null) return false;

            // The native reader fills fixed buffers of 60 floats and 64 bytes and returns how many
            // parameters it found.
            float[] param = new float[60];
            byte[] methodName = new byte[64];
            int param_count = InteropPM.GetSettingsFromXmp(photo.ProcessingMethod, photo.XmpData.Length, photo.XmpData, methodName, param);

            if (param_count > 0) {
                // All 60 slots are boxed and passed to SetParams whenever at least one parameter
                // was read.
                object[] objParam = new object[param.Length];
                for (int i = 0; i < param.Length; i++ ) objParam[i] = param[i]; 
                SetParams(objParam);
                return true;
            } else
                return false;
        }

        #endregion //access to settings cache

        #region sticky settings
        public virtual string StickyFileName  {  get { return ""; }  }
        
        public virtual void SaveSticky() { }
        
        /// <summary>
        /// Subclasses override this to supply the array that Equals compares.
        /// </summary>
        public virtual float[] GetParams() { return null; }
        
        public virtual bool HasSticky {  get { return false; } }
        
        public virtual bool DefaultSticky {
            get { return defaultSticky; }
            set { defaultSticky = value; }
        }
        /// <summary>
        /// Starts as true for every new instance.
        /// </summary>
        private bool defaultSticky = true;

        #endregion // sticky settings

        #region determine method of an xmp file
        /// <summary>
        /// A cached file returns its stored method without being parsed. Otherwise the file is
        /// parsed, and its parameters are read with the tone-mapping or blending overload,
        /// depending on whether the method is below NaturalBlending. Both values are then cached.
        /// Any exception along the way gives 0.
        /// </summary>
        public static int DetermineXmpFileMethod(string xmpFileName) {
            try{
                if(HasXmpParamsInCache(xmpFileName)){
                    return methodsCache[xmpFileName];
                }
                
                int methodNumber = InteropPM.ParseXmp(xmpFileName, -1, null);
                float[] xmpParams = null;
                
                if (methodNumber < (int)EBlendingType.NaturalBlending)
                    xmpParams = InteropWrapper.GetXmpParams(xmpFileName,(EToneMappingMethod)methodNumber);                    
                else                
                    xmpParams = InteropWrapper.GetXmpParams(xmpFileName,(EBlendingType)methodNumber);
                
                AddSettingsToCache(ESettingsType.Default, xmpFileName, xmpParams,methodNumber);

                return methodNumber;
            } catch (Exception){
                return 0;
            }
        }

        /// <summary>
        /// Only used by merging settings but goes through same method of ascertaining methods
        /// </summary>
        /// <param name="xmpFileName"></param>
        /// <returns></returns>
        public virtual int DetermineFileMethod(string xmpFileName){
            // Subclasses may override this. The base just forwards to the static lookup, including
            // its cache.
            return DetermineXmpFileMethod(xmpFileName);
        }
        #endregion
                
        #region property access methods
        /// <summary>
        /// Each getter returns the stored value only when it has the exact type requested;
        /// otherwise it returns the default of 0, 0f, an empty string or false. For example,
        /// "Align" stored as the int 1 reads as false through GetPropertyBool.
        /// </summary>
        public int GetPropertyInt(string key) {
            object obj = this[key];
            return (obj != null &&(obj is int))? (int)this[key] : 0; }
        
        public float GetPropertyFloat(string key) {
            object obj = this[key];
            return (obj !=null && (obj is float)) ? (float)this[key] : 0;
        }
        
        public string GetPropertyString(string key) {
            object obj = this[key];
            return (obj != null && (obj is string)) ? (string)this[key] : string.Empty;
        }

        public bool GetPropertyBool(string key) {
            object obj = this[key];
            return (obj != null && (obj is bool)) ? (bool)this[key] : false;
        }        
        
        public string GetDebugDump() {
            // Writes one line per entry in the form prop[key]=value, in the table's enumeration
            // order.
            StringBuilder builder = new StringBuilder();
                foreach(object key in this.Keys) {
                    object obj = this[key];
                    builder.AppendFormat("prop[{0}]={1}\n", key, obj);
                }
            return builder.ToString();
        }
        #endregion //property access methods
        #endregion //implemented here
    }
}
