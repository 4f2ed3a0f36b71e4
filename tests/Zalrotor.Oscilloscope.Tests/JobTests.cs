using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zalrotor.Oscilloscope.Data;

namespace Zalrotor.Oscilloscope.Tests
{
    /// <summary>One test a job, each through OpenSession against the stand-in.</summary>
    public class JobTests
    {
        [Fact]
        public void OpenSessionIdentifiesTheScope()
        {
            using (StandIn standIn = new StandIn("TDS 3054B"))
            {
                DorteVelIdentification id = standIn.Scope.Identification;
                Assert.Equal("ZALROTOR", id.Manufacturer);
                Assert.Equal("TDS 3054B", id.Model);
                Assert.Equal(DorteVelSeries.TKTDS3K, id.Series);
            }
        }

        [Fact]
        public void CapabilitiesAndErrors()
        {
            using (StandIn standIn = new StandIn("MSO4104B"))
            {
                DorteVelCapabilities caps = standIn.Scope.Capabilities;
                Assert.Equal(4, caps.NumAnalogChannels);
                Assert.Equal(16, caps.NumDigitalChannels);
                Assert.True(caps.SupportsFastAcq);

                int esr;
                Assert.Null(standIn.Scope.QueryError(out esr));
                Assert.Equal(0, esr);
                standIn.Scope.SendSetup(":DATA:SOURCE CH9");
                List<DorteVelError> errors = standIn.Scope.QueryError(out esr);
                Assert.NotEqual(0, esr);
                Assert.Contains(errors, error => error.ErrorCode != 0 && error.Message.Contains("CH9"));

                standIn.Scope.ClearInterface();
                Assert.Equal(10000, standIn.Scope.Horizontal.RecordLength);
            }
        }

        [Fact]
        public void AcquisitionHorizontalAndTriggerSettings()
        {
            using (StandIn standIn = new StandIn("DPO7054"))
            {
                DorteVelDriver scope = standIn.Scope;
                scope.Acquisition.Mode = DorteVelAcquisitionMode.Average;
                Assert.Equal(DorteVelAcquisitionMode.Average, scope.Acquisition.Mode);
                scope.Horizontal.RecordLength = 2000;
                Assert.Equal(2000, scope.Horizontal.RecordLength);
                scope.Trigger.Mode = DorteVelTriggerMode.Normal;
                Assert.Equal(DorteVelTriggerMode.Normal, scope.Trigger.Mode);
                scope.FastAcq.State = true;
                Assert.True(scope.FastAcq.State);

                // a single sequence stops once it has triggered
                scope.Acquisition.StopAfter = DorteVelAcquisitionStopAfter.Sequence;
                scope.Acquisition.State = DorteVelAcquisitioneState.On;
                Assert.Equal(DorteVelAcquisitionStopAfter.Sequence, scope.Acquisition.StopAfter);
                for (int i = 0; i < 40 && scope.Acquisition.State == DorteVelAcquisitioneState.On; i++)
                    Thread.Sleep(50);
                Assert.Equal(DorteVelAcquisitioneState.Off, scope.Acquisition.State);
            }
        }

        [Fact]
        public void SetupIsSavedAndRestored()
        {
            using (StandIn standIn = new StandIn("TBS2104"))
            {
                standIn.Scope.Horizontal.RecordLength = 2000;
                string setup = standIn.Scope.QuerySetup();
                standIn.Scope.Horizontal.RecordLength = 5000;

                standIn.Scope.SendSetup(setup);
                standIn.Scope.WaitForOperationComplete(1000);

                Assert.Equal(2000, standIn.Scope.Horizontal.RecordLength);
            }
        }

        [Fact]
        public void HardCopyIsSavedInEachFormat()
        {
            using (StandIn standIn = new StandIn("MSO58"))
            {
                HardCopy hardCopy = standIn.Scope.HardCopy.FetchHardCopy(false);
                string directory = StandIn.NewDirectory();
                var formats = new Dictionary<HardCopy.SaveFormat, ImageFormat>
                {
                    { HardCopy.SaveFormat.BMP, ImageFormat.Bmp }, { HardCopy.SaveFormat.PNG, ImageFormat.Png }, { HardCopy.SaveFormat.JPEG, ImageFormat.Jpeg }
                };
                foreach (var format in formats)
                {
                    string path = Path.Combine(directory, "screen." + format.Key);
                    hardCopy.SaveToFile(path, format.Key);
                    using (Image saved = Image.FromFile(path))
                    {
                        Assert.Equal(format.Value.Guid, saved.RawFormat.Guid);
                        Assert.Equal(new Size(640, 480), saved.Size);
                    }
                }
            }
        }

        [Fact]
        public void AnalogSourcesAndWaveform()
        {
            using (StandIn standIn = new StandIn("TDS 2024B"))
            {
                List<AnalogDataSourceDescriptor> sources = standIn.Scope.AnalogData.QueryAnalogSources();
                Assert.Equal(new[] { "CH1", "CH2", "CH3", "CH4", "MATH", "REFA", "REFB", "REFC", "REFD" }, sources.Select(s => s.SourceName));
                Assert.Equal(new[] { true, true, false, false }, sources.Take(4).Select(s => s.Enabled));

                AnalogWaveform waveform = standIn.Scope.AnalogData.FetchAnalogWaveform("CH1");
                Assert.Equal(2500, waveform.Horizontal.RecordLength);
                StandIn.AssertCh1(waveform, 0.011);

                AnalogWaveform downSampled = waveform.GetDownSampledWaveform(500);
                Assert.Equal(500, downSampled.Horizontal.RecordLength);
                Assert.Equal(waveform[10], downSampled[2]);
            }
        }

        [Fact]
        public void DigitalWaveforms()
        {
            using (StandIn standIn = new StandIn("MSO2024B"))
            {
                standIn.Scope.SendSetup(":SEL:D0 1");
                Assert.Equal(new[] { "D0" }, standIn.Scope.DigitalData.QueryEnabledDigitalSources());

                DigitalWaveform waveform = standIn.Scope.DigitalData.FetchDigitalWaveforms().Single();
                Assert.Equal(16, waveform.SignalCount);
                // D0..D7 count at 100 kHz and D8..D15 are their complement; the points checked fall between counts
                for (long i = 2; i < waveform.Horizontal.RecordLength; i += 25)
                {
                    long counter = (long)Math.Floor(waveform.XValues(i) / 1e-5);
                    Assert.Equal(counter & 1, waveform[0, i]);
                    Assert.Equal((counter >> 3) & 1, waveform[3, i]);
                    Assert.Equal(1 - (counter & 1), waveform[8, i]);
                }
            }
        }

        [Theory]
        [InlineData("TDS5054B")]
        [InlineData("MSO58")]
        public void FastFrameSet(string model)
        {
            using (StandIn standIn = new StandIn(model))
            {
                standIn.Scope.SendSetup(":HOR:FAST:STATE 1;:HOR:FAST:COUN 3;:HOR:FAST:SUMF AVE");
                IDorteVelFastFrameDataTransfer fastFrame = standIn.Scope.FastFrameData;
                Assert.True(fastFrame.FastFrameEnabled);
                Assert.Equal(SummaryFrameMode.Average, fastFrame.SummaryFrameMode);
                Assert.Equal(3, fastFrame.FrameCount);

                FastFrameSet set = fastFrame.FetchFastFrameSet("CH1");
                Assert.Equal(4, set.FrameCount);
                Assert.Equal(fastFrame.FrameLength, set.FrameSize);
                for (int frame = 0; frame < 3; frame++)
                    StandIn.AssertCh1(set[frame], 0.011);
                Assert.True(set.SummaryFrame.IsSummaryFrame);
                for (long i = 0; i < set.FrameSize; i += 97)
                    Assert.InRange(set.SummaryFrame[i] - (set[0][i] + set[1][i] + set[2][i]) / 3, -0.011, 0.011);
            }
        }

        [Fact]
        public void Measurements()
        {
            using (StandIn standIn = new StandIn("DPO4034"))
            {
                List<DorteVelMeasurementData> measurements = standIn.Scope.MeasurementData.FetchMeasurementData().ToList();
                Assert.Equal(new[] { "FREQUENCY", "AMPLITUDE" }, measurements.Select(m => m.Type));
                Assert.Equal(1000, measurements[0].Value, 3);
                Assert.Equal(2, measurements[1].Value, 3);
                Assert.Equal("CH1", measurements[0].Source1);
            }
        }

        [Fact]
        public void WaveformCsv()
        {
            using (StandIn standIn = new StandIn("MSO2024B"))
            {
                AnalogWaveform ch1 = standIn.Scope.AnalogData.FetchAnalogWaveform("CH1");
                AnalogWaveform ch2 = standIn.Scope.AnalogData.FetchAnalogWaveform("CH2");
                string path = Path.Combine(StandIn.NewDirectory(), "analog.csv");
                using (WaveformDataCsvWriter writer = new WaveformDataCsvWriter())
                {
                    writer.AddAnalogWaveform(ch1);
                    writer.AddAnalogWaveform(ch2);
                    writer.WriteCsv(path, DateTime.Now);
                }

                string[] lines = File.ReadAllLines(path);
                int header = Array.IndexOf(lines, "TIME,CH1,CH2");
                Assert.Equal(ch1.Horizontal.RecordLength, lines.Length - header - 1);
                double[] row = lines[header + 101].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                Assert.Equal(ch1.XValues(100), row[0], 9);
                Assert.Equal(ch1[100], row[1], 6);
                Assert.Equal(ch2[100], row[2], 6);
            }
        }

        [Fact]
        public void MeasurementCsv()
        {
            using (StandIn standIn = new StandIn("TDS 3054B"))
            {
                ICollection<DorteVelMeasurementData> measurements = standIn.Scope.MeasurementData.FetchMeasurementData();
                string directory = StandIn.NewDirectory();

                MeasurementDataCsvWriter.WriteMeasurementDataToCsv(measurements, Path.Combine(directory, "once.csv"));
                string[] once = File.ReadAllLines(Path.Combine(directory, "once.csv"));
                Assert.StartsWith("FREQUENCY,CH1,,1000,", once[1]);
                Assert.StartsWith("AMPLITUDE,CH1,,2,", once[2]);

                using (MeasurementDataCsvWriter writer = new MeasurementDataCsvWriter(Path.Combine(directory, "log.csv")))
                {
                    writer.WriteMeasurementValues(measurements, new DateTime(2026, 12, 10, 9, 30, 0));
                    writer.WriteMeasurementValues(measurements, new DateTime(2026, 12, 10, 9, 31, 0));
                }
                string[] log = File.ReadAllLines(Path.Combine(directory, "log.csv"));
                Assert.Equal(",Type,FREQUENCY,,,,,,Type,AMPLITUDE,,,,,", log[0]);
                Assert.Equal("12/10/2026 09:31:00,1000,,,,,0,,2,,,,,0", log[7]);
            }
        }

        [Fact]
        public void DataLoggerSavesOnTrigger()
        {
            using (StandIn standIn = new StandIn("TDS 2024B"))
            {
                string directory = StandIn.NewDirectory();
                DorteVelDataLogger logger = new DorteVelDataLogger(standIn.Scope)
                {
                    SaveOnTrigger = true, SaveLocation = directory, SaveBaseFilename = "run", SaveIncludeDateTimeInFilename = false,
                    SaveHardCopy = true, SaveAnalogWaveforms = true, SaveMeasurementData = true,
                    StopAfterAcqLimit = true, AcqLimit = 2, AutoFetchDelay = false, FetchDelayMs = 10
                };
                logger.AnalogDataSources.Add("CH1");
                int triggered = 0;
                logger.DataLoggerTriggered += (sender, e) => triggered++;

                Assert.Equal(DataLoggerStoppedReason.AcquisitionLimit, StandIn.RunLogger(logger));

                Assert.Equal(2, triggered);
                foreach (string file in new[] { "run_0000_HardCopy.png", "run_0001_HardCopy.png", "run_0000_Analog.csv", "run_0001_Analog.csv" })
                    Assert.True(File.Exists(Path.Combine(directory, file)), file);
                Assert.Equal(8, File.ReadAllLines(Path.Combine(directory, "run_Measurements.csv")).Length);
                Assert.Equal(DorteVelAcquisitionStopAfter.RunStop, standIn.Scope.Acquisition.StopAfter);
            }
        }
    }
}
