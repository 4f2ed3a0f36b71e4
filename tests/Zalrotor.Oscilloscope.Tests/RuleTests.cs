/*
 * Tests the driver end to end against a HislipServer that reports a given model string. Most tests
 * build a StandIn, which starts that server and opens the driver on its resource name the way a
 * caller would. The tests then check series detection, instrument errors, asynchronous Begin/End
 * calls and abort, refusals from FastFrame, measurements, the CSV writer and the data logger, and
 * how digital groups are decoded. CH1 is always checked against a 1 kHz sine through
 * StandIn.AssertCh1. Each logger and CSV test writes into its own fresh temporary directory from
 * NewDirectory. Each using block disposes the driver before its server.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zalrotor.Oscilloscope.Data;

namespace Zalrotor.Oscilloscope.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>Each series driver, from its model: capabilities, CH1, measurements and its own hard-copy flow.</summary>
        [Theory]
        [InlineData("TDS 210", DorteVelSeries.TK2XX1K2K, 2)]
        [InlineData("TBS 1052B-EDU", DorteVelSeries.TK2XX1K2K, 2)]
        [InlineData("TBS2104", DorteVelSeries.TKTBS2K, 4)]
        [InlineData("TDS 3054B", DorteVelSeries.TKTDS3K, 4)]
        [InlineData("TDS 3012C", DorteVelSeries.TKTDS3K, 2)]
        [InlineData("MSO2024B", DorteVelSeries.TKDPOMSO2K, 4)]
        [InlineData("MDO3014", DorteVelSeries.TKDPOMSOMDO3K4K, 4)]
        [InlineData("TDS5032B", DorteVelSeries.TKTDS5K, 2)]
        [InlineData("DPO77002SX", DorteVelSeries.TKDPO70KSXATI, 3)]
        [InlineData("MSO24", DorteVelSeries.TKMSO2, 4)]
        [InlineData("MSO68B", DorteVelSeries.TKMSO6, 8)]
        public void EachSeriesDriverOpensFromItsModel(string model, DorteVelSeries series, int channels)
        {
            // The series and channel count asserted below come only from the driver parsing the
            // identification that the server reports for this model string.
            using (StandIn standIn = new StandIn(model))
            {
                Assert.Equal(series, standIn.Scope.Identification.Series);
                Assert.Equal(channels, standIn.Scope.Capabilities.NumAnalogChannels);
                // AssertCh1 compares every 13th point with sin(2π·1000·t) at that point's time.
                // For example, at t = 0.25 ms the point must lie within 0.011 of 1.
                StandIn.AssertCh1(standIn.Scope.AnalogData.FetchAnalogWaveform("CH1"), 0.011);
                // The precision argument 3 rounds both values to three decimals before comparing,
                // so the first measurement must read 1000 to within rounding.
                Assert.Equal(1000, standIn.Scope.MeasurementData.FetchMeasurementData().First().Value, 3);
                using (Image screen = standIn.Scope.HardCopy.FetchHardCopy(false).ToImage())
                    Assert.Equal(new Size(640, 480), screen.Size);
            }
        }

        [Theory]
        [InlineData("TDS 9999", "is not supported")]
        [InlineData("TDS,3054B", "malformatted identification")]
        public void UnknownModelIsRefused(string model, string message)
        {
            using (ScopeStandIn.HislipServer server = new ScopeStandIn.HislipServer(model))
            {
                // ThrowsAny accepts any exception type, so only the message text is fixed. An
                // unknown model and an identification with an extra comma must fail with different
                // messages. The server is opened without StandIn here because opening the session
                // is itself what throws.
                Exception refused = Assert.ThrowsAny<Exception>(() => DorteVelDriver.OpenSession(server.ResourceName));
                Assert.Contains(message, refused.Message);
            }
        }

        [Fact]
        public void InstrumentErrorBecomesAnException()
        {
            using (StandIn standIn = new StandIn("TDS 3054B"))
            {
                // Fetching from CH9 must raise the driver's instrument-error exception. Its
                // ListErrors text must include both the register line and the name of the source
                // that failed.
                DorteVelInstrumentErrorException error = Assert.Throws<DorteVelInstrumentErrorException>(
                    () => standIn.Scope.AnalogData.FetchAnalogWaveform("CH9"));
                Assert.Contains("Event Status Register: 16", error.ListErrors());
                Assert.Contains("CH9", error.ListErrors());

                // A normal fetch after the error shows that the session stays usable once an
                // instrument error has been turned into an exception.
                StandIn.AssertCh1(standIn.Scope.AnalogData.FetchAnalogWaveform("CH1"), 0.011);
            }
        }

        [Fact]
        public void AsynchronousFormsAndAbort()
        {
            using (StandIn standIn = new StandIn("MSO2024B"))
            {
                DorteVelDriver scope = standIn.Scope;
                ManualResetEvent done = new ManualResetEvent(false);
                // EndFetchAnalogWaveform blocks for the result, but the test still waits up to 5 s
                // for the callback instead of assuming it ran before End returned. The state
                // object given to Begin must come back as AsyncState.
                IAsyncResult analog = scope.AnalogData.BeginFetchAnalogWaveform("CH1", ar => done.Set(), "state");
                StandIn.AssertCh1(scope.AnalogData.EndFetchAnalogWaveform(analog), 0.011);
                Assert.True(done.WaitOne(5000));
                Assert.Equal("state", analog.AsyncState);
                Assert.Equal(2, scope.MeasurementData.EndFetchMeasurementData(scope.MeasurementData.BeginFetchMeasurementData()).Count);
                // After this setup command, the test expects exactly one digital waveform carrying
                // 16 signals.
                scope.SendSetup(":SEL:D1 1");
                Assert.Equal(16, scope.DigitalData.EndFetchDigitalWaveforms(scope.DigitalData.BeginFetchDigitalWaveforms()).Single().SignalCount);

                // an abort asked for while the transfer runs cancels it
                IAsyncResult pending = null;
                // The handler waits on this gate so that it never calls AbortAsyncOperation before
                // pending holds the result of the Begin call. Without the gate, the handler could
                // run at progress 0 while pending is still null or still the previous result.
                ManualResetEvent begun = new ManualResetEvent(false);
                EventHandler<DataTransferProgressEventArgs> abortAtStart = (sender, e) =>
                {
                    // Only the first progress report triggers the abort, so the transfer is
                    // cancelled right at its start.
                    if (e.Progress == 0 && begun.WaitOne(5000))
                        scope.HardCopy.AbortAsyncOperation(pending);
                };
                // The same handler, attached only to the hard-copy event, is left in place for the
                // analog fetch below. The test therefore requires that this event and
                // AbortAsyncOperation also cover an analog transfer.
                scope.HardCopy.DataTransferProgress += abortAtStart;
                pending = scope.HardCopy.BeginFetchHardCopy(false);
                begun.Set();
                Assert.Throws<OperationCanceledException>(() => scope.HardCopy.EndFetchHardCopy(pending));

                // Closing the gate again makes the handler wait until pending holds the analog
                // result rather than the cancelled hard copy.
                begun.Reset();
                pending = scope.AnalogData.BeginFetchAnalogWaveform("CH2");
                begun.Set();
                Assert.Throws<OperationCanceledException>(() => scope.AnalogData.EndFetchAnalogWaveform(pending));
                // The handler is detached so the following synchronous fetches run without being
                // aborted.
                scope.HardCopy.DataTransferProgress -= abortAtStart;

                // and leaves the next transfers whole
                Assert.NotNull(scope.HardCopy.FetchHardCopy(false));
                // Two full fetches after two cancellations show that an abort leaves no half-read
                // data in the session.
                StandIn.AssertCh1(scope.AnalogData.FetchAnalogWaveform("CH1"), 0.011);
            }
        }

        [Fact]
        public void FastFrameOffIsRefused()
        {
            using (StandIn standIn = new StandIn("DPO70404C"))
            {
                Assert.False(standIn.Scope.FastFrameData.FastFrameEnabled);
                // Assert.Throws requires exactly ApplicationException, not a subclass, when
                // FastFrame is off for this model.
                ApplicationException refused = Assert.Throws<ApplicationException>(() => standIn.Scope.FastFrameData.FetchFastFrameSet("CH1"));
                Assert.Contains("FastFrame is not enabled", refused.Message);
            }
        }

        [Theory]
        [InlineData("TDS 2024B", ":MEASU:MEAS1:TYPE NONE;:MEASU:MEAS2:TYPE NONE")]
        [InlineData("TBS2104", ":MEASU:MEAS1:STATE 0;:MEASU:MEAS2:STATE 0")]
        [InlineData("MSO44", ":MEASU:MEAS1:STATE 0;:MEASU:MEAS2:STATE 0")]
        public void NoMeasurementOnGivesNoData(string model, string measurementsOff)
        {
            using (StandIn standIn = new StandIn(model))
            {
                // Each model turns its two measurements off with its own command form. The query
                // must then return null rather than an empty list.
                standIn.Scope.SendSetup(measurementsOff);
                Assert.Null(standIn.Scope.MeasurementData.FetchMeasurementData());

                DorteVelDataLogger logger = new DorteVelDataLogger(standIn.Scope)
                {
                    SaveOnTrigger = true, SaveLocation = StandIn.NewDirectory(), SaveBaseFilename = "run", SaveMeasurementData = true
                };
                // With measurement saving requested and no measurement on, the logger must refuse
                // at start. The test checks only that the message mentions measurements.
                Exception refused = Assert.ThrowsAny<Exception>(() => logger.StartDataLogging());
                Assert.Contains("measurements", refused.Message);
            }
        }

        [Fact]
        public void CsvWriterRefusesMismatchedWaveforms()
        {
            using (StandIn standIn = new StandIn("TDS 3054B"))
            {
                AnalogWaveform longRecord = standIn.Scope.AnalogData.FetchAnalogWaveform("CH1");
                // The test relies on the record length before this assignment differing from 1000,
                // so CH1 and CH2 end up with different lengths.
                standIn.Scope.Horizontal.RecordLength = 1000;
                AnalogWaveform shortRecord = standIn.Scope.AnalogData.FetchAnalogWaveform("CH2");
                using (WaveformDataCsvWriter writer = new WaveformDataCsvWriter())
                {
                    // Writing with no waveforms added must throw.
                    Assert.Throws<ApplicationException>(() => writer.WriteCsv(Path.Combine(StandIn.NewDirectory(), "none.csv"), DateTime.Now));
                    writer.AddAnalogWaveform(longRecord);
                    // A waveform whose record differs from the first one is refused, and the count
                    // stays at 1, so the refused waveform is not kept.
                    Assert.Throws<ApplicationException>(() => writer.AddAnalogWaveform(shortRecord));
                    Assert.Equal(1, writer.WaveformCount);
                }
            }
        }

        [Theory]
        [InlineData("blank base filename", "Base Filename cannot be blank")]
        [InlineData("missing folder", "does not exist")]
        [InlineData("no save event", "At least one save on event")]
        [InlineData("source off", "CH3 is not enabled")]
        [InlineData("no digital source", "No digital sources are enabled")]
        public void DataLoggerStartChecks(string mistake, string message)
        {
            using (StandIn standIn = new StandIn("MSO2024B"))
            {
                // The logger is valid apart from the single mistake each case introduces. For
                // example, "no save event" clears SaveOnTrigger and so leaves no save event at
                // all.
                DorteVelDataLogger logger = new DorteVelDataLogger(standIn.Scope)
                {
                    SaveOnTrigger = mistake != "no save event", SaveLocation = StandIn.NewDirectory(), SaveBaseFilename = "run",
                    SaveAnalogWaveforms = true, SaveDigitalWaveforms = mistake == "no digital source"
                };
                // The "source off" case logs CH3, which the server must report as disabled.
                logger.AnalogDataSources.Add(mistake == "source off" ? "CH3" : "CH1");
                if (mistake == "blank base filename")
                    logger.SaveBaseFilename = "  ";
                if (mistake == "missing folder")
                    logger.SaveLocation = Path.Combine(logger.SaveLocation, "missing");

                Exception refused = Assert.ThrowsAny<Exception>(() => logger.StartDataLogging());
                Assert.Contains(message, refused.Message);
                // A refused start must leave the logger stopped.
                Assert.False(logger.IsRunning);
            }
        }

        [Theory]
        [InlineData(DataLoggerStopCondition.TimeElapsed, DataLoggerStoppedReason.TimeDurationPassed)]
        [InlineData(DataLoggerStopCondition.DateTime, DataLoggerStoppedReason.DateTimePassed)]
        [InlineData(DataLoggerStopCondition.Manual, DataLoggerStoppedReason.Manual)]
        public void DataLoggerStopConditions(DataLoggerStopCondition condition, DataLoggerStoppedReason reason)
        {
            using (StandIn standIn = new StandIn("TDS 3054B"))
            {
                string directory = StandIn.NewDirectory();
                // The timer fires every 0.2 s, and both stop limits fall about 0.5 s after setup.
                // StopCondition alone picks which limit, if any, applies.
                DorteVelDataLogger logger = new DorteVelDataLogger(standIn.Scope)
                {
                    SaveOnTimer = true, TimerIntervalSeconds = 0.2, SaveLocation = directory, SaveBaseFilename = "run",
                    SaveAnalogWaveforms = true, StopCondition = condition,
                    StopAfterTimeElapsed = TimeSpan.FromSeconds(0.5), StopAfterDateTime = DateTime.Now.AddSeconds(0.5)
                };
                logger.AnalogDataSources.Add("CH1");

                Assert.Equal(reason, StandIn.RunLogger(logger, () =>
                {
                    if (condition == DataLoggerStopCondition.Manual)
                    {
                        // Sleeping 0.7 s passes both limits, so a Manual reason shows the logger
                        // ignored them and stopped only on StopDataLogging.
                        Thread.Sleep(700);
                        logger.StopDataLogging();
                    }
                }));
                // At least the first save, numbered 0000, must have produced an analog CSV in the
                // directory.
                Assert.NotEmpty(Directory.GetFiles(directory, "run_0000_Analog_*.csv"));
            }
        }

        /// <summary>Average mode sends two bytes a point, decoded by each driver in its own way.</summary>
        [Theory]
        [InlineData("TBS2104")]
        [InlineData("DPO4034")]
        [InlineData("TDS5054B")]
        [InlineData("TDS 2024B")]
        public void AverageModeWaveformsKeepTheirVolts(string model)
        {
            using (StandIn standIn = new StandIn(model))
            {
                standIn.Scope.Acquisition.Mode = DorteVelAcquisitionMode.Average;
                // The tighter tolerance of 0.001 checks that each driver decodes the two-byte
                // points of average mode into the right volts.
                StandIn.AssertCh1(standIn.Scope.AnalogData.FetchAnalogWaveform("CH1"), 0.001);
            }
        }

        [Fact]
        public void Mso456DigitalGroups()
        {
            using (StandIn standIn = new StandIn("MSO58"))
            {
                // The eight digital sources are listed in channel order, named CH1_DALL to
                // CH8_DALL.
                Assert.Equal(Enumerable.Range(1, 8).Select(n => "CH" + n + "_DALL"),
                    standIn.Scope.DigitalData.QueryDigitalSources().Select(s => s.SourceName));
                standIn.Scope.SendSetup(":SEL:DIGGRP2 1");
                // The enabled source is reported as DIGGRP2, while the fetched waveform below is
                // named CH2_DALL. The two names differ for the same group.
                Assert.Equal(new[] { "DIGGRP2" }, standIn.Scope.DigitalData.QueryEnabledDigitalSources());

                DigitalWaveform group = standIn.Scope.DigitalData.FetchDigitalWaveforms().Single();
                Assert.Equal("CH2_DALL", group.SourceName);
                Assert.Equal(8, group.SignalCount);
                // the second group carries D8..D15, the complement of the 100 kHz count
                for (long i = 2; i < group.Horizontal.RecordLength; i += 25)
                {
                    // The counter is the number of whole 10 µs periods up to the point's time. For
                    // example, t = 37 µs gives counter 3, so bits 0 and 1 are expected as 0 and
                    // bits 2 to 7 as 1.
                    long counter = (long)Math.Floor(group.XValues(i) / 1e-5);
                    for (int bit = 0; bit < 8; bit++)
                        Assert.Equal(1 - ((counter >> bit) & 1), group[bit, i]);
                }
            }
        }
    }
}
