/*
 * Wraps an integer array of EXIF values and reads fields from fixed positions. Pairs of entries
 * form rational numbers, single entries hold integers, and ranges of entries hold packed ASCII
 * text for the model, capture time and lens data. Exposure, aperture and ISO combine into an
 * exposure value whose base-2 log BracketedSetFinder uses to tell bracket steps apart.
 */
using System;
using System.Text;
using System.Globalization;

namespace AldeFen
{
    public class ExifInfo
    {
        /// <summary>
        /// Start indices of the packed text regions; each region ends where the next begins, and
        /// lens data runs to index 59.
        /// </summary>
        public const int IndexModel = 23;
        public const int IndexTime = 39;
        public const int IndexLens = 44;
        int[] buffer;
        public ExifInfo(int[] buffer)
        {
            this.buffer = buffer;
        }
        /// <summary>
        /// Numerator over denominator; with double division a zero denominator yields infinity or
        /// NaN instead of an exception.
        /// </summary>
        public double Exposure { get { return (double)buffer[0] / (double)buffer[1]; } }
        public double ExposureValue
        {
            get
            {
                // For 1/100 s at f/4 and ISO 0 (so 100): 0.01 * 100 / 16 = 0.0625, whose log2 is
                // -4.
                int iso = this.ISO;
                if (iso == 0)
                    iso = 100; //default value if missing
                return Exposure * iso / (Aperture * Aperture);
            }
        }
        public double Log2ExposureValue
        {
            get
            {
                return Math.Log(ExposureValue, 2.0);
            }
        }
        public double Aperture { get { return (double)buffer[2] / (double)buffer[3]; } }
        public int ISO { get { return buffer[5]; } }
        public double FocalLength { get { return (double)buffer[10] / (double)buffer[11]; } }
        public int EmbeddedXmpOffset { get { return buffer[21]; } }
        public int EmbeddedXmpLength { get { return buffer[22]; } }
        /// <summary>
        /// Timestamp returns this value whenever the date is absent or fails to parse.
        /// </summary>
        static public readonly DateTime MissingDateTime = new DateTime(0);
        public DateTime Timestamp
        {
            get
            {
                // Five ints give 20 bytes, unpacked by BitConverter in machine byte order; the
                // first 19 bytes match the length of the "yyyy:MM:dd HH:mm:ss" pattern.
                byte[] datebuf = new byte[20];
                for (int i = IndexTime; i < IndexLens; i++)
                {
                    Array.Copy(System.BitConverter.GetBytes(buffer[i]), 0,
                        datebuf, (i - IndexTime) * 4, 4);
                }
                if (datebuf[0] == 0)
                    return MissingDateTime;
                string date = System.Text.Encoding.ASCII.GetString(datebuf, 0, 19);
                if (date.Trim() == "")
                    return MissingDateTime;
                try
                {
                    return DateTime.ParseExact(date, "yyyy:MM:dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
                }
                catch (FormatException)
                {
                    return MissingDateTime;
                }
            }
        }
        public string Model
        {
            get
            {
                // Sixteen ints fill the 64 bytes, and the text ends at the first zero byte, or at
                // the buffer end if there is none.
                byte[] modelBuf = new byte[64];
                for (int i = IndexModel; i < IndexTime; i++)
                {
                    Array.Copy(System.BitConverter.GetBytes(buffer[i]), 0,
                        modelBuf, (i - IndexModel) * 4, 4);
                }
                int nullpos = Array.IndexOf(modelBuf, (byte)0);
                if (nullpos == -1)
                    nullpos = modelBuf.Length;
                return System.Text.Encoding.ASCII.GetString(modelBuf, 0, nullpos);
            }
        }
        public byte[] LensInfo
        {
            get
            {
                if (buffer != null)
                {
                    // Indices 44 to 59 give 64 bytes; a leading zero byte means no lens data and
                    // yields null.
                    byte[] lensInfoBuf = new byte[64];
                    for (int i = IndexLens; i < 60; i++)
                    {
                        Array.Copy(System.BitConverter.GetBytes(buffer[i]), 0,
                            lensInfoBuf, (i - IndexLens) * 4, 4);
                    }
                    if (lensInfoBuf[0] == 0)
                        return null;
                    else
                        return lensInfoBuf;
                }
                else
                    return null;
            }
        }

        public override string ToString()
        {
            // Log2ExposureValue is argument 5 but is printed fourth.
            return string.Format("Exposure={0:F4} Aperture={1:F2} ISO={2:D} Log2Exposure={5:F4} Model={3} TimeStamp={4}",
                this.Exposure, this.Aperture, this.ISO, this.Model, this.Timestamp, this.Log2ExposureValue);
        }
    }
}
