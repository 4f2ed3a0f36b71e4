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
                // Polls at most 40 times 50 ms, about 2 s, well beyond the 100 ms timer.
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

                // Replaying the text sets HOR:RECO back to 2000; each unit starts with a colon, so
                // the header path left by one unit never changes how the next is keyed.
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
                // One fetched image is saved in each format and reopened; comparing RawFormat
                // checks the real encoding rather than the extension, and the size must stay 640
                // by 480.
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
        public void HardCopyThatTimesOutReleasesTheScope()
        {
            using (StandIn standIn = new StandIn("TBS2104"))
            {
                standIn.Server.Scope.Unanswered = "HARDC";
                Assert.Throws<Ivi.Visa.IOTimeoutException>(() => standIn.Scope.HardCopy.FetchHardCopy(false));
                standIn.Server.Scope.Unanswered = null;

                // the lock is released, so another session fetches its own hard copy
                using (DorteVelDriver other = DorteVelDriver.OpenSession(standIn.Server.ResourceName))
                    Assert.NotNull(other.HardCopy.FetchHardCopy(false));
            }
        }

        [Fact]
        public void AnalogSourcesAndWaveform()
        {
            using (StandIn standIn = new StandIn("TDS 2024B"))
            {
                List<AnalogDataSourceDescriptor> sources = standIn.Scope.AnalogData.QueryAnalogSources();
                // Four channels come from the digit after TDS 202, one unnumbered MATH, and one
                // lettered reference per channel, REFA to REFD, as only this series names
                // references by letter.
                Assert.Equal(new[] { "CH1", "CH2", "CH3", "CH4", "MATH", "REFA", "REFB", "REFC", "REFD" }, sources.Select(s => s.SourceName));
                // Only CH1 and CH2 are enabled because SEL:CHn defaults to 1 just for n up to 2.
                Assert.Equal(new[] { true, true, false, false }, sources.Take(4).Select(s => s.Enabled));

                AnalogWaveform waveform = standIn.Scope.AnalogData.FetchAnalogWaveform("CH1");
                Assert.Equal(2500, waveform.Horizontal.RecordLength);
                StandIn.AssertCh1(waveform, 0.011);

                AnalogWaveform downSampled = waveform.GetDownSampledWaveform(500);
                Assert.Equal(500, downSampled.Horizontal.RecordLength);
                // Reducing 2500 points to 500 keeps every fifth point, so point 2 of the result
                // must equal point 10 of the original.
                Assert.Equal(waveform[10], downSampled[2]);
            }
        }

        [Fact]
        public void AnalogWaveformUnderACommaDecimalCulture()
        {
            // Under de-DE the decimal separator is a comma; CH1 must still match, so the driver's
            // number parsing cannot follow the current culture.
            using (StandIn standIn = new StandIn("TDS 2024B"))
                StandIn.InCulture("de-DE", () => StandIn.AssertCh1(standIn.Scope.AnalogData.FetchAnalogWaveform("CH1"), 0.011));
        }

        [Fact]
        public void MathWaveformComesInSinglePrecision()
        {
            using (StandIn standIn = new StandIn("MSO58"))
            {
                AnalogWaveform ch1 = standIn.Scope.AnalogData.FetchAnalogWaveform("CH1");
                AnalogWaveform ch2 = standIn.Scope.AnalogData.FetchAnalogWaveform("CH2");
                AnalogWaveform math = standIn.Scope.AnalogData.FetchAnalogWaveform("MATH1");
                // Every 13th point of MATH1 is compared with CH1 plus CH2, with a 0.02 margin,
                // wider than the 0.011 used for CH1 alone.
                for (long i = 0; i < math.Horizontal.RecordLength; i += 13)
                    Assert.InRange(math[i] - ch1[i] - ch2[i], -0.02, 0.02);
            }
        }

        [Theory]
        [InlineData("DPO7054")]
        [InlineData("MSO58")]
        public void CurveThatTimesOutIsRaised(string model)
        {
            using (StandIn standIn = new StandIn(model))
            {
                standIn.Server.Scope.Unanswered = "CURV";
                Assert.Throws<Ivi.Visa.IOTimeoutException>(() => standIn.Scope.AnalogData.FetchAnalogWaveform("CH1"));
                standIn.Server.Scope.Unanswered = null;
                StandIn.AssertCh1(standIn.Scope.AnalogData.FetchAnalogWaveform("CH1"), 0.011);
            }
        }

        [Fact]
        public void DigitalWaveforms()
        {
            using (StandIn standIn = new StandIn("MSO2024B"))
            {
                // The header keys as SEL:D0 and is stored as 1; every other SEL: key defaults to
                // 0, so D0 is the only enabled digital source.
                standIn.Scope.SendSetup(":SEL:D0 1");
                Assert.Equal(new[] { "D0" }, standIn.Scope.DigitalData.QueryEnabledDigitalSources());

                DigitalWaveform waveform = standIn.Scope.DigitalData.FetchDigitalWaveforms().Single();
                Assert.Equal(16, waveform.SignalCount);
                // D0..D7 count at 100 kHz and D8..D15 are their complement; the points checked fall between counts
                for (long i = 2; i < waveform.Horizontal.RecordLength; i += 25)
                {
                    // At 100 kHz the count steps every 10 µs, so a point at 37 µs has count 3,
                    // binary 011: signal 0 is 1, signal 3 is 0 and signal 8 is 0.
                    long counter = (long)Math.Floor(waveform.XValues(i) / 1e-5);
                    Assert.Equal(counter & 1, waveform[0, i]);
                    Assert.Equal((counter >> 3) & 1, waveform[3, i]);
                    Assert.Equal(1 - (counter & 1), waveform[8, i]);
                }
            }
        }

        [Fact]
        public void DigitalSignalsKeepTheirNamesInTheCsv()
        {
            using (StandIn standIn = new StandIn("MSO2024B"))
            {
                standIn.Scope.SendSetup(":SEL:D0 1");
                DigitalWaveform waveform = standIn.Scope.DigitalData.FetchDigitalWaveforms().Single();
                Assert.Equal(Enumerable.Range(0, 16).Select(bit => "D" + bit), waveform.Signals.Select(s => s.SignalDescription.SourceName));

                string path = Path.Combine(StandIn.NewDirectory(), "digital.csv");
                using (WaveformDataCsvWriter writer = new WaveformDataCsvWriter())
                {
                    writer.AddDigitalWaveform(waveform);
                    writer.WriteCsv(path, DateTime.Now);
                }
                string[] lines = File.ReadAllLines(path);
                int header = Array.FindIndex(lines, line => line.StartsWith("TIME,"));
                int d0 = Array.IndexOf(lines[header].Split(','), "D0"), d9 = Array.IndexOf(lines[header].Split(','), "D9");
                // Row header+1 holds point 0, so starting at header+3 and stepping 25 reads points
                // 2, 27, 52 and so on, as the test above does.
                for (int row = header + 3; row < lines.Length; row += 25)
                {
                    string[] values = lines[row].Split(',');
                    long counter = (long)Math.Floor(double.Parse(values[0], CultureInfo.InvariantCulture) / 1e-5);
                    Assert.Equal((counter & 1).ToString(), values[d0]);
                    // D9 is the complement of counter bit 1: at count 2, binary 10, D0 is 0 and D9
                    // is 0.
                    Assert.Equal((1 - ((counter >> 1) & 1)).ToString(), values[d9]);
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
                // Three frames plus the summary frame requested by SUMF AVE give 4.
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
        public void FastFrameFilesGoBesideAFilenameWithNoFolder()
        {
            using (StandIn standIn = new StandIn("TDS5054B"))
            {
                standIn.Scope.SendSetup(":HOR:FAST:STATE 1;:HOR:FAST:COUN 2");
                FastFrameSet set = standIn.Scope.FastFrameData.FetchFastFrameSet("CH1");
                string directory = StandIn.NewDirectory(), working = Environment.CurrentDirectory;
                try
                {
                    // The current directory is process-wide, so it is changed only around the
                    // write and restored in finally even when the write throws.
                    Environment.CurrentDirectory = directory;
                    using (WaveformDataCsvWriter writer = new WaveformDataCsvWriter())
                    {
                        writer.AddFastFrameSet(set);
                        writer.WriteCsv("frames.csv", DateTime.Now);
                    }
                }
                finally
                {
                    Environment.CurrentDirectory = working;
                }
                Assert.True(File.Exists(Path.Combine(directory, "frames_frame_00000.csv")));
                Assert.True(File.Exists(Path.Combine(directory, "frames_frame_00001.csv")));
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
                // One row per point follows the header, so header+101 is point 100; time is
                // compared to 9 decimal places and values to 6.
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
                    writer.WriteMeasurementValues(measurements, new DateTime(2026, 12, 10, 21, 31, 0));
                }
                string[] log = File.ReadAllLines(Path.Combine(directory, "log.csv"));
                Assert.Equal(",Type,FREQUENCY,,,,,,Type,AMPLITUDE,,,,,", log[0]);
                // Row 7 is the second write, so the first is row 6 and the rows above are headers;
                // each measurement takes value, four empty fields and 0, with an empty field
                // between, 14 in all.
                Assert.Equal("12/10/2026 09:31:00,1000,,,,,0,,2,,,,,0", log[7]);
                Assert.StartsWith("12/10/2026 21:31:00,", log[8]);
            }
        }

        [Fact]
        public void MeasurementCsvUnderACommaDecimalCulture()
        {
            using (StandIn standIn = new StandIn("TDS 3054B"))
            {
                // Keys as MEASU:MEAS2:TYP; MEAS2 keeps its digits as no mnemonic's short form fits
                // MEAS.
                standIn.Scope.SendSetup(":MEASU:MEAS2:TYPE PERIOD");
                ICollection<DorteVelMeasurementData> measurements = standIn.Scope.MeasurementData.FetchMeasurementData();
                string directory = StandIn.NewDirectory();
                StandIn.InCulture("de-DE", () =>
                {
                    MeasurementDataCsvWriter.WriteMeasurementDataToCsv(measurements, Path.Combine(directory, "once.csv"));
                    using (MeasurementDataCsvWriter writer = new MeasurementDataCsvWriter(Path.Combine(directory, "log.csv")))
                        writer.WriteMeasurementValues(measurements, new DateTime(2026, 12, 10, 9, 30, 0));
                });
                Assert.StartsWith("PERIOD,CH1,,0.001,", File.ReadAllLines(Path.Combine(directory, "once.csv"))[2]);
                // A comma decimal such as 0,001 would split a value in two and push the field
                // count above the 14 of the invariant layout.
                Assert.Equal(14, File.ReadAllLines(Path.Combine(directory, "log.csv"))[6].Split(',').Length);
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
                // Six header rows and one row per trigger make 8, the layout the measurement log
                // test shows.
                Assert.Equal(8, File.ReadAllLines(Path.Combine(directory, "run_Measurements.csv")).Length);
                Assert.Equal(DorteVelAcquisitionStopAfter.RunStop, standIn.Scope.Acquisition.StopAfter);

                // stopped on its own, it is no longer running and takes new settings
                Assert.False(logger.IsRunning);
                logger.AcqLimit = 3;
            }
        }

        [Fact]
        public void DataLoggerStopsInTimeWhenTheScopeNeverTriggers()
        {
            using (StandIn standIn = new StandIn("TDS 2024B"))
            {
                DorteVelDataLogger logger = new DorteVelDataLogger(standIn.Scope)
                {
                    SaveOnTrigger = true, SaveLocation = StandIn.NewDirectory(), SaveBaseFilename = "run", SaveAnalogWaveforms = true,
                    StopCondition = DataLoggerStopCondition.TimeElapsed, StopAfterTimeElapsed = TimeSpan.FromSeconds(0.5)
                };
                logger.AnalogDataSources.Add("CH1");
                // once armed, the scope acquires on and on without a trigger that stops it
                logger.DataLoggerArmed += (sender, e) => standIn.Scope.SendSetup(":ACQ:STOPA RUNSTOP");

                Assert.Equal(DataLoggerStoppedReason.TimeDurationPassed, StandIn.RunLogger(logger));
            }
        }
    }
}
