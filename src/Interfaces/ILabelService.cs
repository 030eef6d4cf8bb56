/*
 * Contract for reading open or single labels, updating labels and submitting a job/batch barcode
 * press scan, each scoped by an employee id.
 */
using System.Collections.Generic;
using TurbineLabeler.Models;

namespace TurbineLabeler.Interfaces
{
    public interface ILabelService
    {
        List<TurbineLabel> GetOpenLabels(string id, string label_type, int employee_id);

        TurbineLabel GetLabel(string id, string label_type, int employee_id);

        void UpdateLabels(List<TurbineLabel> labels, string label_type, int employee_id);

        PressScanResponse PressScan(string job_barcode, string batch_barcode, int employee_id);
    }
}
