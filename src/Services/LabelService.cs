/*
 * Calls the label REST API through RestSharp to fetch open labels or a single label, send PUT
 * updates for job labels, and post press scans. Each call builds a fresh client on BaseApiEndpoint
 * and chooses its resource path from the label type through GetLabelApiPath, except PressScan,
 * which uses PressScanPath. Every request carries the machine token as a "Token token="
 * Authorization header and the employee id. ApiLabel records are copied field by field into
 * TurbineLabel objects, and GetOpenLabels and GetLabel return null when the response gives no
 * usable data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TurbineLabeler.Models;
using TurbineLabeler.Interfaces;
using RestSharp;
using log4net;

namespace TurbineLabeler.Services
{
    public class LabelService : ILabelService {
        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Turns a display name into the keys compared below by replacing spaces and hyphens with
        /// underscores and lowering letters. For example, "Stock Labels - Singles" becomes
        /// "stock_labels___singles", since the space, hyphen and space turn into three underscores.
        /// A null type throws.
        /// </summary>
        private string GetFormattedLabelType(string labelType) {
            return labelType.Replace(" ", "_").Replace("-", "_").ToLower();
        }

        /// <summary>
        /// Maps the normalized type to its configured path. Any type not listed, including an empty
        /// one, falls back to StockLabelPath, the same path used for singles.
        /// </summary>
        private string GetLabelApiPath(string label_type) {
            Console.WriteLine("Label type for API path: {0}", label_type);
            string labelTypeString = GetFormattedLabelType(label_type);
            Console.WriteLine("Formatted label type: {0}", labelTypeString);
            // Batch
            if (labelTypeString == "batches") {
                return ConfigurationService.BatchLabelPath;
            }
            // Batch Stock
            if (labelTypeString == "batch_stock_labels") {
                return ConfigurationService.BatchStockLabelPath;
            }
            // Cart
            if (labelTypeString == "carts") {
                return ConfigurationService.CartLabelPath;
            }
            // Custom Tag Bin
            if (labelTypeString == "custom_tag_bins") {
                return ConfigurationService.CustomTagBinPath;
            }
            // Insert Bin
            if (labelTypeString == "insert_bins") {
                return ConfigurationService.InsertBinPath;
            }
            // Inventory Bin
            if (labelTypeString == "inventory_bins") {
                return ConfigurationService.InventoryBinPath;
            }
            // Job
            if (labelTypeString == "jobs") {
                return ConfigurationService.JobLabelPath;
            }
            // Match Bin
            if (labelTypeString == "match_bins") {
                return ConfigurationService.MatchBinPath;
            }
            // Production Bin
            if (labelTypeString == "production_bins") {
                return ConfigurationService.ProductionBinPath;
            }
            // Single stock - OEM
            if (labelTypeString == "stock_labels___singles") {
                return ConfigurationService.StockLabelPath;
            }
            // Case stock
            if (labelTypeString == "stock_labels___cases") {
                return ConfigurationService.CaseStockLabelPath;
            }
            // Order stock - OEM
            if (labelTypeString == "stock_labels___orders") {
                return ConfigurationService.OrderStockLabelPath;
            }
            // Vendor Batch stock
            if (labelTypeString == "stock_labels___vendor") {
                return ConfigurationService.VendorBatchLabelPath;
            }
            // Custom Handling
            if (labelTypeString == "custom_handling") {
                return ConfigurationService.CustomHandlingPath;
            }
            // Stock Label is the default
            return ConfigurationService.StockLabelPath;
        }

        /// <summary>
        /// With an id, the request goes to path/id; otherwise the whole collection is requested.
        /// The employee id is always sent as a query parameter. Labels come back as one
        /// TurbineLabel per ApiLabel, in response order.
        /// </summary>
        public List<TurbineLabel> GetOpenLabels(string id, string label_type, int employee_id) {
        
            _log.DebugFormat("ID: {0}, Label Type: {1}, Employee ID: {2}", id, label_type, employee_id);
            // Build the API path using the label type passed
            string path = GetLabelApiPath(label_type);

            var client = new RestClient(ConfigurationService.BaseApiEndpoint);

            _log.DebugFormat("API call GET for labels");
            Console.WriteLine("Path to label api: {0}", path);

            var request = new RestRequest(path, Method.GET);
            if (!string.IsNullOrWhiteSpace(id))
            {
                request = new RestRequest(path + "/" + id, Method.GET);
                // The id is already appended to the resource above; AddUrlSegment only replaces an
                // {id} token if the configured path itself contains one.
                request.AddUrlSegment("id", id);
            }
            request.AddQueryParameter("employee_id", employee_id.ToString());
            request.AddHeader("Authorization", string.Format("Token token={0}", ConfigurationService.MachineToken));

            IRestResponse<List<ApiLabel>> response = client.Execute<List<ApiLabel>>(request);

            _log.DebugFormat("API call GET completed");
            _log.DebugFormat("API call results: '{0}'", response.Content);
            _log.DebugFormat("API status: '{0}'", response.StatusCode);

            // A non-200 reply or a body that could not be read as a list gives null, while a 200
            // reply with no labels gives an empty list, so callers can tell failure from nothing
            // open.
            if (response.Data == null || response.StatusCode != HttpStatusCode.OK) {
                return null;
            }

            var labels = (from l in response.Data
                         select new TurbineLabel() { 
                             LabelId = l.id,
                             LabelType = l.label_type,
                             LabelDescription = l.label_description,
                             LabelDescription2 = l.label_description2,
                             LabelDescription3 = l.label_description3,
                             LabelDescription4 = l.label_description4,
                             LabelDescription5 = l.label_description5,
                             LabelDescription6 = l.label_description6,
                             LabelDescription7 = l.label_description7,
                             LabelDescription8 = l.label_description8,
                             LabelDescription9 = l.label_description9
                         }).ToList();

            return labels;
        }

        /// <summary>
        /// Sends one PUT to path/LabelId for each label, but only when the type normalizes to
        /// "jobs"; for any other type the loop makes no requests. Responses are logged but not
        /// checked, and nothing is returned, so the caller never learns whether an update failed.
        /// </summary>
        public void UpdateLabels(List<TurbineLabel> labels, string label_type, int employee_id) {
            string formattedLabelType = GetFormattedLabelType(label_type);
            _log.DebugFormat("Calling update service. Label type: " + formattedLabelType);

            foreach (TurbineLabel label in labels) {
                // Only do job updates
                if (formattedLabelType == "jobs") {
                    // The path and client are rebuilt for every label, though both depend only on
                    // the label type and configuration.
                    string path = GetLabelApiPath(label_type);
                    var client = new RestClient(ConfigurationService.BaseApiEndpoint);

                    _log.DebugFormat("API call PUT for labels");
                    Console.WriteLine("Path to label api: {0}", path);

                    var request = new RestRequest(path + "/" + label.LabelId, Method.PUT );
                    request.AddUrlSegment("id", label.LabelId);
                    request.AddQueryParameter("employee_id", employee_id.ToString());
                    request.AddHeader("Authorization", string.Format("Token token={0}", ConfigurationService.MachineToken));
                    IRestResponse response = client.Execute(request);
                    _log.DebugFormat("API call results: '{0}'", response.Content);
                }
            }
        }

        /// <summary>
        /// Posts job_barcode and employee_id, and adds batch_barcode and press_machine_id only when
        /// they are not blank. The status code is only logged, and the deserialized body is
        /// returned as it is, which is null when it could not be read.
        /// </summary>
        public PressScanResponse PressScan(string job_barcode, string batch_barcode, int employee_id) {
            var client = new RestClient(ConfigurationService.BaseApiEndpoint);

            var request = new RestRequest(ConfigurationService.PressScanPath, Method.POST);
            request.AddHeader("Authorization", string.Format("Token token={0}", ConfigurationService.MachineToken));
            request.AddParameter("job_barcode", job_barcode);
            request.AddParameter("employee_id", employee_id.ToString());
            if (!string.IsNullOrWhiteSpace(batch_barcode)) {
                request.AddParameter("batch_barcode", batch_barcode);
            }
            if (!string.IsNullOrWhiteSpace(ConfigurationService.PressMachineId)) {
                request.AddParameter("press_machine_id", ConfigurationService.PressMachineId);
            }

            _log.DebugFormat("API call POST press scan: job {0}, batch {1}", job_barcode, batch_barcode);
            IRestResponse<PressScanResponse> response = client.Execute<PressScanResponse>(request);
            _log.DebugFormat("API press scan results: '{0}'", response.Content);
            _log.DebugFormat("API press scan status: '{0}'", response.StatusCode);

            return response.Data;
        }

        /// <summary>
        /// Always requests path/id, so the id is expected to be non-empty. Unlike GetOpenLabels,
        /// only missing data gives null; the status code is neither checked nor logged here.
        /// </summary>
        public TurbineLabel GetLabel(string id, string label_type, int employee_id) {
            string path = GetLabelApiPath(label_type);
            var client = new RestClient(ConfigurationService.BaseApiEndpoint);

            _log.DebugFormat("API call GET for labels");
            Console.WriteLine("Path to label api: {0}", path);

            var request = new RestRequest(path + "/" + id, Method.GET);
            request.AddUrlSegment("id", id);
            request.AddQueryParameter("employee_id", employee_id.ToString());
            request.AddHeader("Authorization", string.Format("Token token={0}", ConfigurationService.MachineToken));
            IRestResponse<ApiLabel> response = client.Execute<ApiLabel>(request);

            _log.DebugFormat("API call GET completed");
            _log.DebugFormat("API call results: '{0}'", response.Content);

            if (response.Data == null)
            {
                return null;
            }

            var label = new TurbineLabel()
            {
                LabelId = response.Data.id,
                LabelType = response.Data.label_type,
                LabelDescription = response.Data.label_description,
                LabelDescription2 = response.Data.label_description2,
                LabelDescription3 = response.Data.label_description3,
                LabelDescription4 = response.Data.label_description4,
                LabelDescription5 = response.Data.label_description5,
                LabelDescription6 = response.Data.label_description6,
                LabelDescription7 = response.Data.label_description7,
                LabelDescription8 = response.Data.label_description8,
                LabelDescription9 = response.Data.label_description9
            };

            return label;
        }

    }
}
