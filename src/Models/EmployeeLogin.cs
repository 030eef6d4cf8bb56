/*
 * Carries a message with an employee's numeric id and name.
 */
namespace TurbineLabeler.Models
{
    public class EmployeeLogin
    {
        public string message { get; set; }
        public int employee_id { get; set; }
        public string employee_name { get; set; }
    }
}
