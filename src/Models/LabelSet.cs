/*
 * Defines the label data shapes. ApiLabel holds the snake_case fields of label records returned by
 * the label API. TurbineLabel holds the same fields under the app's own names. LabeledEventArgs
 * hands a list of TurbineLabel to event handlers. LabelService copies each ApiLabel field one to
 * one into the matching TurbineLabel property.
 */
using System;
using System.Collections.Generic;

namespace TurbineLabeler.Models
{
    /// <summary>
    /// The lower-case snake_case property names stand as they are, and LabelService reads each one
    /// by name into TurbineLabel.
    /// </summary>
    public class ApiLabel
    {
        public string id { get; set; }
        public string label_type { get; set; }
        public string label_description { get; set; }
        public string label_description2 { get; set; }
        public string label_description3 { get; set; }
        public string label_description4 { get; set; }
        public string label_description5 { get; set; }
        public string label_description6 { get; set; }
        public string label_description7 { get; set; }
        public string label_description8 { get; set; }
        public string label_description9 { get; set; }
    }

    public class TurbineLabel
    {
        public string LabelId { get; set; }
        public string LabelType { get; set; }
        public string LabelDescription { get; set; }
        public string LabelDescription2 { get; set; }
        public string LabelDescription3 { get; set; }
        public string LabelDescription4 { get; set; }
        public string LabelDescription5 { get; set; }
        public string LabelDescription6 { get; set; }
        public string LabelDescription7 { get; set; }
        public string LabelDescription8 { get; set; }
        public string LabelDescription9 { get; set; }
    }

    public class LabeledEventArgs : EventArgs {
        public List<TurbineLabel> Labels { get; set; }
    }
}
