/*
 * Exposes each appSettings entry of the application configuration as a named static property,
 * looked up through ReadSetting on every access. A missing key or any configuration error comes
 * back as an empty string, never null. The two Cognex flags are true only for the text "true" in
 * any letter case. All other values stay as text, and callers such as the scanner service parse
 * numbers themselves.
 */
using System;
using System.Configuration;

namespace TurbineLabeler.Services
{
    public static class ConfigurationService
    {
        public static string PrintingConfig         { get { return ReadSetting("printing_config"); } }
        /// <summary>
        /// LabelService sends this in the Authorization header as "Token token=" followed by the
        /// value.
        /// </summary>
        public static string MachineToken           { get { return ReadSetting("machine_token"); } }

        // API Endpoints
        public static string BaseApiEndpoint        { get { return ReadSetting("base_api_endpoint"); } }
        public static string AuthenticationPath     { get { return ReadSetting("authentication_path"); } }
        public static string BatchLabelPath         { get { return ReadSetting("batch_label_path"); } }
        public static string CartLabelPath          { get { return ReadSetting("cart_label_path"); } }
        public static string CaseStockLabelPath     { get { return ReadSetting("case_stock_label_path"); } }
        public static string CustomHandlingPath     { get { return ReadSetting("custom_handling_path"); } }
        public static string CustomTagBinPath       { get { return ReadSetting("custom_tag_bin_path"); } }
        public static string InsertBinPath          { get { return ReadSetting("insert_bin_path"); } }
        public static string InventoryBinPath       { get { return ReadSetting("inventory_bin_path"); } }
        public static string JobLabelPath           { get { return ReadSetting("job_label_path"); } }
        public static string MatchBinPath           { get { return ReadSetting("match_bin_path"); } }
        public static string ProductionBinPath      { get { return ReadSetting("production_bin_path"); } }
        public static string StockLabelPath         { get { return ReadSetting("stock_label_path"); } }
        public static string OrderStockLabelPath    { get { return ReadSetting("order_stock_label_path"); } }
        public static string BatchStockLabelPath    { get { return ReadSetting("batch_stock_label_path"); } }
        public static string VendorBatchLabelPath   { get { return ReadSetting("vendor_batch_label_path"); } }

        // Other Settings
        public static string PollInterval           { get { return ReadSetting("poll_interval"); } }
        /// <summary>
        /// An absent key reads as "" and gives false; "TRUE" or "True" give true, while "yes" or
        /// "1" give false.
        /// </summary>
        public static bool CognexEnabled            { get { return ReadSetting("cognex_enabled").ToLower() == "true"; } }

        public static bool CognexSimulate           { get { return ReadSetting("cognex_simulate").ToLower() == "true"; } }

        /// <summary>
        /// Optional static IP address of the Cognex reader. When set, the app connects
        /// directly instead of auto-discovering the reader.
        /// </summary>
        public static string ScannerIpAddress       { get { return ReadSetting("scanner_ip_address"); } }

        /// <summary>The Ethernet port of the Cognex reader. Defaults to 23 when not set.</summary>
        public static string ScannerPort            { get { return ReadSetting("scanner_port"); } }
        
        // Press Scan config
        public static string PressMachineId         { get { return ReadSetting("press_machine_id"); } }
        /// <summary>
        /// LabelService posts press scans to this path relative to BaseApiEndpoint; PressMachineId
        /// is sent with them only when it is not blank.
        /// </summary>
        public static string PressScanPath          { get { return ReadSetting("press_scan_path"); } }

        /// <summary>
        /// The catch also covers errors raised while loading the configuration itself, so an
        /// unreadable configuration makes every setting an empty string instead of throwing.
        /// </summary>
        private static string ReadSetting(string key)
        {
            try
            {
                return ConfigurationManager.AppSettings[key] ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
