using System;
using System.Collections.Generic;
using System.Text;
using Quarevel.Misc;

namespace AldeFen.Processing
{
    /// <summary>
    /// Checkable Photo
    /// </summary>
    public class CheckablePhoto
    {
        /// <summary>
        ///  Photo
        /// </summary>
        public PhotoImage photo;

        /// <summary>
        ///  IsChecked
        /// </summary>
        public bool isChecked;

        /// <summary>
        ///  PixelIntensityAtPerc - Array of 10 percentiles - even if we only use 5 of them
        /// </summary>
        public int[] pixelIntensityAtPerc;

        /// <summary>
        /// Constructor
        /// </summary>
        public CheckablePhoto(PhotoImage thephoto, bool ischecked)
        {
            // The percentile array is computed on demand if the photo lacks one. The field then
            // holds the same array instance as the photo.
            this.isChecked = ischecked;
            this.photo = thephoto;

            if (this.photo.PixelIntensityAtPerc == null)
                this.photo.CalculateHistogramPercentile();
            
            this.pixelIntensityAtPerc = this.photo.PixelIntensityAtPerc;
        }
    }

    /// <summary>
    /// Analyze various aspects of a set of source images
    /// </summary>
    public class BracketedPhotosAnalyzer
    {
        private static string strHtmlStart
        {
            get {
                // Rebuilt on every access, so a skin change applies to the next report. Doubled
                // braces in the format string produce literal CSS braces.
                string bgColor = (!RegistryAccess.UseLightUISkin ? "background-color: #494949; color: #F2F2F2; " : "background-color: #fff; color: black; ") ;
                string fontSpecs = "padding-top: 0; margin-top:1px; padding-left: 4px; padding-right: 3px; font-size: .75em; font-family: tahoma, verdana; " ;
                StringBuilder sb = new StringBuilder(string.Format("body {{ {0} {1} }}", fontSpecs, bgColor));
                sb.Append(" p {	margin:0; padding-bottom: 5pt;}  ul {margin:0; padding:0; padding-top: 4pt;}  ul.list li {padding-bottom: 9pt; padding-left: 0px; margin-left: 15px; margin-bottom: 0; list-style-position: outside; list-style-type: circle;} ");
                return string.Format("<head><style type='text/css'> {0} </style></head><body>", sb.ToString()); 
            }
        }

        private static string strHtmlEnd { get { return "</body></html>"; } }
        /// <summary>
        /// Written only when analysis goes to step 2. It holds one entry per checked photo: the
        /// photo's 95th-percentile level if it is an exclusion candidate, or -1 otherwise.
        /// </summary>
        public static int[] excludedPhotosArr = null;

        /// <summary>
        /// Analyse Source Images - The whole analysis is hand coded here - no libray was used.
        /// Returns the recommendation HTML string.
        /// </summary>
        /// <param name="allPhotos">sources</param>
        /// <param name="isGoingToStep2">whether popup dialog should proceed to step 2 of the dialog - if so there's nothing to return here</param>
        /// <returns>the html string with info and advice for the useeg</returns>
        public static string analyseSourcePhotos(List<CheckablePhoto> allPhotos, bool isGoingToStep2)
        {
            int nbTotalPhotos = allPhotos.Count;

            // step 1 - count number of checked photos
            int nbOfCheckedPhotos = 0;
            int i = 0;
            for (; i < nbTotalPhotos; i++)
                if (allPhotos[i].isChecked)
                    nbOfCheckedPhotos++;

            // declare what's going to go in the final recommendation HTML
            Dictionary<string, string> advicesMap = new Dictionary<string, string>(5);
            string str = null;

            // prepare other variables that will be re-used within the loops below and cannot be declared within the loops
            int minPercentileIntensity = 256;		//level of darkest Photo
            int indexDarkestPhoto	= -1;		//number of Darkest Photo
            int pLevel5 = 0;	// local un-instanciated pixel intensity at percentile level 5
            int maxLevel5			= -1;		//level of Brigtest Photo
            int[] pixelsIntensitiesArr	= null;		// array returned by call to PercentileHisto
            int pLevel95 = 0;	// local un-instanciated pixel intensity at percentile level 95th
            int pLevel50 = 0;	// local un-instanciated pixel intensity at the level below
            int indexExclusionCandidate = -1;
            int indexBrightestPhoto = -1;
            int exclusionCandidateLevel95	= -1;
            int vVal			= 0;
            int level25		= 0;
            int crS			= 0;
            // Indexed by j, the position among checked photos rather than in allPhotos. The same
            // indexing applies to every per-photo list below.
            int[] exclusionCandidateLevels = new int[nbOfCheckedPhotos];	// level of the photos that may be excluded, -1 otherwise
            for (i = 0; i < nbOfCheckedPhotos; i++)
                exclusionCandidateLevels[i] = -1;

            // for exif check
            List<float> exifEVarr = new List<float>();
            List<int[]> pixelIntensityAtPercFullArr = new List<int[]>();
            float prevSS = 0.0f;
            float prevAper = 0.0f;
            float aperture = 0.0f;
            float exposureTime = 0.0f;
            int prevISO = 0;
            int currentISO = 0;
            bool flagSS = false;
            bool flagAp = false;
            bool flagISO = false;        

            #region analyse source photos - first loop to set-up there several variables

            //--- First go through all without caring about any step2 display "exclude" thing.
            int j=0;
            for (i = 0; i < nbTotalPhotos; i++)
            {
                CheckablePhoto currentCP = allPhotos[i];

                if (currentCP == null || !currentCP.isChecked)
                    continue;

                // EXIF values are read as rationals: [0]/[1] is exposure time, [2]/[3] is the
                // f-number, and [5] is ISO. When a denominator is 0, the value from the previous
                // photo is kept.
                int[] exifArr = currentCP.photo.ExifBuffer;
                if ((exifArr != null) && (exifArr.Length > 0))
                {
                    // The exifEV array contains the EV values of very photo (if calculated)
                    if (exifArr[1] > 0)			// ExpTime
                        exposureTime = ((float)exifArr[0]) / ((float)exifArr[1]);
                    if (exifArr[3] > 0)			// FNumb
                        aperture = (float)exifArr[2] / (float)exifArr[3];
                    currentISO = exifArr[5];			// ISO
                    // The baseline is taken again on each photo until at least one EV has been
                    // added.
                    if (exifEVarr.Count<1)
                    {
                        prevSS = exposureTime; prevAper = aperture; prevISO = currentISO;                   
                    } 
                    else
                    {
                        if (exposureTime!=prevSS)
                            flagSS = true;
                        if (aperture != prevAper)
                           flagAp = true;
                        if (currentISO != prevISO)                        
                             flagISO = true;
                    }
                    if (exifArr[1] > 0 && exifArr[3] > 0 && exposureTime>0)
                    {
                        // EV here is N²/t scaled by ISO/100, so larger values mean a darker
                        // exposure. For example, f/8 at 1/125 s and ISO 200 gives 64*125*2 =
                        // 16000.
                        float EV = (float) (aperture * aperture)/ exposureTime; 
                        if (exifArr[5] > 0)		// ISO  
                            EV = EV * ((float)currentISO / 100);

                        // EIV values
                        exifEVarr.Add(EV);
                    } 
				}

                // -----------
                // This is for the report on over/underexposure level
                pixelIntensityAtPercFullArr.Add(currentCP.pixelIntensityAtPerc);
                pixelsIntensitiesArr = currentCP.pixelIntensityAtPerc;

                //-- for DarkestPhoto -- looking for photo with lowest 5id % pixel intensity, then 95 %etc.
                pLevel5			= pixelsIntensitiesArr[2];
                // The strict comparison keeps the first photo on ties. The loop after the EXIF
                // checks breaks ties using other percentiles.
                if (pLevel5 < minPercentileIntensity)
                {			// Lowest level5%	=> DarkestPhoto
                    minPercentileIntensity	= pLevel5;
                    indexDarkestPhoto	= j;
                }

                if (pLevel5 > maxLevel5)
                {			// Heighest 5%		=> BrigtestPhoto
                    maxLevel5			= pLevel5;
                    indexBrightestPhoto		= j;
                }

                //-- photos dark enough to be candidates for exclusion
                pLevel50				= pixelsIntensitiesArr[3];
                pLevel95				= pixelsIntensitiesArr[4];
                // A photo is an exclusion candidate only when it is dark at both the median (below
                // 60) and the 95th percentile (below 120). The brightest such candidate is the one
                // tracked.
                if (pLevel95 < 120 && pLevel50 < 60)
                {
                    exclusionCandidateLevels[j] = pLevel95;
                    if (pLevel95 > exclusionCandidateLevel95)
                    {
                        indexExclusionCandidate = j;
                        exclusionCandidateLevel95 = pLevel95;
                    }
                }

                j++;
            } // done analyzing all source images


            // ----------
            // check that the number of photos selected is the same as the number of CheckablePhoto in the list
            if (pixelIntensityAtPercFullArr.Count != nbOfCheckedPhotos)
                return string.Empty;
            #endregion

            #region Verify EXIF Spacing

            float max1 = 0f;	// maximum number of EVs
            float min1 = 0f;	// minimum number of EVs
            float logMaxMin;	// log deciaml that combines min1 and max1 directly

            //--- If IF we went through step 1 we have some exif data
            if ((exifEVarr.Count == nbOfCheckedPhotos) && (nbOfCheckedPhotos > 1))
            {
                // Reorder EIV -- then calculate maximum number of EVS Between exposures
                float[] exifEVs	= new float[nbOfCheckedPhotos];
                int[] ascendingOrder		= new int[nbOfCheckedPhotos];

                if (exifEVs != null && ascendingOrder != null)
                {
                    // sort the values
                    for (i=0; i<nbOfCheckedPhotos; i++)
                        exifEVs[i] = exifEVarr[i];
                    // ascendingOrder[0] is used as the lowest EV and ascendingOrder[n-1] as the
                    // highest.
                    InteropPM.fClassementCroissant(nbOfCheckedPhotos, exifEVs, ascendingOrder);

                    //max-min
                    pixelsIntensitiesArr	= pixelIntensityAtPercFullArr[ascendingOrder[nbOfCheckedPhotos-1]];	// max
                    vVal		= pixelsIntensitiesArr[4];
                    // Levels are floored at 1 so the products stay positive and the log ratio
                    // stays defined.
                    if (vVal<1)
                        vVal=1;				// Do not want null value
                    max1 = vVal * exifEVarr[ascendingOrder[nbOfCheckedPhotos-1]];

                    pixelsIntensitiesArr	= pixelIntensityAtPercFullArr[ascendingOrder[0]];					// min
                    level25		= pixelsIntensitiesArr[1];
                    if (level25<1)
                        level25 =1;			// Do not want null value
                    min1 = level25 * exifEVarr[ascendingOrder[0]];

                    // mini et maxi
                    if ((max1>0) && (min1>0))
                        logMaxMin	= (float)System.Math.Log(max1/min1,2);
                    else
                        logMaxMin	= 0.0f;

                    // Difference between max and min (in EV)
                    float deltaEV	= 0.0f;
                    float ev1		= exifEVarr[ascendingOrder[0]];
                    float evTemp		= 0.0f;
                    float evSomme	= 0.0f;
                    int	nbre	= 0;

                    j=1;
                    // Sums the ratios between consecutive EVs and counts equal neighbours
                    // separately. For example, EVs 100, 400 and 1600 give 4+4 = 8, divided by 2
                    // steps is 4, and log2 of that is 2 EV. If all EVs are equal, 0/0 gives NaN
                    // and neither threshold fires.
                    for (; j<nbOfCheckedPhotos; j++)
                    {
                        evTemp		= exifEVarr[ascendingOrder[j]];
                        if (evTemp == ev1)
                            nbre++;
                        else
                            if (ev1>0)
                                evSomme += (evTemp / ev1);
                        ev1		= evTemp;
                    }

                    // Advice message on the spacing (only when the full checked set is valid)
                    if (nbOfCheckedPhotos==nbTotalPhotos)
                    {
                        deltaEV		= evSomme / (nbOfCheckedPhotos - nbre - 1);
                        deltaEV		= (float) System.Math.Log(deltaEV, 2);

                        str	= null;								// no recommendation if ok
                        if (deltaEV > 2.5)
                            str = LocalText.TextExposureReportSpacingTooLarge;
                        // The narrow-spacing check comes second and wins if both apply. It applies
                        // only to sets of five or more.
                        if (deltaEV < 0.6 &&  nbTotalPhotos >= 5 )
                            str = LocalText.TextExposureReportSpacingTooNarrow;
                        if (str != null)
                            advicesMap["RecommendationSpacing"] = str;
                    }
                }

                // ------
                // "Shooting mode" message
                str = null;
                // An aperture change takes precedence over an ISO change.
                if (flagAp)
                    str = LocalText.TextExposureReportApertureChanged;
                else
                    if (flagISO)
                        str = LocalText.TextExposureReportIsoChanged;
                if (str != null)
                    advicesMap["RecommendationShootingMode"] = str;

                // ------
                // "IS0 is too high" message
                if (!flagISO && prevISO > 800) 
                {
                    str = LocalText.TextExposureReportIsoTooHigh;
                    advicesMap["RecommendationISO"] = string.Format(str, prevISO);
                }
            }


            // ---------------
            // Check the exposure around maximum
            for (i=0; i<nbOfCheckedPhotos; i++)
            {
                pixelsIntensitiesArr = pixelIntensityAtPercFullArr[i];
                vVal				= pixelsIntensitiesArr[2];	// 5%			= min
                level25			= pixelsIntensitiesArr[1];	// Level 25%	= max
                crS				= pixelsIntensitiesArr[4];	// Level 95%
                // Among photos sharing the lowest 5th percentile, the one with the lower 95th
                // percentile counts as darkest. Among photos sharing the highest 5th percentile,
                // the one with the higher 25th percentile counts as brightest.
                if (vVal == minPercentileIntensity && i != indexDarkestPhoto)
                {
                    if (crS < (pixelIntensityAtPercFullArr[indexDarkestPhoto])[4])
                        indexDarkestPhoto = i;	// If lowest 5% = minLevel95% and photo Is i, number of Destest Photo becomes i
                }
                if (vVal == maxLevel5 && i != indexBrightestPhoto)
                {
                    if (level25 > pixelIntensityAtPercFullArr[indexBrightestPhoto][1])
                        indexBrightestPhoto = i;	// if highest 5% = maxlevel5% and photo id i, number of Brigter photo becomes i
                }
            }

            int posDarkest = 0;	// coverage by the most underexposed photo
            int posBrightest = 0;	// coverage by the most overexposed photo
            int level50 = 0;	// Level 50%
            int level95 = 0;

            // Verify in the most overexposed photo the coverage of dark areas
            pixelsIntensitiesArr	= pixelIntensityAtPercFullArr[indexBrightestPhoto];
            level25		= pixelsIntensitiesArr[1];
            // Brightest photo: a 25th percentile above 25 covers the shadows, 1..25 is borderline
            // (-1), and 0 is not covered (-2).
            if (level25 > 25)
                posBrightest = 1;
            else
                if (level25 > 0)
                    posBrightest = -1; 
                else
                    posBrightest = -2;

            // Verify in the most underexposed photo the coverage of bright areas
            pixelsIntensitiesArr	= pixelIntensityAtPercFullArr[indexDarkestPhoto];
            level50		= pixelsIntensitiesArr[3];
            level95			= pixelsIntensitiesArr[4];	// Level 95%
            // Darkest photo: a 95th percentile below 250 covers the highlights. Otherwise a median
            // below 255 is borderline (-1), and a saturated median is -2.
            if (level95 < 250)
                posDarkest = 1;
            else
                if (level50 < 255)
                    posDarkest = -1;
                else
                    posDarkest = -2;

            // "ReportCoverHL" is the full message with the recommendation of number of photos
            bool moreExpHL = !flagISO && prevISO < 400;
            switch (posBrightest)
            {
                case 1:
                    str = LocalText.TextExposureReportMostOverGood;
                    break;
                case -1:
                    str = LocalText.TextExposureReportMostOverNotDarkEnough;

                    str = string.Format("{0}<p style='padding-top: 3px; padding-bottom: 0; margin-bottom: 0;'>{1}</p>", str,
                        (moreExpHL) ? LocalText.TextExposureReportIfTooDarkOrISO400 : LocalText.TextExposureReportIfTooDarkAddMore);
                    break;
                case -2:
                    str = LocalText.TextExposureReportMostOverMayNotCover;
                    str = string.Format("{0}<p style='padding-top: 3px; padding-bottom: 0; margin-bottom: 0;'>{1}</p>", str,
                        (moreExpHL) ? LocalText.TextExposureReportIncreaseISO : LocalText.TextExposureReportBetterAddOver);
                    break;
            }
            advicesMap["ReportCoverHL"] = str;

            // "ReportCoverSH" is the full message with the recommendation of number of photos
            switch (posDarkest)
            {
                case 1:
                    str = LocalText.TextExposureReportMostUnderGood;
                    break;
                case -1:
                    str = LocalText.TextExposureReportMostUnderNotLightEnough;
                    break;
                case -2:
                    str = LocalText.TextExposureReportBrightNotCovered;
                    break;
            }
            advicesMap["ReportCoverSH"] = str;


            #endregion

            // -----------
            // Check the intensity index of most underexposed picture to see whether concerned photos are not too dark
            // If not, propose to remove it 
            if (indexExclusionCandidate >= 0)
            {
                bool mayLeaveOut = false;
                bool isThereNotSaturatedPix = false;
                bool isThereSaturatedPix = false;
                // Looks only at non-candidates. The first one whose 95th percentile is below 250
                // ends the search, and no exclusion advice follows.
                for (i=0; i < nbOfCheckedPhotos; i++)
                {
                    if (exclusionCandidateLevels[i] != -1)
                        continue;

                    pixelsIntensitiesArr = pixelIntensityAtPercFullArr[i];
                    crS = pixelsIntensitiesArr[3];
                    level95 = pixelsIntensitiesArr[4];
                    if (level95 < 250)
                    {
                        isThereSaturatedPix = true;
                        break;
                    }
                    if (crS < 250)
                        isThereNotSaturatedPix = true;
                }
                if (isThereSaturatedPix || isThereNotSaturatedPix)
                {
                    if (!isThereSaturatedPix)
                        mayLeaveOut = true;
                }
                else
                {
                    // When every non-candidate is bright at both the median and the 95th
                    // percentile, a candidate above 60 is kept. It is removed from the step-2
                    // exclusion list and reported only as quite dark.
                    level95 = exclusionCandidateLevels[indexExclusionCandidate];
                    if (level95 > 60)
                    {
                        exclusionCandidateLevels[indexExclusionCandidate] = -1;
                        str = (indexExclusionCandidate == indexDarkestPhoto) 
                            ? LocalText.TextExposureReportUnderQuiteDarkSingle : LocalText.TextExposureReportUnderQuiteDarkMulti;
                        advicesMap["ReportTooDark"] = str;
                    }
                    else
                        mayLeaveOut = true;
                }
                if (mayLeaveOut)
                {
                    str = (indexExclusionCandidate == indexDarkestPhoto) 
                        ? LocalText.TextExposureReportUnderTooDarkSingle  : LocalText.TextExposureReportUnderTooDarkMulti;
                    advicesMap["ReportTooDark"] = str;
                }
            }

            // Step 2 publishes the exclusion levels and returns null instead of a report.
            if (isGoingToStep2)
            {
                excludedPhotosArr = new int[nbOfCheckedPhotos];
                for (i=0; i < nbOfCheckedPhotos; i++)
                {
                    excludedPhotosArr[i]	= exclusionCandidateLevels[i];
                }
                return null; // don't show report
            }
            else
                if (advicesMap.Count < 1)
                    return string.Empty;
                else
                    if (!advicesMap.ContainsKey("ReportCoverSH") || advicesMap["ReportCoverSH"] == null ||  
                        !advicesMap.ContainsKey("ReportCoverHL") || advicesMap["ReportCoverHL"] == null)
                        return string.Empty;
                    else
                    {
                        string introHtml = string.Format("<p style='padding-top: 10px;'>{0}</p><ul class='list'>",LocalText.TextExposureReportFirstSentence); 
                        StringBuilder builder = new StringBuilder(string.Format("{0} {1}", strHtmlStart, introHtml)); 

                        // List items follow a fixed order: coverage first, then darkness, spacing,
                        // shooting mode and ISO.
                        if (advicesMap.ContainsKey("ReportCoverSH"))
                        {
                            str = advicesMap["ReportCoverSH"];
                            if (str != null)
                                builder.AppendFormat("<li>{0}</li>", str);
                        }
                        if (advicesMap.ContainsKey("ReportCoverHL"))
                        {
                            str = advicesMap["ReportCoverHL"];
                            if (str != null)
                                builder.AppendFormat("<li>{0}</li>", str);
                        }
                        if (advicesMap.ContainsKey("ReportTooDark"))
                        {
                            str = advicesMap["ReportTooDark"];
                            if (str != null)
                                builder.AppendFormat("<li>{0}</li>", str);
                        }

                        if (advicesMap.ContainsKey("RecommendationSpacing"))
                        {
                            str = advicesMap["RecommendationSpacing"];
                            if (str != null)
                                builder.AppendFormat("<li>{0}</li>", str);
                        }
                        if (advicesMap.ContainsKey("RecommendationShootingMode"))
                        {
                            str = advicesMap["RecommendationShootingMode"];
                            if (str != null)
                                builder.AppendFormat("<li>{0}</li>", str);
                        }
                        if (advicesMap.ContainsKey("RecommendationISO"))
                        {
                            str = advicesMap["RecommendationISO"];
                            if (str != null)
                                builder.AppendFormat("<li>{0}</li>", str);
                        }
                        builder.Append("</ul>");

                        builder.Append(strHtmlEnd);

                        return builder.ToString();
                    }
        }
    }
}
