/*
 * Plain holder of a numeric id, a name and a status string.
 */
namespace TurbineLabeler.Models
{
    internal class MachineStatus
    {
        public int id { get; set; }
        public string name { get; set; }

        public string status { get; set; }
    }
}
