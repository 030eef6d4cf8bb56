/*
 * Prints TurbineLabel objects one per page on a named printer, drawing each with a Template's
 * fields. Pages use a clone of settings built from the template's paper with zero margins. Each
 * OnPrintPage call reads the current label's properties by reflection, draws every field by its
 * type, advances a counter that OnBeginPrint resets, and reports whether labels remain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using ZXing;

namespace TurbineLabeler.Models
{
    public class LabelPrintDocument : PrintDocument
    {
        private PageSettings _pageSettings { get; set; }
        private List<TurbineLabel> _items { get; set; }
        private int _currentPage { get; set; }
        private Template _template { get; set; }
        public LabelPrintDocument(List<TurbineLabel> items, Printer printer, Template template)
        {
            this._pageSettings = new PageSettings();
            // PaperSize takes hundredths of an inch, so inch sizes are scaled by 100: a 4 by 2
            // template paper becomes 400 by 200.
            this._pageSettings.PaperSize = new PaperSize(template.Paper.Name, template.Paper.Width * 100, template.Paper.Height * 100);
            this._pageSettings.Margins = new Margins(0, 0, 0, 0);
            this._pageSettings.PrinterSettings.PrinterName = printer.Name;
            this.PrinterSettings.PrinterName = printer.Name;
            // A null list becomes empty, so printing still runs one page with nothing drawn and
            // then stops.
            this._items = (items != null) ? items : new List<TurbineLabel>();
            _template = template;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);

            // Reset page
            this._currentPage = 0;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            // One label per page: with three labels the counter indexes 0, 1 and 2.
            if (this._items.Count > this._currentPage)
            {

                // Data fields fetch values here by exact property name; an unmatched name throws
                // KeyNotFoundException and a non-string value fails the string casts below.
                var properties = ToPropertyDictionary(this._items[this._currentPage]);

                foreach (var field in _template.Fields)
                {
                    // A null or unrecognized Type falls through to the last branch, which prints
                    // the property value as text.
                    if (field.Type != null && field.Type == "barcode")
                    {
                        var bw = new BarcodeWriter();
                        bw.Format = field.Symbology;
                        bw.Options = new ZXing.Common.EncodingOptions
                        {
                            Width = field.Coordinates.Width,
                            Height = field.Coordinates.Height,
                            PureBarcode = true,
                        };
                        using (Bitmap bitMap = bw.Write((string)properties[field.Name]))
                        {
                            var point = new PointF(field.Coordinates.X, field.Coordinates.Y);

                            e.Graphics.DrawImage(bitMap, point);
                        }

                    }
                    else if (field.Type != null && field.Type == "line")
                    {
                        // Draws a horizontal line of the field's width at its Y; Height is
                        // ignored, so X=10, Width=200 runs from 10 to 210.
                        e.Graphics.DrawLine(Pens.Black, field.Coordinates.X, field.Coordinates.Y, field.Coordinates.X + field.Coordinates.Width, field.Coordinates.Y);
                    }
                    else if (field.Type != null && field.Type == "static_text")
                    {
                        using (StringFormat stringFormat = new StringFormat())
                        {
                            stringFormat.Alignment = field.Alignment;
                            stringFormat.LineAlignment = field.LineAlignment;
                            e.Graphics.DrawString(field.Name, field.TextFont, Brushes.Black, field.Coordinates, stringFormat);
                        }
                    }
                    else if (field.Type != null && field.Type == "image")
                    {
                        // The property holds an image file path; the image is scaled into the
                        // field rectangle, then disposed.
                        using (var image = Image.FromFile((string)properties[field.Name]))
                        {
                            e.Graphics.DrawImage(image, field.Coordinates);
                        }
                    }
                    else
                    {
                        using (StringFormat stringFormat = new StringFormat())
                        {
                            stringFormat.Alignment = field.Alignment;
                            stringFormat.LineAlignment = field.LineAlignment;
                            e.Graphics.DrawString((string)properties[field.Name], field.TextFont, Brushes.Black, field.Coordinates, stringFormat);
                        }
                    }
                }
                _currentPage++;
            }
            
            // After the last label the counter equals Count, so HasMorePages becomes false and the
            // job ends.
            e.HasMorePages = (this._currentPage < this._items.Count);
        }

        protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
        {
            base.OnQueryPageSettings(e);
            // A clone per page keeps changes made to one page's settings out of the stored
            // settings.
            e.PageSettings = (PageSettings)this._pageSettings.Clone();
        }

        private static Dictionary<string, object> ToPropertyDictionary(object obj)
        {
            var dictionary = new Dictionary<string, object>();
            foreach (var prop in obj.GetType().GetProperties())
            {
                if (prop.CanRead && prop.GetIndexParameters().Length == 0)
                {
                    dictionary[prop.Name] = prop.GetValue(obj, null);
                }
            }
            return dictionary;
        }

    }
}
