/*
 * Splits a sequence of image files into exposure-bracketed sets. GetSets loads each file as a
 * PhotoImage and reads its EXIF exposure, aperture and timestamp. It then appends the image to a
 * running set until a time gap, the size limit, a format change or a repeated exposure closes that
 * set. A closed set is kept only if IsBracketedSet accepts its size, and the last open set gets
 * the same check after the loop. Only neighbouring images are compared, so sets form only when the
 * files arrive in capture order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Quarevel.Misc;
using Quarevel.Utils;

namespace AldeFen
{
    public class BracketedSetFinder
    {
        /// <summary>
        /// Inclusive bounds on set size; maxImages also closes a set once it holds that many
        /// images.
        /// </summary>
        int minImages;
        int maxImages;
        bool allowEvenSets;
        /// <summary>
        /// Largest allowed gap in seconds between consecutive shots; the RAW value applies when the
        /// incoming image is a raw file.
        /// </summary>
        double maxTimeDifference, maxTimeDifferenceRAW;
        /// <summary>
        /// Applies one time gap to both raw and non-raw images.
        /// </summary>
        public BracketedSetFinder(double maxTimeDifference, int minImages, int maxImages, bool allowEvenSets, Predicate<FileInfo> searchCriteria)
            : this(maxTimeDifference, maxTimeDifference, minImages, maxImages, allowEvenSets)
        {
        }
        /// <summary>
        /// Two exposures whose log2 values differ by less than this count as the same bracket step;
        /// for example -4.0 and -4.1 differ by 0.1, so the second one ends the set.
        /// </summary>
        double minLog2Diff = 0.2;
        public BracketedSetFinder(double maxTimeDifference, double maxTimeDifferenceRAW, int minImages, int maxImages, bool allowEvenSets)
        {
            this.maxTimeDifference = maxTimeDifference;
            this.maxTimeDifferenceRAW = maxTimeDifferenceRAW;
            this.minImages = minImages;
            this.maxImages = maxImages;
            this.allowEvenSets = allowEvenSets;
        }
        private static string ToString(int[] arr)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            bool first = true;
            foreach (int x in arr)
            {
                if (!first)
                    sb.Append(",");
                else
                    first = false;
                sb.Append(x);
            }
            sb.Append("]");
            return sb.ToString();
        }
        /// <summary>
        /// With minImages 3, maxImages 7 and even sets disallowed, sizes 3, 5 and 7 pass while 2, 4
        /// and 8 fail.
        /// </summary>
        private bool IsBracketedSet(ArrayList set)
        {
            if (set.Count < minImages || set.Count > maxImages)
                return false;
            else if (set.Count % 2 == 0 && !this.allowEvenSets)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Returns true at the first image whose log2 exposure value lies within minLog2Diff of the
        /// given one; an empty set gives false.
        /// </summary>
        private bool ContainsLog2Exposure(ArrayList set, double log2Exposure)
        {
            foreach(PhotoImage photo in set)
            {
                if(Math.Abs(photo.Info.ExifInfo.Log2ExposureValue - log2Exposure) < minLog2Diff)
                    return true;
            }
            return false;
        }
        /*Get sets from array of FileInfo sorted by time of image*/
        public PhotoImage[][] GetSets(IEnumerable<FileInfo> files)
        {
            // curSet holds the open run of consecutive images; retSet collects each accepted run
            // as a PhotoImage array.
            ArrayList curSet = new ArrayList();
            ArrayList retSet = new ArrayList();
            TimeSpan totalRead = TimeSpan.Zero, totalSort = TimeSpan.Zero;
            foreach (FileInfo file in files)
            {
                DateTime read1 = DateTime.Now;
                PhotoImage img = null;
                // A file that cannot be opened is skipped without closing the open set.
                try
                {
                    img = new PhotoImage(file.FullName, false);
                }
                catch (Exception)
                {
                    continue; // exception from invalid input, such as corrupt image
                }
                MiscUtils.TraceMsg("Finding set on {0}", file.FullName);
                MiscUtils.TraceMsg("***Elapsed for read image: {0}", ((float)(DateTime.Now - read1).TotalMilliseconds/1000.0f));
                totalRead += DateTime.Now - read1;
                DateTime sort1 = DateTime.Now;
                // Images with an unknown format, no EXIF buffer, zero exposure or aperture, or no
                // timestamp are skipped as well and leave the open set unchanged.
                if (img.ImageFormat != EImageFormatType.Unknown && img.ExifBuffer != null)
                {
                    ExifInfo info = img.Info.ExifInfo;
                    MiscUtils.TraceMsg("-- {0}: {1}", file.Name, info);
                    if (info.Exposure > 0 && info.Aperture > 0 && info.Timestamp != ExifInfo.MissingDateTime)
                    {
                        if (curSet.Count > 0)
                        {
                            PhotoImage lastElem = (PhotoImage)curSet[curSet.Count - 1];
                            DateTime lastElemTime = lastElem.Info.ExifInfo.Timestamp;
                            // The gap runs from the previous shot's timestamp to this shot's
                            // timestamp minus its exposure; a previous shot at 10:00:00 and this
                            // one stamped 10:00:02 with a 1 s exposure give a 1 s gap.
                            DateTime thisElemTime = info.Timestamp.AddSeconds(-info.Exposure);
                            TimeSpan diff = thisElemTime.Subtract(lastElemTime);
                            MiscUtils.TraceMsg("-- Time from last one: {0}", diff.TotalSeconds);
                            double maxTime = img.IsRaw ? maxTimeDifferenceRAW : maxTimeDifference;
                            // Any one of these closes the open set before this image is added, so
                            // the image starts the next set; the absolute value also lets a
                            // slightly negative gap pass.
                            if (Math.Abs(diff.TotalSeconds) > maxTime
                                    || curSet.Count >= maxImages
                                    || lastElem.ImageFormat != img.ImageFormat
                                    || ContainsLog2Exposure(curSet, info.Log2ExposureValue))
                            {
                                // The logged reason names only the first matching condition, in
                                // this order.
                                MiscUtils.TraceMsg("-- End of set.  Reason:");
                                if (diff.TotalSeconds > maxTimeDifference)
                                {
                                    MiscUtils.TraceMsg("-- Time between photos too long: {0}", diff.TotalSeconds);
                                }
                                else if (curSet.Count >= maxImages)
                                {
                                    MiscUtils.TraceMsg("-- Too many photos in set: already have {0}", curSet.Count);
                                }
                                else if (lastElem.ImageFormat != img.ImageFormat)
                                {
                                    MiscUtils.TraceMsg("-- Format switch: old format: {0}, new format: {1}", lastElem.ImageFormat, img.ImageFormat);
                                }
                                else
                                {
                                    MiscUtils.TraceMsg("-- Set already contains log2 exposure similar to {0}", info.Log2ExposureValue);
                                }
                                // A closed run that fails the size check is dropped rather than
                                // returned.
                                if (IsBracketedSet(curSet))
                                {
                                    retSet.Add(curSet.ToArray(typeof(PhotoImage)));
                                    MiscUtils.TraceMsg("-- Adding set of length " + curSet.Count);
                                }
                                else
                                {
                                    MiscUtils.TraceMsg("-- Set length {0}: Not a set.", curSet.Count);
                                }
                                curSet.Clear();
                            }
                        }
                        // Reached both for the first image of a run and for images that continue
                        // it.
                        curSet.Add(img);
                    }
                }
                MiscUtils.TraceMsg("***Elapsed for sorting: {0}", ((float)(DateTime.Now - sort1).TotalMilliseconds/1000.0f));
                totalSort += DateTime.Now - sort1;
            }
            MiscUtils.TraceMsg("***Total Elapsed reading image : {0}\n" +
                            "***Total Elapsed sorting : {1}\n", 
                            ((float)totalRead.TotalMilliseconds/1000.0f), 
                            ((float)totalSort.TotalMilliseconds/1000.0f));
            //Catches the last remaining set if necessary
            if (IsBracketedSet(curSet))
            {
                // The final run meets no closing condition inside the loop, so it is checked here.
                retSet.Add(curSet.ToArray(typeof(PhotoImage)));
                MiscUtils.TraceMsg("-- Adding set of length " + curSet.Count);
            }
            // Each element of the result is one set, in input order.
            return (PhotoImage[][])retSet.ToArray(typeof(PhotoImage[]));
        }
    }
}
