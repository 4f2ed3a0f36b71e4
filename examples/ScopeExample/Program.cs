// A caller's use of Zalrotor.Oscilloscope: open a scope, read what it is, save CH1, its measurements
// and a hard copy.   Usage: ScopeExample.exe <VISA resource name> <output folder>
using System;
using System.IO;
using Zalrotor.Oscilloscope;
using Zalrotor.Oscilloscope.Data;

namespace ScopeExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments are required; any other count prints the usage to standard
            // error and returns 2, while a run that reaches the end returns 0.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ScopeExample.exe <VISA resource name> <output folder>");
                return 2;
            }
            // Creates the output folder, and any missing parent folders, before the session opens;
            // a folder that already exists is left as it is.
            Directory.CreateDirectory(args[1]);
            // The using block disposes the session even when a fetch or a file write throws.
            using (DorteVelDriver scope = DorteVelDriver.OpenSession(args[0]))
            {
                Console.WriteLine("Identification: " + scope.Identification);
                DorteVelCapabilities caps = scope.Capabilities;
                Console.WriteLine("Capabilities: {0} analog, {1} digital channels, {2} measurements, FastFrame {3}",
                    caps.NumAnalogChannels, caps.NumDigitalChannels, caps.NumMeasurements, caps.SupportsFastFrame);
                foreach (AnalogDataSourceDescriptor source in scope.AnalogData.QueryAnalogSources())
                    Console.WriteLine("  source " + source);

                AnalogWaveform ch1 = scope.AnalogData.FetchAnalogWaveform("CH1");
                using (WaveformDataCsvWriter writer = new WaveformDataCsvWriter())
                {
                    writer.AddAnalogWaveform(ch1);
                    writer.WriteCsv(Path.Combine(args[1], "CH1.csv"), DateTime.Now);
                }
                Console.WriteLine("Wrote " + ch1 + " to CH1.csv");

                var measurements = scope.MeasurementData.FetchMeasurementData();
                // When the fetch gives null, the listing and Measurements.csv are skipped, so no
                // measurement file is written.
                if (measurements != null)
                {
                    foreach (DorteVelMeasurementData measurement in measurements)
                        Console.WriteLine("  " + measurement);
                    MeasurementDataCsvWriter.WriteMeasurementDataToCsv(measurements, Path.Combine(args[1], "Measurements.csv"));
                }

                // The hard copy is saved last, so a failure here still leaves CH1.csv and any
                // Measurements.csv on disk.
                scope.HardCopy.FetchHardCopy(false).SaveToFile(Path.Combine(args[1], "HardCopy.png"), HardCopy.SaveFormat.PNG);
                Console.WriteLine("Saved HardCopy.png");
            }
            return 0;
        }
    }
}
