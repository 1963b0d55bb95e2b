/*
 * Holds post-processing parameters in the XmpSettings property bag and turns them into the arrays
 * that PostProcessor passes to post_adj. Sharpening becomes a three-float array. The eight
 * per-color values are spread over a 360-entry per-degree hue table by summing bell-shaped weights
 * for each color's hue range. The hue range arrays and ColorKeys share one order, Red through
 * Magenta, which SetParams, GetColorSaturationParams and GetSaturationAdjustments rely on. The
 * weight tables are built lazily once and shared by all instances.
 */
using System;
using System.Drawing;

using Quarevel.Misc;

namespace AldeFen.Processing.Settings
{
  public class PostProcessSettings : XmpSettings
  {
    #region Control variables and ranges
    /// <summary>
    /// Hue ranges in degrees, one per color key in the same order. Red's 330 to 380 runs past 360
    /// and wraps to 20.
    /// </summary>
    private static int[] hueMinArr ={330,10,20,50,150,170,250,310};
    private static int[] hueMaxArr ={380,30,80,180,190,250,310,350};
    #endregion

    #region Properties
    public float SharpenAmount
    { 
      get { return GetPropertyFloat("SharpenAmount"); } 
      set { this["SharpenAmount"] = value; }
    }
    public float SharpenThreshold
    { 
      get { return GetPropertyFloat("SharpenThreshold"); } 
      set { this["SharpenThreshold"] = value; }
    }
    public float SharpenRadius
    {
      get { return GetPropertyFloat("SharpenRadius"); }
      set { this["SharpenRadius"] = value; }
    }
    /// <summary>
    /// The tone curve is held in a plain field outside the property bag, so SetParams and
    /// SetDefault leave it unchanged.
    /// </summary>
    ushort[] lut16;
    public ushort[] Lut16
    {
      get { return lut16; }
      set { lut16 = value; }
    }
    public int Contrast
    { 
      get { return GetPropertyInt("Contrast"); } 
      set { this["Contrast"] = value; }
    }
    public int Brightness
    { 
      get { return GetPropertyInt("Brightness"); } 
      set { this["Brightness"] = value; }
    }
    public int Darks
    { 
      get { return GetPropertyInt("Darks"); } 
      set { this["Darks"] = value; }
    }
    public int Shadows
    { 
      get { return GetPropertyInt("Shadows"); } 
      set { this["Shadows"] = value; }
    }
    public int Red
    { 
      get { return GetPropertyInt("Red"); } 
      set { this["Red"] = value; }
    }
    public int Orange
    { 
      get { return GetPropertyInt("Orange"); } 
      set { this["Orange"] = value; }
    }
    public int Yellow
    { 
      get { return GetPropertyInt("Yellow"); } 
      set { this["Yellow"] = value; }
    }
    public int Green
    { 
      get { return GetPropertyInt("Green"); } 
      set { this["Green"] = value; }
    }
    public int Aqua
    { 
      get { return GetPropertyInt("Aqua"); } 
      set { this["Aqua"] = value; }
    }
    public int Blue
    { 
      get { return GetPropertyInt("Blue"); } 
      set { this["Blue"] = value; }
    }
    public int Purple
    { 
      get { return GetPropertyInt("Purple"); } 
      set { this["Purple"] = value; }
    }
    public int Magenta
    { 
      get { return GetPropertyInt("Magenta"); } 
      set { this["Magenta"] = value; }
    }
    /// <summary>
    /// Colon-separated color names; their order is the index used by the hue range arrays and by
    /// SetParams.
    /// </summary>
    const string ColorStrings = "Red:Orange:Yellow:Green:Aqua:Blue:Purple:Magenta";
    private static string[] colorKeys;
    /// <summary>
    /// Split once on first use and cached for all instances.
    /// </summary>
    private static string[] ColorKeys
    {
     get
      {
        if (colorKeys == null)
        {
           colorKeys = ColorStrings.Split(":".ToCharArray());
        }
        return colorKeys;
      }
    }
    
    private int GetColorValueByIndex(int colorIndex)
    {
      string key = ColorKeys[colorIndex];
      return (int)this[key];
    }
    
    private void SetColorValueByIndex(int colorIndex, int val)
    {
      string key = ColorKeys[colorIndex];
      this[key] = val;
    }

    public int VerticalPerspective
    {
      get { return GetPropertyInt("VerticalPerspective");}
      set { this["VerticalPerspective"] = value; }
    }
    public int HorizontalPerspective
    {
      get { return GetPropertyInt("HorizontalPerspective");}
      set { this["HorizontalPerspective"] = value; }
    }
    public float Rotation
    {
      get { return GetPropertyFloat("Rotation");}
      set { this["Rotation"] = value; }
    }
    /// <summary>
    /// Always reports false, whatever is assigned; the setter still passes the value to the base.
    /// </summary>
    public override bool AlignImages
    {
      get { return false; }
      set { base.AlignImages = value; }
    }
    #endregion

    #region Construction
    public PostProcessSettings()
    {
    }
    #endregion
    
    #region Control
    /// <summary>
    /// Expects 18 boxed values in this order: sharpen amount, radius and threshold, then the eight
    /// colors from Red to Magenta, then contrast, brightness, darks, shadows, vertical perspective,
    /// rotation and horizontal perspective. Each cast is an unbox, so a value boxed as another
    /// type, such as a double for a float, throws InvalidCastException. A shorter array throws
    /// IndexOutOfRangeException.
    /// </summary>
    public override void SetParams(object[] ppParams)
    {
      int paramIndex = 0;
      SharpenAmount = (float)ppParams[paramIndex++];
      SharpenRadius = (float)ppParams[paramIndex++];
      SharpenThreshold = (float)ppParams[paramIndex++];
      for (int i = 0; i < ColorKeys.Length; ++i)
      {
        SetColorValueByIndex(i, (int)ppParams[paramIndex++]);
      }
      Contrast = (int)ppParams[paramIndex++];
      Brightness = (int)ppParams[paramIndex++];
      Darks = (int)ppParams[paramIndex++];
      Shadows = (int)ppParams[paramIndex++];
      VerticalPerspective = (int)ppParams[paramIndex++];
      Rotation = (float)ppParams[paramIndex++];
      HorizontalPerspective = (int)ppParams[paramIndex++];
    }
    
    /// <summary>
    /// Array of sharpening parameters for post-processing.
    /// </summary>
    public float[] GetSharpenParams()
    {
      float[] retVal = new float[3];
      float s = SharpenAmount;
      // Amounts below 1 switch sharpening off with 0; otherwise 50 becomes 1.5 and 100 becomes 2.
      retVal[0] = (s >= 1) ? (1 + s / 100) : 0;
      retVal[1] = SharpenRadius;
      retVal[2] = SharpenThreshold;
      return retVal;
    }
    
    public float[] GetColorSaturationParams()
    {
      // Raw per-color values in ColorKeys order, converted to float without scaling.
      float[] retVal = new float[ColorKeys.Length];
      for (int i = 0; i < retVal.Length; ++i)
      {
        retVal[i] = GetColorValueByIndex(i);
      }
      return retVal;
    }
    #endregion

    #region Implementation    
    const int HueLutSize = 360;
    const int HueLutHalf = HueLutSize / 2;
    private static float[][] baseHueWeights;
    
    /// <summary>
    /// Builds a weight for each degree of hue: 1 at the range midpoint, falling as exp(-2 (d /
    /// half-width)^2) with circular distance d, and set to zero below 0.01. For Red, with midpoint
    /// 355 and half-width 25, degree 5 is 10 away and gets exp(-0.32) = 0.73. Red's weights vanish
    /// beyond about 38 degrees.
    /// </summary>
    private static float[] CalculateBaseHueLUT(PointF hueMinMax)
    {
      float hueMin = hueMinMax.X;
      float hueMax = hueMinMax.Y;
      
      float deviation = (hueMax - hueMin) / 2;
      int mid = (int)((hueMax + hueMin) / 2.0);
      // Keeps the midpoint within 0 to 359 for a range given past 360.
      if (mid >= HueLutSize)
        mid -= HueLutSize;
      
      float[] result = new float[HueLutSize];
      int len = result.Length;
      int i = 0;
      
      for (i = 0; i < len; ++i)
      {
        int diff = (i - mid);
        if (diff < 0) diff = -diff;
        // Distances over 180 are measured the other way round the circle; the sign turns negative,
        // but it is squared below.
        if (diff > HueLutHalf)
          diff -= HueLutSize;
        float coeff = diff / deviation;
        coeff = coeff * coeff * 2;
        float val = (float)Math.Exp(-coeff);
        if (val < 0.01)
          val = 0;
        result[i] = val;
      }
      return result;
    }
    
    /// <summary>
    /// Computed on first access, one table per color, and reused by every instance.
    /// </summary>
    private static float[][] BaseHueWeights
    {
      get
      {
        if (baseHueWeights == null)
        {
          baseHueWeights = new float[hueMinArr.Length][];
          for (int i = 0; i < hueMinArr.Length; ++i)
          {
            baseHueWeights[i] = CalculateBaseHueLUT(new PointF(hueMinArr[i], hueMaxArr[i]));
          }
        }
        return baseHueWeights;
      }
    }
    /// <summary>
    /// Each non-zero color adds weight x value / 100 across its hue range, and overlapping ranges
    /// add up. For example, Red at 50 gives 0.73 x 50 / 100 = 0.36 at hue 5.
    /// </summary>
    public float[] GetSaturationAdjustments()
    {
      float[] satAdj = new float[HueLutSize];
      if (Red == 0 &&
          Orange == 0 &&
          Yellow == 0 &&
          Green == 0 &&
          Aqua == 0 &&
          Blue == 0 &&
          Purple == 0 &&
          Magenta == 0)
      {
        // With all colors at zero, the all-zero table is returned without building the weight
        // tables.
        return satAdj;
      }
      int[] color_vals =new int[]
      {
        Red,
        Orange,
        Yellow,
        Green,
        Aqua,
        Blue,
        Purple,
        Magenta
      };
      float weight = 0;
      for (int i = 0; i < color_vals.Length; ++i)
      {
        int color_val = color_vals[i];
        if (color_val != 0)
        {
          float[] baseWeights = BaseHueWeights[i];
          for (int j = 0; j < HueLutSize; ++j)
          {
            weight = baseWeights[j];
            if (weight > 0)
              satAdj[j] += weight * color_val / 100;
          }
        }
      }
      return satAdj;
    }

    /// <summary>
    /// Resets everything to neutral. Sharpen amount 0 turns sharpening off in GetSharpenParams,
    /// while radius 1 and threshold 4 apply once the amount is raised.
    /// </summary>
    public override void SetDefault()
    {
      Brightness = Contrast = Darks = Shadows = Magenta = Purple = Blue = Aqua = Green = Yellow = Orange = Red = 0;        
      SharpenAmount = 0;
      SharpenRadius  = 1;
      SharpenThreshold = 4;
      VerticalPerspective = 0;
      HorizontalPerspective = 0;
      Rotation = 0;
    }

    public override void SaveXmpParams(string xmpFileName)
    {
    }

    public override void SetSticky()
    {
    }

    public override XmpSettings GetCopy()
    {
      return null;
    }
    #endregion
  }
}
