/*
 * Loads a label configuration XML file into arrays of printers, queues and templates. Printers are
 * read first because each queue links to the first printer whose Id equals its printerId
 * attribute. Each template takes its paper from the first nested paper element and its fields from
 * every nested field element, with missing numeric attributes defaulting to 1 and missing
 * alignments to center.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using log4net;
using System.Drawing;
using ZXing;
using TurbineLabeler.Extensions;

namespace TurbineLabeler.Models
{
    public class Printing
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Printer[] Printers { get; set; }
        public Queue[] Queues { get; set; }
        public Template[] Templates { get; set; }

        public static Printing Load(string filename)
        {

            _log.DebugFormat("Loading label config file: " + filename);

            // Null or empty names throw ArgumentNullException and absent files
            // FileNotFoundException, both before any XML is parsed.
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException("filename");
            }
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("File not found", filename);
            }

            _log.DebugFormat("Template file found: " + filename);

            Func<XElement, Paper> getPaper = x =>
            {
                var row = new Paper();
                // Without a paper element the Paper keeps its defaults, a null Name and 0 width
                // and height, which become a 0 by 0 PaperSize when printed.
                var paper = x.Descendants("paper").FirstOrDefault();
                if (paper != null)
                {
                    row.Name = paper.AttributeValue<string>("name");
                    // A missing height converts to null through the int? converter, so ?? gives 1;
                    // a height of 3 stays 3.
                    row.Height = paper.AttributeValue<int?>("height") ?? 1;
                    row.Width = paper.AttributeValue<int?>("width") ?? 1;
                }

                return row;
            };

            Func<XElement, Field> getField = x =>
            {
                var row = new Field
                {
                    Name = x.AttributeValue<string>("name"),
                    Type = x.AttributeValue<string>("type")
                };

                row.TextFont = new FontConverter().ConvertFromInvariantString(
                    x.AttributeValue<string>("font")) as Font;

                // Each missing coordinate defaults to 1, so a field with only x=20 gets the
                // rectangle (20, 1, 1, 1).
                row.Coordinates = new Rectangle(
                    x.AttributeValue<int?>("x") ?? 1,
                    x.AttributeValue<int?>("y") ?? 1,
                    x.AttributeValue<int?>("width") ?? 1,
                    x.AttributeValue<int?>("height") ?? 1);

                // Blank or missing alignment becomes center; other text must name a
                // StringAlignment member, ignoring case, or Enum.Parse throws.
                string alignment = string.IsNullOrWhiteSpace(x.AttributeValue<string>("alignment")) ? "center" : x.AttributeValue<string>("alignment");
                row.Alignment = (StringAlignment)Enum.Parse(typeof(StringAlignment), alignment, true);

                string lineAlignment = string.IsNullOrWhiteSpace(x.AttributeValue<string>("line_alignment")) ? "center" : x.AttributeValue<string>("line_alignment");
                row.LineAlignment = (StringAlignment)Enum.Parse(typeof(StringAlignment), lineAlignment, true);

                // Symbology is set only when given; otherwise the field keeps BarcodeFormat's
                // default value, and an unknown name makes Enum.Parse throw ArgumentException.
                if (!string.IsNullOrWhiteSpace(x.AttributeValue<string>("symbology")))
                {
                    BarcodeFormat symbology = (BarcodeFormat)Enum.Parse(typeof(BarcodeFormat), x.AttributeValue<string>("symbology"), true);
                    Console.WriteLine("Detected symbology is: {0}", symbology);
                    row.Symbology = symbology;
                }
                

                return row;
            };

           

            var printing = new Printing();
            var xml = XDocument.Load(filename);
            // Descendants finds printer elements at any depth, and the array is built before
            // queues reference it.
            printing.Printers = xml.Descendants("printer")
               .Select(e => new Printer
               {
                   Id = e.AttributeValue<string>("id"),
                   Name = e.AttributeValue<string>("name")
               })
               .ToArray();

            // A printerId with no matching printer, or none at all, leaves Printer null; duplicate
            // Ids resolve to the first printer.
            printing.Queues = xml.Descendants("queue")
               .Select(e => new Queue
               {
                   Id = e.AttributeValue<string>("id"),
                   Type = e.AttributeValue<string>("type"),
                   Printer = printing.Printers
                       .FirstOrDefault(p => p.Id == e.AttributeValue<string>("printerId"))
               })
               .ToArray();

            // Fields are every field element at any depth under the template, kept in document
            // order and materialized eagerly by ToArray.
            printing.Templates = xml.Descendants("template")
               .Select(e => new Template
               {
                   Id = e.AttributeValue<string>("id"),
                   Name = e.AttributeValue<string>("name"),
                   Paper = getPaper(e),
                   Fields = e.Descendants("field")
                       .Select(f => getField(f))
                       .ToArray()
               })
               .ToArray();
            return printing;
        }
    }

    public class Printer
    {
        public string Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }
    }

    public class Queue
    {
        public string Id
        {
            get;
            set;
        }

        public Printer Printer
        {
            get;
            set;
        }

        public string Type
        {
            get;
            set;
        }
    }

    public class Template
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Paper Paper { get; set; }
        public Field[] Fields { get; set; }
    }

    /// <summary>
    /// One drawable element of a template; Type selects how LabelPrintDocument draws it, with Name
    /// naming a property or literal text.
    /// </summary>
    public class Field
    {
        public string Name { get; set; }
        public Rectangle Coordinates { get; set; }
        public StringAlignment Alignment { get; set; }
        public StringAlignment LineAlignment { get; set; }
        public Font TextFont { get; set; }

        public BarcodeFormat Symbology { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// Paper size read from the configuration, in whole inches.
    /// </summary>
    public class Paper
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public string Name { get; set; }
    }
}
