/*
 * Subclass of XmpSettings that adds no properties: every override is empty, LoadXmpParams and
 * GetCopy return null, and DetermineFileMethod returns 0 for any file name.
 */
using System;
using System.Drawing.Design;
using System.Xml.Schema;

using System.Windows.Forms;

namespace AldeFen.Processing.Settings
{
	public class LoadingSettings : XmpSettings
	{
		public LoadingSettings() : base()
		{
		}

        public override int DetermineFileMethod(string xmpFileName)
        {
            return 0;
        }

        public override XmpSettings GetCopy()
		{
			return null;
		}

        public override float[] LoadXmpParams(string xmpFileName)
		{
			return null;
		}

        public override void SaveXmpParams(string xmpFileName)
		{
		}

        public override void SetDefault()
		{
		}

        public override void SetParams(Object[] tmParams)
		{
		}

        public override void SetSticky()
		{
		}
		
	}
}
