/*
 * Plain data holders for printing: PrintOptions carries the requested settings with their
 * defaults, PrintResult carries what a print run reports back, and PaperContext carries the chosen
 * paper, page and printer state. Only PrintOptions.Margins and PaperContext.PrintableOrFull hold
 * logic; the rest are public fields with initial values.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Compression;

namespace PiaojuPrint.Core
{
    public class PrintOptions
    {
        public string PrinterName = "";
        public string PaperMode = "actual";
        public string Orientation = "auto";
        public string AutoRotateDirection = "ccw";
        public double MarginTop = 10.0;
        public double MarginBottom = 10.0;
        public double MarginLeft = 10.0;
        public double MarginRight = 10.0;
        public bool FitToPrintable = true;
        public string PaperSourceName = "";
        public int Copies = 1;
        public bool Silent = true;
        public int Rotation = 0;
        public double OffsetX = 0;
        public double OffsetY = 0;
        public int PaperSourceKind = 0; // 纸张来源（PaperSource.Kind）
        /// <summary>
        /// The arguments go in left, top, right, bottom order, not the order the fields are
        /// declared in, so keep MarginSet's constructor order in mind when editing.
        /// </summary>
        public MarginSet Margins() { return new MarginSet(MarginLeft, MarginTop, MarginRight, MarginBottom); }
    }

    public class PrintResult
    {
        public bool Ok;
        public int Pages;
        public bool UsedA4Fallback;
        public string Message = "";
        public string Mode = "";
        public string Warning = "";
        public double Scale = 1.0;
        public string MarginsText = "";
        public string Geometry = "";
    }

    public class PaperContext
    {
        public bool Valid;
        public string PaperName = "";
        /// <summary>
        /// The paper size defaults to 240 by 140 until it is set.
        /// </summary>
        public double PaperWMm = 240.0;
        public double PaperHMm = 140.0;
        public bool A4;
        public bool WantTall;
        public bool UsedA4;
        public string ModeText = "";
        public string Warning = "";
        public bool PrintableKnown;
        public RectangleF PrintableMm;
        public int Rotation;
        public PrinterSettings Printer;
        public PageSettings Page;
        /// <summary>
        /// When PrintableKnown is false, PrintableMm is ignored even if set, and the whole sheet
        /// from the origin is returned; with the defaults that is (0, 0, 240, 140).
        /// </summary>
        public RectangleF PrintableOrFull()
        {
            if (PrintableKnown) return PrintableMm;
            return new RectangleF(0, 0, (float)PaperWMm, (float)PaperHMm);
        }
    }
}
