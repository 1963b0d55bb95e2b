namespace Quarevel.Misc
{
	/// <summary>
	/// Keeps the latest progress of a processing and reports it to a listener
	/// </summary>
	public class ProgressNotifier
	{
		public delegate void ProgressHandler(string text, int value, int total);

		/// <summary>
		/// Raised on every change of the progress
		/// </summary>
		public event ProgressHandler ProgressChanged;

		public string Text { get; private set; }

		public int Value { get; private set; }

		public int Total { get; private set; }

		public void SetProgress(int value, int total)
		{
			SetProgress(Text, value, total);
		}

		public void SetProgress(string text, int value, int total)
		{
			Text = text;
			Value = value;
			Total = total;
			ProgressHandler handler = ProgressChanged;
			if (handler != null)
				handler(text, value, total);
		}
	}
}
