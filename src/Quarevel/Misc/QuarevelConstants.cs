namespace Quarevel.Misc
{
	/// <summary>
	/// Constants shared by the program
	/// </summary>
	public static class QuarevelConstants
	{
		/// <summary>
		/// Extension of the XMP preset files, without the dot
		/// </summary>
		public const string XmpDefaultExtension = "xmp";
	}
}
