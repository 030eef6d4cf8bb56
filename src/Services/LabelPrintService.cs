using System;
using System.Collections.Generic;
using System.Linq;
using TurbineLabeler.Models;
using TurbineLabeler.Interfaces;
using System.ComponentModel;
using log4net;

namespace TurbineLabeler.Services {
    /// <summary>
    /// Collects labels in memory and prints everything pending in one batch on a background thread.
    /// </summary>
    public class LabelPrintService : ILabelPrintService {
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private List<TurbineLabel> _pending = new List<TurbineLabel>();

        public event EventHandler<LabeledEventArgs> Labeled;

        /// <summary>
        /// The handler is copied to a local first so an unsubscribe between the null check and the
        /// call cannot cause a null reference.
        /// </summary>
        protected virtual void OnLabeled(LabeledEventArgs e) {
            EventHandler<LabeledEventArgs> handler = Labeled;
            if (handler != null)
                handler(this, e);
        }


        // This receives the list of labels and stores them in a memory stack
        public void Enqueue(List<TurbineLabel> labels) {
            lock (_pending) {
                foreach(TurbineLabel label in labels) {
                    _pending.Add(label);
                }
                _log.DebugFormat("Enqueuing labels to print. Pending label count: {0}", _pending.Count);
            }
        }

        // Uses the BackgroundWorker pattern to print/spool the labels
        public void Print() {
            BackgroundWorker backgroundWorker;

            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = false;
            backgroundWorker.WorkerReportsProgress = false;

            _log.DebugFormat("Starting the print process, loading the print configuration");
            // Load the printing configuration XML with the templates and printers
            Printing printing = Printing.Load(ConfigurationService.PrintingConfig);
            _log.DebugFormat(String.Format("Loaded printing configuration file with printers: {0}", printing.Printers));
            // The labels this run takes from the pending list
            List<TurbineLabel> batch = new List<TurbineLabel>();

            // Once the label has been spooled, handle how the spooling went if needed
            backgroundWorker.RunWorkerCompleted += (object obj, RunWorkerCompletedEventArgs e) => {
                // Labels leave the pending list when a run takes them, so a second Print does not
                // print them again; a failed run puts them back, so they are retried by the next Print.
                if (e.Cancelled == false && e.Error == null) {
                    List<TurbineLabel> printed = e.Result as List<TurbineLabel>;
                    OnLabeled(new LabeledEventArgs() { Labels = printed });
                    foreach (TurbineLabel label in printed) {
                        _log.DebugFormat("Labels printed for '{0}'", label.LabelId);
                    }
                }

                if(e.Error != null) {
                    _log.ErrorFormat("Error while printing jobs: {0}", e.Error);
                    lock (_pending) {
                        _pending.InsertRange(0, batch);
                    }
                }
            };

            // Once the background worker has started, spool the next label
            backgroundWorker.DoWork += (object obj, DoWorkEventArgs e) => {
                // The pending labels are taken as this run's batch, so the list can change while it prints.
                lock (_pending) {
                    batch.AddRange(_pending);
                    _pending.Clear();
                }
                _log.DebugFormat("Should print {0} labels", batch.Count);
                if(batch.Count > 0) {
                    // Spool the label
                    _log.DebugFormat("Starting to print the label list of {0} labels", batch.Count);
                    // Printer and template are chosen from the first label only, so a mixed batch
                    // prints every label with the first label's type settings.
                    Queue spooler = SelectPrinter(printing, batch.First());
                    _log.DebugFormat("Found printer queue?: " + spooler?.Id);
                    if(spooler != null) {
                        _log.DebugFormat("Printer was found, sending document to print");
                        Template template = SelectTemplate(printing, batch.First());
                        using(LabelPrintDocument printDoc = new LabelPrintDocument(batch, spooler.Printer, template)) {
                            _log.DebugFormat("Document created to print: " + printDoc.DocumentName);
                            printDoc.Print();
                        }
                    }                    
                }
                else {
                    _log.DebugFormat("No labels to print");
                }
                
                // Pass the spooled label to the result
                e.Result = batch;
            };
            // Start the background worker
            backgroundWorker.RunWorkerAsync();
        }

        // Select the template that the current print job is looking for
        private Template SelectTemplate(Printing printing, TurbineLabel label) {
            Template selected = null;

            _log.DebugFormat("Selecting template using label type: " + label.LabelType);

            // Default Template
            selected = printing.Templates.FirstOrDefault(t => t.Name == label.LabelType);
            if (selected == null) {
                selected = printing.Templates.FirstOrDefault();
            }

            return selected;
        }

        // Select the printer queue that the current print job is looking for
        private Queue SelectPrinter(Printing printing, TurbineLabel label) {
            Queue selected = null;

            _log.DebugFormat("Selecting queue using label type: " + label.LabelType);

            // Default Queue
            selected = printing.Queues.FirstOrDefault(q => q.Type == label.LabelType);
            if (selected == null) {
                selected = printing.Queues.FirstOrDefault();
            }

            return selected;
        }

    }
}
