global using QuarevelCallbacks = Quarevel.Misc.QuarevelCallbacks;
global using QuarevelEvents = Quarevel.Misc.QuarevelEvents;

namespace Quarevel.Misc.QuarevelCallbacks
{
	/// <summary>
	/// Progress of a native call: amount done in [0, 1]; set cancel to non-zero to stop it
	/// </summary>
	public delegate void ProgressCallback(float amount, ref int cancel);
}

namespace Quarevel.Misc.QuarevelEvents
{
	public delegate void BatchProgressHandler(string progressMessage, Quarevel.Misc.ELoggingType messageType);

	public delegate void BatchProgressNumberHandler(int curVal, int maxVal);

	public delegate void SettingsChangedHandler(bool manual);
}

namespace Quarevel.Misc.Extensions
{
}
