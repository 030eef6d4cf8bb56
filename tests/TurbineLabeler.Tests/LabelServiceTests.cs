using System.Collections.Generic;
using System.Linq;
using TurbineLabeler.Interfaces;
using TurbineLabeler.Models;
using TurbineLabeler.Services;
using Xunit;

namespace TurbineLabeler.Tests
{
    /// <summary>
    /// LabelService as MainWindow calls it, against the Turbine API stand-in that the README's
    /// test command starts.
    /// </summary>
    public class LabelServiceTests
    {
        private const int EmployeeId = 12;
        private readonly ILabelService _service = new LabelService();

        [Fact]
        public void GetOpenLabelsListsTheOpenLabelsOfATypeOrTheOneLabelOfAnId()
        {
            List<TurbineLabel> batches = _service.GetOpenLabels("", "Batches", EmployeeId);
            Assert.Equal(new[] { "BA45", "BA46" }, batches.Select(l => l.LabelId));
            Assert.All(batches, l => Assert.Equal("batches", l.LabelType));

            TurbineLabel one = Assert.Single(_service.GetOpenLabels("BA46", "Batches", EmployeeId));
            Assert.Equal("Polycarbonate", one.LabelDescription2);

            Assert.Null(_service.GetOpenLabels("BA99", "Batches", EmployeeId));
        }

        [Fact]
        public void UpdateLabelsMarksJobLabelsOnlyAndTheyAreNoLongerOpen()
        {
            // The by-id route ignores which jobs are labeled, so J125 is still found when this
            // test runs again.
            List<TurbineLabel> jobs = _service.GetOpenLabels("J125", "Jobs", EmployeeId);
            _service.UpdateLabels(jobs, "Jobs", EmployeeId);
            Assert.DoesNotContain("J125", _service.GetOpenLabels("", "Jobs", EmployeeId).Select(l => l.LabelId));

            List<TurbineLabel> carts = _service.GetOpenLabels("", "Carts", EmployeeId);
            _service.UpdateLabels(carts, "Carts", EmployeeId);
            Assert.Equal("C301", Assert.Single(_service.GetOpenLabels("", "Carts", EmployeeId)).LabelId);
        }

        [Fact]
        public void GetLabelGivesTheLabelWithItsDescriptions()
        {
            TurbineLabel label = _service.GetLabel("J124", "Jobs", EmployeeId);

            Assert.Equal("J124", label.LabelId);
            Assert.Equal("Job J124 - Single vision", label.LabelDescription);
            Assert.Equal("Left eye", label.LabelDescription3);
            Assert.Null(label.LabelDescription4);
        }

        [Fact]
        public void PressScanAnswersOkWithTheLabelOfAnOpenJobAndTheReasonOtherwise()
        {
            PressScanResponse accepted = _service.PressScan("J123", "BA45", EmployeeId);
            Assert.Equal("ok", accepted.status);
            Assert.Equal("J123", accepted.label.id);
            Assert.Equal("Order 88120", accepted.label.label_description2);

            PressScanResponse rejected = _service.PressScan("J999", null, EmployeeId);
            Assert.NotEqual("ok", rejected.status);
            Assert.Equal("Job J999 is not an open job.", rejected.message);
            Assert.Null(rejected.label);
        }
    }
}
