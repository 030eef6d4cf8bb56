/*
 * Carries a status and message string together with an ApiLabel.
 */
namespace TurbineLabeler.Models
{
    public class PressScanResponse
    {
        public string status { get; set; }
        public string message { get; set; }

        public ApiLabel label { get; set; }
    }
}
