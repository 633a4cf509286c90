/*
 * Event arguments carrying one measurement string, fixed at creation.
 */
using System;

public class NewMeasurementEventArgs : EventArgs
{
    public NewMeasurementEventArgs(string measurement)
    {
        Measurement = measurement;
    }

    public string Measurement { get; private set; }
}
