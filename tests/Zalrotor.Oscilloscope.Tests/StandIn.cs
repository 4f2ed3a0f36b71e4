using System;
using System.Globalization;
using System.IO;
using System.Threading;
using ScopeStandIn;
using Xunit;
using Zalrotor.Oscilloscope.Data;

namespace Zalrotor.Oscilloscope.Tests
{
    /// <summary>A stand-in scope of one model on a free 127.0.0.1 port, opened as a caller opens a scope.</summary>
    internal sealed class StandIn : IDisposable
    {
        public readonly HislipServer Server;
        public readonly DorteVelDriver Scope;

        public StandIn(string model)
        {
            Server = new HislipServer(model);
            // The server must exist first, since its resource name is what the session opens.
            Scope = DorteVelDriver.OpenSession(Server.ResourceName);
        }

        public void Dispose()
        {
            // The session closes while the server is still up to answer it.
            Scope.Dispose();
            Server.Dispose();
        }

        /// <summary>The stand-in's CH1 is a 1 kHz sine of 1 V amplitude: each point at its time.</summary>
        public static void AssertCh1(AnalogWaveform waveform, double tolerance)
        {
            for (long i = 0; i < waveform.Horizontal.RecordLength; i += 13)
                Assert.InRange(waveform[i] - Math.Sin(2 * Math.PI * 1000 * waveform.XValues(i)), -tolerance, tolerance);
        }

        /// <summary>Runs the action with the current culture set to the named one, as on a PC set up for it.</summary>
        public static void InCulture(string name, Action action)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                // Restored even when the action throws, so later tests on this thread keep their
                // culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        public static string NewDirectory()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets its own folder.
            string directory = Path.Combine(Path.GetTempPath(), "zalrotor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>Starts the logger, runs the action while it logs, and returns why it stopped.</summary>
        public static DataLoggerStoppedReason RunLogger(DorteVelDataLogger logger, Action whileRunning = null)
        {
            DataLoggerStoppedReason reason = DataLoggerStoppedReason.Error;
            ManualResetEvent stopped = new ManualResetEvent(false);
            // The handler is attached before the start, so a stop that comes at once is still
            // seen.
            logger.DataLoggerStopped += (sender, e) => { reason = e.Reason; stopped.Set(); };
            logger.StartDataLogging();
            whileRunning?.Invoke();
            // Thirty seconds is the longest the run may take before the test fails.
            Assert.True(stopped.WaitOne(30000), "the data logger did not stop");
            return reason;
        }
    }
}
