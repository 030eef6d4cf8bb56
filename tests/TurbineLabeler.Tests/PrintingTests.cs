/*
 * Checks that Printing.Load reads the printing config, that LabelPrintDocument draws one page per
 * label with its barcode or image, and that LabelPrintService prints queued labels as one job to
 * the CUPS queue LabelPrinter. Pages are rendered through a preview controller and read back as
 * bitmaps, and barcodes are decoded with ZXing to compare them with the label ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using TurbineLabeler.Models;
using TurbineLabeler.Services;
using Xunit;
using ZXing;

namespace TurbineLabeler.Tests
{
    public class PrintingTests
    {
        /// <summary>
        /// LabelId is what each page's barcode must encode, as the decode check below compares; the
        /// description is set but not checked.
        /// </summary>
        private static List<TurbineLabel> Jobs(params string[] ids)
        {
            return ids.Select(id => new TurbineLabel { LabelId = id, LabelType = "jobs", LabelDescription = "Job " + id }).ToList();
        }

        [Fact]
        public void LoadJoinsQueuesToPrintersAndReadsTheFields()
        {
            Printing printing = Printing.Load(ConfigurationService.PrintingConfig);

            Assert.All(printing.Queues, q => Assert.Equal("LabelPrinter", q.Printer.Name));
            Template jobs = printing.Templates.Single(t => t.Name == "jobs");
            Assert.Equal(3, jobs.Paper.Height);

            Field barcode = jobs.Fields.Single(f => f.Type == "barcode");
            Assert.Equal(BarcodeFormat.CODE_128, barcode.Symbology);
            Assert.Equal(new Rectangle(20, 45, 360, 80), barcode.Coordinates);
            Assert.Equal(StringAlignment.Center, barcode.Alignment);

            Field description = jobs.Fields.First(f => f.Name == "LabelDescription");
            Assert.Equal(StringAlignment.Near, description.Alignment);
            Assert.Equal(12, description.TextFont.Size);
            Assert.True(description.TextFont.Bold);
        }

        [Fact]
        public void LoadRefusesABlankNameAMissingFileAndAnUnknownAlignment()
        {
            // xUnit's Assert.Throws needs the exact type, so a blank name must give
            // ArgumentNullException, and the unknown alignment a plain ArgumentException rather
            // than a subclass.
            Assert.Throws<ArgumentNullException>(() => Printing.Load(""));
            Assert.Throws<FileNotFoundException>(() => Printing.Load("no-such-printing.xml"));

            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<printing><template name='t'><field name='LabelId' font='Arial, 10pt' alignment='middle' /></template></printing>");
            try
            {
                Assert.Throws<ArgumentException>(() => Printing.Load(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static List<Bitmap> Preview(List<TurbineLabel> labels, Template template)
        {
            Printing printing = Printing.Load(ConfigurationService.PrintingConfig);
            var controller = new PreviewPrintController();
            using (var document = new LabelPrintDocument(labels, printing.Printers[0], template) { PrintController = controller })
            {
                document.Print();
            }
            // Each preview page image is copied into a Bitmap so that GetPixel and the barcode
            // reader can work on it.
            return controller.GetPreviewPageInfo().Select(p => new Bitmap(p.Image)).ToList();
        }

        [Fact]
        public void DocumentPrintsOnePageALabelWithThatLabelsBarcode()
        {
            Template jobs = Printing.Load(ConfigurationService.PrintingConfig).Templates.Single(t => t.Name == "jobs");

            List<Bitmap> pages = Preview(Jobs("J123", "J124"), jobs);

            // Decode gives null when it finds no barcode, so a page without one fails the compare
            // rather than throwing; the pages must come in the order of the labels.
            Assert.Equal(new[] { "J123", "J124" }, pages.Select(p => new BarcodeReader().Decode(p)?.Text));
            // A null list prints one blank page rather than failing.
            Assert.Single(Preview(null, jobs));
        }

        [Fact]
        public void DocumentDrawsAnImageFieldFromThePathTheLabelGives()
        {
            string path = Path.Combine(Path.GetTempPath(), "turbine-label-image.png");
            using (var image = new Bitmap(50, 50))
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(Color.Black);
                }
                image.Save(path, ImageFormat.Png);
            }
            // The image field is named LabelDescription, so the label's LabelDescription holds the
            // image path, and the field spans 10 to 60 in both directions.
            var template = new Template
            {
                Paper = new Paper { Name = "Label", Width = 1, Height = 1 },
                Fields = new[] { new Field { Name = "LabelDescription", Type = "image", Coordinates = new Rectangle(10, 10, 50, 50) } }
            };

            Bitmap page = Assert.Single(Preview(new List<TurbineLabel> { new TurbineLabel { LabelDescription = path } }, template));

            // If the page spans 100 drawing units, 35% of its width lands at 35, inside the black
            // square, and 80% at 80, beyond its edge at 60.
            Assert.Equal(Color.Black.ToArgb(), page.GetPixel(page.Width * 35 / 100, page.Height * 35 / 100).ToArgb());
            Assert.NotEqual(Color.Black.ToArgb(), page.GetPixel(page.Width * 80 / 100, page.Height * 80 / 100).ToArgb());
        }

        [Fact]
        public void PrintServiceRaisesLabeledAndSendsTheJobToTheLabelPrinter()
        {
            // The jobs already on the queue, so that only this test's job counts below.
            string[] before = PrinterJobs();
            var service = new LabelPrintService();
            var runs = new BlockingCollection<List<TurbineLabel>>();
            service.Labeled += (sender, e) => runs.Add(e.Labels);
            List<TurbineLabel> labels = Jobs("J200", "J201");

            service.Enqueue(labels);
            service.Print();
            // A second Print while the first still runs finds nothing left to print.
            service.Print();

            // Labeled must be raised once per Print within 30 s each; together the lists hold J200
            // then J201, and only one new job reaches the queue, so the run with nothing left
            // sends none.
            Assert.True(runs.TryTake(out List<TurbineLabel> first, TimeSpan.FromSeconds(30)));
            Assert.True(runs.TryTake(out List<TurbineLabel> second, TimeSpan.FromSeconds(30)));
            Assert.Equal(labels, first.Concat(second));
            Assert.Single(PrinterJobs().Except(before));
        }

        // The ids of the LabelPrinter queue's jobs, done ones included.
        private static string[] PrinterJobs()
        {
            // -W all lists completed jobs too, so a job that has already printed is still counted.
            var lpstat = Process.Start(new ProcessStartInfo("lpstat", "-W all -o LabelPrinter") { RedirectStandardOutput = true, UseShellExecute = false });
            string output = lpstat.StandardOutput.ReadToEnd();
            lpstat.WaitForExit();
            // The first word of each lpstat line is the job id.
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(' ')[0]).ToArray();
        }
    }
}
