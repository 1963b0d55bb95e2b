namespace AldeFen.Processing.Settings {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Quarevel.Misc;
	using Quarevel.Misc.Extensions;

	/// <summary>
	/// Stores a white balance temperature value
	/// </summary>
	public class WhiteBalanceValue {
		/// <summary>
		/// Meaningful only in Temperature mode. In the other modes the setter stores the mode's
		/// integer value here instead.
		/// </summary>
		private int internalTemp;

		/// <summary>
		/// Gets or sets the white balance.
		/// </summary>
		/// <value>The white balance.</value>
		public EWhiteBalance WhiteBalance {
			get { return internalWB; }
			// Entering Temperature mode always resets the temperature to 6500, so any value stored
			// before is lost. Leaving it keeps internalTemp as it was.
			set {
				internalWB = value;
				if (value == EWhiteBalance.Temperature)
					Temperature = 6500;
			}
		}

		/// <summary>
		/// Gets or sets the temperature. If a fixed value is set for the WhiteBalance setting, return the pre-determined value
		/// Only applicable in "Custom" mode.
		/// </summary>
		/// <value>The temperature.</value>
		public int Temperature {
			// Outside Temperature mode, the enum's underlying integer is reported as the
			// temperature. Each fixed mode's numeric value therefore doubles as its temperature.
			get { return WhiteBalance != EWhiteBalance.Temperature ? (int)WhiteBalance : internalTemp; }
			// In fixed modes the assigned value is ignored. The mode must be set before the
			// temperature, or the temperature is discarded.
			set { if (WhiteBalance != EWhiteBalance.Temperature)
					internalTemp = (int)WhiteBalance;
				else 
					internalTemp = value;
			}
		}

		/// <summary>
		/// The initializer runs before any constructor body, so the mode starts as AsShot until
		/// SetBalance runs.
		/// </summary>
		private EWhiteBalance internalWB = EWhiteBalance.AsShot;

		#region Constructors

		/// <summary>
		/// Initializes the temperature and white balance values
		/// </summary>
		/// <param name="wb">as shot or custom</param>
		/// <param name="temp">the general temperature</param>
		public WhiteBalanceValue(EWhiteBalance wb, int temp) {
			SetBalance(wb, temp);
		}

		/// <summary>
		/// Initializes the temperature and white balance values.
		/// Set the temperature to the fixed value for the mode
		/// </summary>
		/// <param name="wb">as shot or custom</param>
		public WhiteBalanceValue(EWhiteBalance wb) {
			SetBalance(wb);
		}

		public WhiteBalanceValue() {
			SetBalance(EWhiteBalance.AsShot);
		}

		#endregion

		#region Functional methods

		/// <summary>
		/// Sets the white balance values. <p/>
		/// </summary>
		/// <param name="newWB">The new WB Setting</param>
		/// <param name="newTemp">The new general temperature, for manual mode, or the existing WB value.</param>
		public void SetBalance(EWhiteBalance newWB, int newTemp) {
			// The mode is set first because its setter resets the temperature to 6500, and the
			// Temperature setter only keeps newTemp once the mode is Temperature. Swapping the two
			// lines would either drop newTemp or overwrite it with 6500.
			WhiteBalance = newWB;
			if (newWB == EWhiteBalance.Temperature)
				Temperature = newTemp;
		}

		/// <summary>
		/// Sets the WB to the mode.
		/// This sets the temperature to 6500K
		/// </summary>
		/// <param name="newWB">The new WB</param>
		public void SetBalance(EWhiteBalance newWB) {
			// 6500 is only kept when newWB is Temperature; in every other mode it is discarded.
			SetBalance(newWB, 6500);
		}

		#endregion

		#region Display functions

		public override string ToString() {
			// Texts and values are paired by index, so both arrays must keep the same length and
			// order.
			if (WhiteBalanceHelper.WhiteBalanceValues.Length != WhiteBalanceHelper.WhiteBalanceTexts.Length)
				throw new Exception("Assertion failure White Balance texts and values");

			for (int i = 0; i < WhiteBalanceHelper.WhiteBalanceTexts.Length; i++) {
				if (WhiteBalance == WhiteBalanceHelper.WhiteBalanceValues[i])
					return WhiteBalanceHelper.WhiteBalanceTexts[i];
			}

			// A mode missing from the values array falls back to the first text.
			return WhiteBalanceHelper.WhiteBalanceTexts[0];
		}
		#endregion

		public override bool Equals(object obj) {
			Settings.WhiteBalanceValue otherWB = obj as Settings.WhiteBalanceValue;
			// The temperature is compared only in Temperature mode. In fixed modes, an equal mode
			// already implies an equal reported temperature.
			return otherWB != null &&
				(WhiteBalance == otherWB.WhiteBalance) &&
				(WhiteBalance != EWhiteBalance.Temperature || Temperature == otherWB.Temperature);
		}
	}

	/// <summary>
	/// Represents a set of calculations for one specific photographe
	/// </summary>
	/// The data set: sets of White Balance (WB) data for a set of photos
	/// Each WhiteBalanceInfoPerPhoto object represents all the necessary information for a processed White Balance for one photo
	/// Obtained from IPhotoProcessor.GetDelta()
	/// Note: at the moment, this instance assumes the ordering "real-world" ordering of the photo from under to over
	/// This is why I assume there is an order key, which is the index of the photo in the ordered collection
	public class WhiteBalanceInfoPerPhoto {
		/// <summary>
		/// increasing exposure order (lowest exposure first)
		/// </summary>
		private int indexOrderByIncreasingEV;
		/// <summary>
		/// Whether the EV is positive or negative
		/// </summary>
		private EEXposureSide exposureSide;
		/// <summary>
		/// the EV value, if applicable
		/// </summary>
		private float valueEV;
		/// <summary>
		/// The white balance class representing all values for WB calculation and sampling
		/// </summary>
		private WhiteBalanceValue whiteBalance;

		public int IndexOrderByIncreasingEV {
			get { return indexOrderByIncreasingEV; }
			set { indexOrderByIncreasingEV = value; }
		}

		public EEXposureSide ExposureSide {
			get { return exposureSide; }
			set { exposureSide = value; }
		}

		public float ValueEV {
			get { return valueEV; }
			set { valueEV = value; }
		}

		public WhiteBalanceValue WhiteBalance {
			get { return whiteBalance; }
			set { whiteBalance = value; }
		}

		/// <summary>
		/// Used for display in lists
		/// </summary>
		/// <returns></returns>
		public override string ToString() {
			return WhiteBalanceHelper.GetHumanReadableEV(ValueEV);
		}

		/// <summary>
		/// Gets an object with all the data information for display
		/// </summary>
		public object[] GetAsDataRow() {
			object temperature = WhiteBalance.Temperature;
			// AsShot and ApplyAll show an empty cell instead of the integer Temperature would
			// report for them. The second column is the WhiteBalanceValue itself, shown through
			// its ToString.
			if (WhiteBalance.WhiteBalance == EWhiteBalance.AsShot ||
				WhiteBalance.WhiteBalance == EWhiteBalance.ApplyAll)
				temperature = "";
			return new object[] {
					WhiteBalanceHelper.GetHumanReadableEV(ValueEV),
					WhiteBalance,
					temperature };
		}
	}

	/// <summary>
	/// Class for a collection of per-photo White balance settings
	/// </summary>
	/// <remarks>
	/// Also provides a facade to process the White Balance for a list of photos and shortcuts to major WB related functionality
	/// Constructs the internal data collection from model data obtained as output for white balance calculation in the processor
	/// </remarks>
	public class WhiteBalanceInfos {
		public List<WhiteBalanceInfoPerPhoto> photosWB;

		/// <summary>
		/// Gets the count of white balance infos.
		/// </summary>
		/// <value>The count.</value>
		public int Count {
			get { return photosWB.Count; }
		}

		/// <summary>
		/// Gets the <see cref="AldeFen.Processing.Settings.WhiteBalanceInfoPerPhoto"/> at the specified orderedIndex.
		/// </summary>
		/// <value>The <see cref="AldeFen.Processing.Settings.WhiteBalanceInfoPerPhoto"/>.</value>
		public WhiteBalanceInfoPerPhoto this[int orderedIndex] {
			get {
				// Looks up by exposure rank, not by list position, with a linear scan. An
				// unmatched rank yields null, so callers must handle null.
				foreach (WhiteBalanceInfoPerPhoto wbValue in photosWB) {
					if (wbValue.IndexOrderByIncreasingEV == orderedIndex)
						return wbValue;
				}
				// we should probably never reach this point (unless for errors)
				Debug.Write("Invalid index in WB Array");
				return null;
			}
		}


		public WhiteBalanceInfoPerPhoto GetWhiteBalanceForPhoto(int photoIndex) {
			// photoIndex is the list position, which equals the photo's position in the delta
			// array. Out of range yields null.
			if (photoIndex >= 0 && photoIndex < photosWB.Count)
				// HDR Generation may change the order of the photos used in the generation
				// At the moment, we can assume it doesn't
				return photosWB[photoIndex];
			return null;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WhiteBalanceInfos"/> class.
		/// Requires an initialized instance of the white balance calculation as input, mostly to use the projection list for calculation
		/// </summary>
		/// <param name="srcProcessor">The src processor.</param>
		public WhiteBalanceInfos(PhotoProcessor srcProcessor) {
			// photosWB keeps the delta order, one entry per delta, each tagged with its rank.
			float[] delta = srcProcessor.GetDelta();
			int array_len = delta.Length;
			int[] order = new int[array_len];
			// order is read below as photo indices by rank. order[array_len / 2] is taken as the
			// middle photo, and Array.IndexOf(order, i) as photo i's rank. An empty delta array
			// makes order[0] throw.
			InteropPM.fClassementCroissant(array_len, delta, order);

			// Normalize everything by dividing it by the image in the middle
			int middleImageIndex = order[array_len / 2];

			// The middle is order[array_len / 2]. With 5 photos that is rank 2, the third. With 4
			// photos it is rank 2, the upper of the two middle ones.
			float middleDelta = delta[middleImageIndex];
			photosWB = new List<WhiteBalanceInfoPerPhoto>(array_len);
			for (int i = 0; i < array_len; i++) {
				// EV is log2 of the ratio to the middle delta. Deltas of 4, 1 and 0.25 with a
				// middle of 1 give +2, 0 and -2. The middle photo always gets 0.
				float ev = (float)Math.Log(delta[i] / middleDelta, 2);
				EEXposureSide exposureSide = EEXposureSide.Zero;
				// A NaN EV (for example 0/0) is neither below nor above zero, so it stays on the
				// Zero side. A zero delta against a nonzero middle gives negative infinity, which
				// is NegativeSide.
				if (ev < 0) exposureSide = EEXposureSide.NegativeSide;
				else if (ev > 0) exposureSide = EEXposureSide.PositiveSide;


				// Each photo gets its own WhiteBalanceValue starting at AsShot, so SetBalance on
				// one photo never changes another. Array.IndexOf makes this loop quadratic in the
				// photo count.
				photosWB.Add(new WhiteBalanceInfoPerPhoto() {
					ValueEV = ev,
					ExposureSide = exposureSide,
					IndexOrderByIncreasingEV = Array.IndexOf(order, i),
					WhiteBalance = new WhiteBalanceValue()
				});
			}
		}

		#region Facade functions
		/// <summary>
		/// Applies a general white balance processing to the array photos
		/// </summary>
		public void ApplyWhiteBalance(EWhiteBalance newWB, int newTemp, bool applyToUnder, bool applyToNormal, bool applyToOver) {
			foreach (Settings.WhiteBalanceInfoPerPhoto wbValue in this.photosWB) {
				// Photos with an EV of exactly 0, including the middle one, count as normal.
				// Photos whose side matches no set flag keep their white balance unchanged.
				if ((applyToUnder && wbValue.ExposureSide == EEXposureSide.NegativeSide) ||
					(applyToNormal && wbValue.ExposureSide == EEXposureSide.Zero) ||
					(applyToOver && wbValue.ExposureSide == EEXposureSide.PositiveSide)) {
					wbValue.WhiteBalance.SetBalance(newWB, newTemp);
				} 
			}
		}
		#endregion
	}
}
