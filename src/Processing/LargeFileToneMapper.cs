/*
 * Tone-maps a single image file on disk by passing it to a Converter batch job instead of loading
 * it through the usual photo pipeline. The constructor records the source path, the destination
 * path and the output format, and turns off image loading and alignment. ProcessPhoto then builds
 * the Converter, picks the tone-mapping operation from Method and runs it. Progress from the
 * converter comes back through two event handlers into ProgressMeter. An out-of-memory process
 * failure is rethrown as OutOfMemoryException.
 */
using System;
using Quarevel.Utils;
using Quarevel.Misc;
using Quarevel.Misc.Exceptions;
using System.Windows.Forms;
using AldeFen.Processing.Batch;
using System.IO;

namespace AldeFen.Processing
{
    public class LargeFileToneMapper : ToneMapper
    {
        private EImageFormatType destFormat;
        private string largeFileName;
        private string destFile;

        #region Properties

        /// <summary>
        /// ProcessPhoto reads this when it runs, so changing it after construction changes where
        /// the output is written.
        /// </summary>
        public string DestinationFile {
            get { return destFile; }
            set { destFile = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Loading, batch loading and alignment are switched off because ProcessPhoto gives the
        /// converter the file path, not a loaded buffer.
        /// </summary>
        public LargeFileToneMapper(EToneMappingMethod method, string fileName, string destFileName, EImageFormatType destFormat)
            : base(method)
        {
            Name = "LargeToneMapper";
            largeFileName = fileName;
            destFile = destFileName;
            this.destFormat = destFormat;
           
            // ensure tonemapping method
            Method = method;
            
            // offset loading and aligning
            loadAsBatch = false;
            doLoadImages = false;
            AlignImages = false;
        }

        #endregion

        protected override void ProcessPhoto() {

            try {
                // Only the converter flag that matches Method is true. With Method set to
                // ToneCompressor, ToneCompress is true and DetailsEnhance and ContrastOptimize are
                // false. The output folder is taken from the destination path.
                Converter converter = new Converter();
                converter.InputImages = new string[] { largeFileName };
                converter.OutputImages = new string[] { destFile };
                converter.OutputImageFormat = destFormat;
                converter.ConversionType = EConvertType.Process;
                converter.OutputPath = FileUtils.GetFilePath(destFile);

                converter.DetailsEnhance = (Method == EToneMappingMethod.DetailsEnhancer);
                converter.ToneCompress = (Method == EToneMappingMethod.ToneCompressor);
                converter.ContrastOptimize = (Method == EToneMappingMethod.Contrast);
                converter.RemoveWatermark = false;
                converter.GenerateHdr = false;

                converter.ScratchDisk = 1;

                // The handlers are attached before StartBatchProcess, so progress from the whole
                // run reaches ProgressMeter.
                converter.BatchProgressedLocally += new QuarevelEvents.BatchProgressNumberHandler(BatchProgressedLocally);
                converter.BatchProgressing += new QuarevelEvents.BatchProgressHandler(BatchProgressing);

                // set tonemapping params
                converter.DetailsEnhancerSettings = CurrentSettings;
                converter.ToneCompressorSettings = CurrentSettings;
                converter.ContrastOptimizerSettings = CurrentSettings;

                converter.IsLargeFileToneMapper = true;
                
                converter.ProgressMeter = ProgressMeter;

                converter.StartBatchProcess();
            } catch(Exception e) {
                // A ProcessException whose ReturnCode is OUTOFMEMORY becomes an
                // OutOfMemoryException with the localized message and the original as inner
                // exception. Every other exception is rethrown unchanged by the bare throw, which
                // keeps its stack trace.
                if(e is QuarevelException) {
                    if(e is ProcessException) {
                        ProcessException pe = e as ProcessException;
                        if(pe.ReturnCode == ReturnCode.OUTOFMEMORY) {
                            throw new OutOfMemoryException(LocalText.TextMsgOutOfMemCombine, pe);
                        }
                    }
                }
                throw;
            }            
        }

        protected override void PostProcess() {
        }

        /// <summary>
        /// Only checks that the source file exists. isIntegre records the result, and a missing
        /// file raises an exception that names the path.
        /// </summary>
        public override void CheckIntegrity()   {
            FileInfo fileInfo = new FileInfo(largeFileName);
            isIntegre = fileInfo.Exists;

            if (! isIntegre)
                throw new Exception("Unable to find file to process (" + largeFileName + ")");
        }

        /// <summary>
        /// Set once numeric progress arrives, so later message-only events no longer overwrite it
        /// with 0 of 1.
        /// </summary>
        private bool localProgressReported = false;

        private void BatchProgressedLocally(int curVal, int maxVal) {
            localProgressReported = true;
            ProgressMeter.SetProgress(this.ToneMappingMessage, curVal, maxVal);
        }
        
        /// <summary>
        /// Message events carry no numbers, so until a numeric update has arrived the meter shows 0
        /// of 1 under the tone-mapping message.
        /// </summary>
        private void BatchProgressing(string progressMessage, ELoggingType messageType) {
            if(!localProgressReported)
                ProgressMeter.SetProgress(this.ToneMappingMessage, 0, 1);
        }
    }
}
