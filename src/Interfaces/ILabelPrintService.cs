/*
 * Contract for a service that accepts batches of labels, prints them and raises Labeled.
 */
using System;
using System.Collections.Generic;
using TurbineLabeler.Models;

namespace TurbineLabeler.Interfaces
{
    public interface ILabelPrintService
    {
        event EventHandler<LabeledEventArgs> Labeled;
        void Enqueue(List<TurbineLabel> labels);
        void Print();
    }
}
