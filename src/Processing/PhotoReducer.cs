/*
 * Applies optional chromatic-aberration and noise reduction to the input photo in place. Each
 * switch and the noise strength come from registry-backed settings, read through overridden
 * properties.
 */
using AldeFen.Processing.Settings;
using Quarevel.Misc;
using Quarevel.Utils;

namespace AldeFen.Processing
{
    public class PhotoReducer : PhotoProcessor
    {
        #region Properties

        /// <summary>
        /// Each getter reads the registry on every access and ignores whatever the setter stored in
        /// the base class.
        /// </summary>
        public override bool ReduceChromaticAberrations {
            get { return RegistryAccess.RawCorrectCA; }
            set { base.ReduceChromaticAberrations = value; }
        }

        public override ENoiseReductionType ReduceNoise {
            // The noise mode depends on the current InputPhoto's format, so InputPhoto must be set
            // before this is read.
            get { return RegistryAccess.CombinationSettings.GetReduceNoise("General",InputPhoto.ImageFormat); }
            set { base.ReduceNoise = value; }
        }

        public override int NoiseReductionStrength  {
            get { return RegistryAccess.RawReduceNoiseStrength; }
            set { base.NoiseReductionStrength = value; }
        }

        #endregion

        #region Constructors

        public PhotoReducer() {
            Name = "Reducer";
            this.settings = new LoadingSettings();
        }

        #endregion
        
        protected override void ProcessPhoto() {
            
            progress = 0;
            // Counts the enabled steps to get the progress total. With both enabled, the meter
            // shows 0 of 2 and then 1 of 2. Only the Medium noise type is counted and applied.
            int numOperations = (ReduceChromaticAberrations ? 1 : 0) + (ReduceNoise == ENoiseReductionType.Medium ? 1 : 0);
            
            if (ReduceChromaticAberrations) {
                MiscUtils.TraceMsg("({0}) Reducing CA", Name);
                ProgressMeter.SetProgress(LocalText.TextTxtReduceCA, progress++, numOperations);
                InputPhoto.ReduceCA();
            }

            if (ReduceNoise == ENoiseReductionType.Medium) {
                MiscUtils.TraceMsg("({0}) Reducing noise", Name);
                ProgressMeter.SetProgress(LocalText.TextTxtReduceNoise, progress++, numOperations);
                InputPhoto.ReduceNoise2(NoiseReductionStrength);
            }

            // The same photo object is passed on as the output.
            OutputPhoto = InputPhoto;
        }
    }
}
