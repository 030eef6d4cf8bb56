using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TurbineLabeler
{
    public partial class MainWindow : Window
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const int ScannedJobIndexSize = 6;
        private string ApiKey { get; set; }
        private string MachineName { get; set; }
        private string OperatorName { get; set; }

        private int OperatorId { get; set; }

        private bool PollRunning { get; set; }

        private List<string> JobsScanned = new List<string>();

        // Cognex barcode scanner. Raises BarcodeRead with the scanned text and
        // StatusChanged with messages for the operator.
        private Services.CognexScannerService Scanner;
	
        private System.Timers.Timer PollTimer;

        public MainWindow()
        {
            this.InitializeComponent();

            this.mainWindow.Title = string.Format("Turbine Labeler - {0}", this.GetRunningVersion());
            this.Closing += OnWindowClosing;

            this.StartApp();
        }

        // On shutdown, release the scanner before the window closes.
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.Scanner?.Shutdown();
        }

        private Version GetRunningVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }
        
        private void StartApp()
        {
            this.ApiKey = Services.ConfigurationService.MachineToken;

            // The key is checked first, so an unconfigured station never calls the server and is
            // locked down instead.
            if (this.ApiKey != null && this.GetMachineStatus())
            {
                this.DisplayMachineName(this.MachineName);

                // Bring up the Cognex scanner only in production. In simulate mode we skip
                // the scanner entirely and drive scans through the ID text box instead.
                if (Services.ConfigurationService.CognexEnabled && !Services.ConfigurationService.CognexSimulate)
                {
                    this.Scanner = new Services.CognexScannerService();
                    this.Scanner.BarcodeRead += this.OnScannerBarcodeRead;
                    // Status events can be raised off the UI thread, so they are marshalled before
                    // the text block is touched.
                    this.Scanner.StatusChanged += (string message) => 
                        this.Dispatcher.Invoke(() => this.DisplayStatusMessage(message));
                    this.Scanner.Start();
                }

                this.LoadApp();
            }
            else
            {
                this.LockDownApp("Could not match this labeling station with a valid machine in Turbine. Please ask a manager for assistance.");
                this.HideAllButtons();
            }
        }

        private void LoadApp()
        {
            this.DisplayStatusMessage("Please login with your employee access PIN to start printing labels.");
            this.AttachEvents();
            this.AttachLoadEvents();
        }

        private void StartPollTimer()
        {
            // A value of 0 or less disables polling. Convert throws if the setting isn't numeric.
            int poll_interval = Convert.ToInt32(Services.ConfigurationService.PollInterval);

            _log.DebugFormat("Poll Timer Started: {0}", poll_interval);

            if (poll_interval > 0)
            {
                _log.DebugFormat("Poll Starting as it is set to: {0}", poll_interval);
                // The interval is in milliseconds, so 5000 polls every five seconds.
                this.PollTimer = new System.Timers.Timer(poll_interval);
                // Hook up the Elapsed event for the timer. 
                this.PollTimer.Elapsed += this.CheckForLabels;
                this.PollTimer.Enabled = true;
                this.PollTimer.Start();
            }
        }

        private void StopPollTimer()
        {
            if (this.PollTimer != null)
            {
                // Set to null after stopping so a later login creates a fresh timer.
                // StartPollTimer creates a new one without checking for an existing timer.
                this.PollTimer.Stop();
                this.PollTimer = null;
            }
        }

        #region "Event Functions"
        private void LoginEmployee()
        {
            this.DisplayOperatorName(this.OperatorName);
            this.ShowActionButtons();

            if (Services.ConfigurationService.CognexEnabled)
            {
                // Cognex mode: live scanning. Start reading only when a production scanner
                // is configured - in simulate mode the ID text box stands in.
                if (this.Scanner != null)
                {
                    this.DisplayStatusMessage("Successfully logged in. Load film onto the press to scan and print labels.");
                    this.Scanner.StartScanning();
                }
                else
                {
                    this.DisplayStatusMessage("Cognex simulation mode: type a scan (e.g. J123 BA45) into the ID field and press Enter.");
                }

                // The ID box may have been disabled by a manual-mode label type, so it is
                // re-enabled for scan entry.
                this.LabelIdField.IsEnabled = true;
                this.LabelIdField.Focus();
            }
            else
            {
                // Manual mode: poll for open jobs on a timer.
                this.DisplayStatusMessage("Successfully logged in. You can now select a type of label to print.");
                this.StartPollTimer();
            }
        }

        private void LockDownApp(string lock_reason)
        {
            // reset values
            this.DisplayOperatorName("Not Found");
            this.DisplayStatusMessage(lock_reason);
            this.HideActionButtons();
            this.StopPollTimer();
        }
        #endregion

        #region "Form Control Functions"
        private void DisplayStatusMessage(string message_string)
        {
            this.StatusMessageText.Text = message_string;
        }
        private void DisplayOperatorName(string operator_name)
        {
            this.OperatorNameTextBlock.Text = operator_name;
        }

        private void DisplayMachineName(string machine_name)
        {
            this.MachineNameTextBlock.Text = machine_name;
        }

        private void HideActionButtons()
        {
            this.LoginDisplay.Visibility = Visibility.Visible;
            this.OperatorDisplay.Visibility = Visibility.Hidden;
            this.JobOptionDisplay.Visibility = Visibility.Hidden;
        }

        private void ShowActionButtons()
        {
            this.LoginDisplay.Visibility = Visibility.Hidden;
            this.OperatorDisplay.Visibility = Visibility.Visible;
            this.JobOptionDisplay.Visibility = Visibility.Visible;
            this.LabelIdField.Focus();
        }

        private void HideAllButtons()
        {
            this.LoginDisplay.Visibility = Visibility.Hidden;
            this.OperatorDisplay.Visibility = Visibility.Hidden;
            this.JobOptionDisplay.Visibility = Visibility.Hidden;
        }

         

        private void AttachEvents()
        {
            this.LoginDisplay.Visibility = Visibility.Visible;
            this.PinLoginField.KeyDown += new KeyEventHandler(this.OnLoginDownHandler);
            this.LoginButton.Click += new RoutedEventHandler(this.LoginButton_Click);
            this.LogoutButton.Click += new RoutedEventHandler(this.LogoutButton_Click);
            this.PinLoginField.Focus();
        }

        private void AttachLoadEvents()
        {
            this.LabelTypeField.ItemsSource = new string[] 
            {
                "Batches",
                "Batch Stock Labels",
                "Carts",
                "Custom Tag Bins",
                "Insert Bins",
                "Inventory Bins",
                "Jobs",
                "Match Bins",
                "Production Bins",
                "Stock Labels - Singles",
                "Stock Labels - Cases",
                "Stock Labels - Orders",
                "Stock Labels - Vendor",
                "Custom Handling"
            };

            this.LabelPrintButton.Click += new RoutedEventHandler(this.PrintButton_Click);
            this.LabelIdField.KeyDown += new KeyEventHandler(this.OnJobEnterHandler);
            this.LabelTypeField.SelectionChanged += new SelectionChangedEventHandler(this.OnLabelTypeChangeHandler);
        }
        #endregion

        #region "Event Handlers"
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            this.AttemptLogin(this.PinLoginField.Text);
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            this.LogoutEmployee();
            // The timer stops and scanning halts even when the server logout fails, while the
            // operator's session values stay set.
            this.StopPollTimer();

            if (this.Scanner != null)
            {
                this.Scanner.StopScanning();
            }
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // In Cognex mode the job finder box doubles as the manual scan-entry box:
            // the typed value goes through the same parse + press-scan path as a real read.
            if (Services.ConfigurationService.CognexEnabled)
            {
                this.SubmitManualScan();
            }
            else
            {
                this.PrintLabels(this.LabelTypeField.Text, this.LabelIdField.Text);
            }
        }

        /// <summary>
        /// The box is cleared before the scan is handed off, so the next value can be typed at
        /// once. The scan runs off the UI thread, just as real scanner reads do.
        /// </summary>
        private void SubmitManualScan()
        {
            string simulated_read = this.LabelIdField.Text;
            this.LabelIdField.Text = "";
            // The text is captured into a local first because the field is cleared before the task
            // reads it.
            Task.Run(() => this.OnScannerBarcodeRead(simulated_read));
        }

        private void OnLoginDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.AttemptLogin(this.PinLoginField.Text);
            }
        }

        private void OnJobEnterHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (Services.ConfigurationService.CognexEnabled)
                {
                    this.SubmitManualScan();
                }
                else
                {
                    this.PrintLabels(this.LabelTypeField.Text, this.LabelIdField.Text);
                }
            }
        }

        private void OnLabelTypeChangeHandler(object sender, RoutedEventArgs e)
        {
            var dropdown_selected = sender as ComboBox;
            // SelectedItem can be null when the selection is cleared; Replace in the manual branch
            // would then throw.
            string dropdown_value = dropdown_selected.SelectedItem as string;

            // When we swap the selected label type, clear out the ID box
            this.LabelIdField.Text = "";

            if (Services.ConfigurationService.CognexEnabled)
            {
                // In Cognex mode the job ID is driven by real scans, but the operator can
                // still type a scan into the box and press Print to simulate one. The box
                // is therefore always live while logged in.
                this.LabelIdField.IsEnabled = true;
                this.LabelIdField.Focus();
            }
            else
            {
                // Example: "Stock Labels - Cases" becomes "stock_labels___cases". Only "batches",
                // "jobs" and "custom_handling" keep the ID box enabled.
                string selected_label_type_display = dropdown_value.Replace(" ", "_").Replace("-", "_").ToLower();

                // toggle off ID field if not needed - in manual mode the batch and job types
                // accept an operator-entered ID
                if (selected_label_type_display != "batches" && selected_label_type_display != "custom_handling" && selected_label_type_display != "jobs")
                {
                    this.LabelIdField.IsEnabled = false;
                }
                else
                {
                    this.LabelIdField.IsEnabled = true;
                    this.LabelIdField.Focus();
                }
            }
        }
        #endregion

        private int ReturnNumericStatusCode(HttpStatusCode status_code)
        {
            return (int)status_code;
        }

        #region "REST API Functions"
        private RestSharp.RestRequest GenerateApiRequest(string api_name, RestSharp.Method api_method)
        {
            var api_client_request = new RestSharp.RestRequest(api_name, api_method);

            api_client_request.AddHeader("Authorization", string.Format("Token token={0}", ApiKey));
            // employee_id is sent on every request. It is 0 before login, including in the machine
            // status check.
            api_client_request.AddParameter("employee_id", this.OperatorId);

            return api_client_request;
        }

        private bool GetMachineStatus()
        {
            var client = new RestSharp.RestClient(string.Format("{0}{1}", Services.ConfigurationService.BaseApiEndpoint, Services.ConfigurationService.AuthenticationPath));

            RestSharp.RestRequest api_client_request = this.GenerateApiRequest("status/machine", RestSharp.Method.GET);

            RestSharp.IRestResponse<Models.MachineStatus> response = client.Execute<Models.MachineStatus>(api_client_request);

            // determine status code
            int status_code = this.ReturnNumericStatusCode(response.StatusCode);

            if (status_code == 200)
            {
                // Data is read only on a 200 response. The machine name shown on screen comes from
                // here.
                this.MachineName = response.Data.name;

                return true;
            }

            return false;
        }

        private bool AttemptLogin(string access_pin)
        {
            if (string.IsNullOrWhiteSpace(access_pin) == false)
            {
                var client = new RestSharp.RestClient(string.Format("{0}{1}", Services.ConfigurationService.BaseApiEndpoint, Services.ConfigurationService.AuthenticationPath));

                var api_client_request = new RestSharp.RestRequest("employees/login", RestSharp.Method.POST);
                api_client_request.AddHeader("Authorization", string.Format("Token token={0}", ApiKey));
                api_client_request.AddParameter("access_pin", access_pin);

                RestSharp.IRestResponse<Models.EmployeeLogin> response = client.Execute<Models.EmployeeLogin>(api_client_request);

                // determine status code
                int status_code = this.ReturnNumericStatusCode(response.StatusCode);

                // A 200 response still counts as a failed login unless it carries a positive
                // employee id, because 0 means no one is logged in.
                if (status_code == 200 && response.Data.employee_id > 0)
                {
                    // set global variables
                    this.OperatorName = response.Data.employee_name;
                    this.OperatorId = response.Data.employee_id;
                    this.PinLoginField.Text = "";

                    LoginEmployee();

                    return true;
                }

                DisplayStatusMessage("Employee pin number invalid. Please try again");
                return false;
            }

            DisplayStatusMessage("Employee pin number blank. Please try again");
            return false;
        }


        private void LogoutEmployee()
        {
            var client = new RestSharp.RestClient(string.Format("{0}{1}", Services.ConfigurationService.BaseApiEndpoint, Services.ConfigurationService.AuthenticationPath));


            var api_client_request = GenerateApiRequest("employees/" + this.OperatorId.ToString() + "/logout", RestSharp.Method.POST);

            RestSharp.IRestResponse response = client.Execute(api_client_request);
            // determine status code
            int status_code = this.ReturnNumericStatusCode(response.StatusCode);

            if (status_code == 200)
            {
                this.HideActionButtons();
                DisplayStatusMessage("Operator has been logged out. Please login again to start labeling.");
                // OperatorId goes back to 0 only after the server confirms the logout, and from
                // then on scans are ignored.
                this.OperatorId = 0;
                this.PinLoginField.Focus();
            }
            else
            {
                DisplayStatusMessage("Could not logout the employee. Please try again or restart the application.");
            }
        }
        #endregion

        #region "Cognex Scanner Functions"
        // Called for every barcode the scanner reads and for every scan typed into the ID
        // field; it runs off the UI thread. The read holds the job barcode (starting with
        // J or S) and may hold the batch barcode (starting with BA or PB). Recently scanned
        // jobs are tracked so the same card held over the scanner only produces ONE scan,
        // and the job is sent to Turbine's press-scan endpoint to confirm.
        private void OnScannerBarcodeRead(string read_result)
        {
            // Ignore barcodes that arrive before an operator is logged in.
            if (this.OperatorId == 0)
            {
                return;
            }

            // Break the read into its alphanumeric tokens.
            List<string> read_tokens = Regex.Split(read_result.ToUpper(), "[^A-Z0-9]+")
                .Where(token => !string.IsNullOrWhiteSpace(token))
                .ToList();

            // Batch is picked before job so a token starting with both letters can't be taken as
            // both; BA and PB tokens never count as the job. Example: "J123 BA45" gives job J123
            // and batch BA45, and "ba45-j123" gives the same after upper-casing.
            string batch_barcode = read_tokens.FirstOrDefault(token => token.StartsWith("BA") || token.StartsWith("PB"));
            string job_barcode = read_tokens.FirstOrDefault(token => token != batch_barcode && (token.StartsWith("J") || token.StartsWith("S")));

            // No job barcode in the read - nothing to label.
            if (job_barcode == null)
            {
                return;
            }

            // Reads from the scanner and typed scans can arrive on different threads at once, so
            // the check and the add are made under one lock.
            lock (this.JobsScanned)
            {
                // Ignore a re-read of a job already in the recent-scan list.
                if (this.JobsScanned.Contains(job_barcode))
                {
                    return;
                }

                // The job is added before the server call so a second read arriving during the
                // request is ignored. Both failure paths remove it again so the operator can retry.
                this.AddToJobsScannedList(job_barcode);
            }

            // Give the operator audio feedback the moment a job card is read.
            this.PlaySound("scan-success");

            this.Dispatcher.Invoke(() => this.DisplayStatusMessage(string.Format("Scanned job {0}. Confirming with Turbine...", job_barcode)));
            this.ProcessPressScan(job_barcode, batch_barcode);
        }

        // Confirms the scanned job with Turbine and, on acceptance, prints the label the
        // server returned.
        private void ProcessPressScan(string job_barcode, string batch_barcode)
        {
            Interfaces.ILabelService service = new Services.LabelService();

            // Confirm the scan with Turbine and fetch the label to print in one call. A
            // failed request is treated as no answer.
            Models.PressScanResponse response = null;
            try
            {
                response = service.PressScan(job_barcode, batch_barcode, this.OperatorId);
            }
            catch (Exception ex)
            {
                _log.DebugFormat("Error during press scan request: {0}", ex);
            }

            // Turbine did not answer at all.
            if (response == null)
            {
                // Removed here because Turbine never confirmed the job, so a re-scan of the same
                // card must not be swallowed as a duplicate.
                lock (this.JobsScanned)
                {
                    this.JobsScanned.Remove(job_barcode);
                }
                this.PlaySound("scan-fail");
                this.Dispatcher.Invoke(() => this.DisplayStatusMessage(string.Format("Error confirming job {0} with Turbine. Please re-scan or check the network.", job_barcode)));
                return;
            }

            // Scan accepted — the server returns the label row to print, so print it
            // straight away.
            if (response.status == "ok")
            {
                if (response.label != null)
                {
                    // Printing and the status text run on the UI thread because this method is
                    // reached from a background task or the scanner's event.
                    this.Dispatcher.Invoke(() =>
                    {
                        Services.LabelPrintService labeler = new Services.LabelPrintService();

                        labeler.Enqueue(new List<Models.TurbineLabel> {
                            new Models.TurbineLabel {
                                LabelId = response.label.id,
                                LabelType = response.label.label_type,
                                LabelDescription = response.label.label_description,
                                LabelDescription2 = response.label.label_description2,
                                LabelDescription3 = response.label.label_description3,
                                LabelDescription4 = response.label.label_description4,
                                LabelDescription5 = response.label.label_description5,
                                LabelDescription6 = response.label.label_description6,
                                LabelDescription7 = response.label.label_description7,
                                LabelDescription8 = response.label.label_description8,
                                LabelDescription9 = response.label.label_description9
                            }
                        });
                        labeler.Print();

                        this.DisplayStatusMessage(string.Format("Job {0} confirmed. Printing label {1}.", job_barcode, response.label.id));
                    });

                    // The success tone plays only after the label has been queued and printed, so
                    // the operator hears it once the label is handed to the printer.
                    this.PlaySound("job-success");
                }
                else
                {
                    this.Dispatcher.Invoke(() => this.DisplayStatusMessage(string.Format("Job {0} confirmed but no label was found to print.", job_barcode)));
                }
            }
            else
            {
                // Scan rejected. Drop it from the recent-scan list so the same card can be
                // re-scanned, play the fail tone, and show the server's reason (or a generic
                // fallback when it didn't give one) to the operator.
                lock (this.JobsScanned)
                {
                    this.JobsScanned.Remove(job_barcode);
                }
                this.PlaySound("job-fail");
                // An empty or whitespace message from the server falls back to a generic text
                // naming the job.
                string reject_message = !string.IsNullOrWhiteSpace(response.message) ? response.message : string.Format("Job {0} could not be labeled.", job_barcode);
                this.Dispatcher.Invoke(() => this.DisplayStatusMessage(reject_message));
            }
        }


        // Keep only the most recent ScannedJobIndexSize barcodes for the dedupe lookup.
        private void AddToJobsScannedList(string barcode)
        {
            this.JobsScanned.Add(barcode);

            if (this.JobsScanned.Count > ScannedJobIndexSize)
            {
                // Only one entry goes each time, which is enough because the list grows by exactly
                // one per add.
                this.JobsScanned.RemoveAt(0);
            }
        }

        #region "System Sounds"

        private void PlaySound(string trigger)
        {
            if (trigger == "scan-success")
            {
                SystemSounds.Exclamation.Play();
            }

            if (trigger == "job-success")
            {
                SystemSounds.Beep.Play();
            }

            if (trigger == "job-fail")
            {
                SystemSounds.Hand.Play();
            }

            if (trigger == "scan-fail")
            {
                SystemSounds.Asterisk.Play();
            }
        }

        #endregion

        #endregion

        #region "Timer Functions"
        private void CheckForLabels(object source, ElapsedEventArgs e)
        {
            _log.DebugFormat("Poll elapsed, calling print labels. Poll already running?: {0}", PollRunning);

            string label_type = "Jobs";

            // Runs on a timer thread. The flag stops a tick from starting a second print while one
            // is still in progress; PrintLabels clears it once the fetched labels are handed on.
            if (PollRunning == false)
            {
                PollRunning = true;
                /* since the selected item is updated by a thread different from the one that created the dropdown
                 * (which we do when we SUBMIT labels after POST), we need to invoke the call on the dropdown to the UI thread  */
                this.Dispatcher.Invoke(() =>
                {
                    // Only the "Jobs" type is printed automatically. For any other selected type
                    // the poll does nothing.
                    if (this.LabelTypeField.Text == label_type)
                    {
                        this.PrintLabels(this.LabelTypeField.Text, this.LabelIdField.Text);
                    }
                    else
                    {
                        PollRunning = false;
                    }
                });
            }
        }
        #endregion

        private void PrintLabels(string label_type_field, string label_id_field)
        {
            BackgroundWorker bg_worker = new BackgroundWorker()
            {
                WorkerSupportsCancellation = false,
                WorkerReportsProgress = false
            };

            Interfaces.ILabelService service = new Services.LabelService();
            Interfaces.ILabelPrintService labeler = new Services.LabelPrintService();

            _log.DebugFormat("Running print labels.");

            bg_worker.RunWorkerCompleted += delegate (object obj, RunWorkerCompletedEventArgs e)
            {
                // pull task finished
                _log.DebugFormat("End pulling open jobs");

                // Labels are enqueued and then marked updated only on a successful result. A null
                // result shows an error instead.
                if (!e.Cancelled && e.Error is null)
                {
                    List<Models.TurbineLabel> labels_to_print = e.Result as List<Models.TurbineLabel>;

                    if (labels_to_print != null)
                    {
                        _log.DebugFormat("Found {0} labels", labels_to_print.Count);
                        _log.DebugFormat("Found {0} labels to send to printer of {1} type.Please verify the count and mark as labeled.", labels_to_print.Count, label_type_field);
                        DisplayStatusMessage(string.Format("Found {0} labels to send to printer of {1} type. Please verify the count and mark as labeled.", labels_to_print.Count, label_type_field));


                        labeler.Enqueue(labels_to_print);
                        service.UpdateLabels(labels_to_print, label_type_field, OperatorId);
                    }
                    else
                    {
                        DisplayStatusMessage("Error retrieving labels.");
                    }
                }

                if (e.Error != null)
                {
                    _log.DebugFormat("Error while retrieving labels to print.");
                }

                PollRunning = false;
                _log.DebugFormat("Poll no longer running.");

                // Print runs whether or not labels were enqueued, including after an error.
                labeler.Print();
            };

            // application background task
            bg_worker.DoWork += delegate (object obj, DoWorkEventArgs e)
            {
                _log.DebugFormat("Start pulling open labels.");
                _log.DebugFormat("Start pulling open labels for {0} {1}", label_type_field, label_id_field);

                // pull the open labels for the selected type
                e.Result = service.GetOpenLabels(label_id_field, label_type_field, OperatorId);
            };

            // run async task
            bg_worker.RunWorkerAsync();
        }
    }
}
