namespace AldeFen.Processing.Settings {
	using System.Collections;
	using Quarevel.Misc;
	using Quarevel.Misc.Extensions;
	using Quarevel.Misc.QuarevelEvents;

	/// <summary>
	/// Collection of settings for undo-redo
	/// </summary>
	public class XmpSettingsList : ArrayList {

		/// <summary>
		/// the index of the current setting in the undo history
		/// </summary>
		protected int curIdx;

		/// <summary>
		/// Gets or sets the current setting.
		/// </summary>
		/// <value>The current setting.</value>
		public XmpSettings CurrentSetting {
			// On an empty list the ArrayList indexer throws. A non-XmpSettings item reads as null.
			get { return this[curIdx] as XmpSettings; }
			set { this[curIdx] = value; }
		}

		/// <summary>
		/// Gets or sets the previous setting.
		/// </summary>
		/// <value>The previous setting.</value>
		public XmpSettings PreviousSetting {
			get {
				if (curIdx > 0)
					return this[curIdx - 1] as XmpSettings;
				return null;
			}
			set { this[curIdx - 1] = value; }
		}

		/// <summary>
		/// Gets the index of the current.
		/// </summary>
		/// <value>The index of the current.</value>
		public int CurrentIndex {
			get { return curIdx; }
		}

		/// <summary>
		/// Occurs when [settings changed].
		/// </summary>
		public event SettingsChangedHandler SettingsChanged;

		/// <summary>
		/// Fires the settings changed event.
		/// </summary>
		/// <param name="manual">if set to <c>true</c> then [manual].</param>
		public void FireSettingsChangedEvent(bool manual) {
			if (SettingsChanged != null)
				SettingsChanged(manual);
		}

		/// <summary>
		/// Fires the settings changed event.
		/// </summary>
		protected void FireSettingsChangedEvent() {
			FireSettingsChangedEvent(true);
		}

		/// <summary>
		/// Set by Undo and Redo. The next Add call is swallowed and clears both flags, so exactly
		/// one Add after an undo or redo records nothing.
		/// </summary>
		protected bool isUndoing = false;
		protected bool isRedoing = false;

		#region ctor
		public XmpSettingsList() {
		}

		public XmpSettingsList(XmpSettings initialSettings)
			: this() {
			Add(initialSettings);
		}
		#endregion

		/// <summary>
		/// Adds the specified setting.
		/// </summary>
		/// <param name="setting">The setting.</param>
		/// <returns></returns>
		public new int Add(XmpSettings setting) {
			if (isUndoing || isRedoing) {
				isUndoing = false;
				isRedoing = false;
				// 0 here is not the index of any added item.
				return 0;
			}

			// Relies on XmpSettings.Equals. Re-adding a setting equal to the current one creates
			// no history entry and no new subscription.
			if(Count > 0 && CurrentSetting.Equals(setting))
				return 0;

			// remove any remaining redo history
			if (curIdx < Count - 1) {
				// Adding after an undo discards the redo branch. With Count 5 and curIdx 2,
				// indices 3 and 4 are removed.
				RemoveRange(curIdx + 1, Count - curIdx - 1);
			}

			// and add the new setting at the end of the collection
			int newIndex = base.Add(setting);
			// curIdx must point at the new entry before subscribing, because CurrentSetting reads
			// it.
			curIdx = Count - 1;

			// Only the new entry is subscribed here. Subscriptions on earlier entries stay
			// attached, so changes to them still raise SettingsChanged.
			CurrentSetting.SettingsChanged += new SettingsChangedHandler(CurrentSettingSettingsChanged);
			return newIndex;
		}

		#region Undo and Redo functionality
		/// <summary>
		/// Determines whether undo available this instance.
		/// </summary>
		public bool CanUndo {
			get { return (curIdx > 0); }
		}
		
		/// <summary>
		/// Determines whether redo available this instance.
		/// </summary>
		public bool CanRedo {
			get { return (curIdx < Count - 1) && (Count > 0); }
		}
		
		/// <summary>
		/// Undoes this instance.
		/// </summary>
		public XmpSettings Undo() {
			// The flag is set even when nothing can be undone, so the next Add is still swallowed.
			isUndoing = true;
			if (CanUndo)
				curIdx--;
			// Fires as non-manual even when the index did not move.
			FireSettingsChangedEvent(false);
			return CurrentSetting;
		}
		
		/// <summary>
		/// Redoes this instance.
		/// </summary>
		public XmpSettings Redo() {
			isRedoing = true;
			if (CanRedo)
				curIdx++;
			FireSettingsChangedEvent(false);
			return CurrentSetting;
		}

		/// <summary>
		/// Removes the redo.
		/// </summary>
		public void RemoveRedoHistory() {
			// When the current entry is last, the count is zero and nothing is removed.
			RemoveRange(curIdx + 1, Count - curIdx - 1);
		}
		#endregion

		/// <summary>
		/// Loads the settings.
		/// </summary>
		/// <param name="xmpFileName">Name of the XMP file.</param>
		public XmpSettings LoadSettings(string xmpFileName) {
			XmpSettings item = XmpSettings.GetSettingsForFile(xmpFileName);
			// If Add swallows the item (pending undo/redo flag or equal to the current entry), the
			// event still fires and the item is returned unrecorded.
			Add(item);
			FireSettingsChangedEvent(false);
			return item;
		}

		/// <summary>
		/// Adds the settings.
		/// </summary>
		public XmpSettings AddSettings(XmpSettings setting) {
			Add(setting);
			FireSettingsChangedEvent(false);
			return setting;
		}

		/// <summary>
		/// Sets the default.
		/// </summary>
		/// <returns></returns>
		public XmpSettings SetDefault() {
			// A copy is edited so the current history entry stays unchanged. Unlike AddSettings,
			// no change event is fired here.
			XmpSettings s = CurrentSetting.GetCopy();
			s.SetDefault();
			Add(s);
			return s;
		}

		/// <summary>
		/// Sets the sticky.
		/// </summary>
		/// <returns></returns>
		public XmpSettings SetSticky() {
			XmpSettings s = CurrentSetting.GetCopy();
			s.SetSticky();
			Add(s);
			return s;
		}

		/// <summary>
		/// Currents the settings settings changed.
		/// </summary>
		/// <param name="manual">if set to <c>true</c> [manual].</param>
		private void CurrentSettingSettingsChanged(bool manual) {
			FireSettingsChangedEvent(manual);
		}
	}
}
