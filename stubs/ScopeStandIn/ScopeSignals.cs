// ScopeStandIn: the stand-in oscilloscope's signals and what is computed from them - waveform
// preambles and CURVE? data, FastFrame frames, measurements and the screen image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ScopeStandIn
{
    public partial class Scope
    {
        private const double NoValue = 9.91E37;

        #region signals

        /// <summary>Each channel carries its own periodic signal: a sine, a square, a triangle and a sawtooth, repeating.</summary>
        private double Channel(int n, double t)
        {
            // Signals are computed from time alone, with no noise, so every acquisition gives the
            // same samples; an instrument digitizes whatever arrives at its inputs.
            double frequency = new[] { 1000.0, 2000.0, 500.0, 250.0 }[(n - 1) % 4] / (n > 4 ? 2 : 1);
            double amplitude = new[] { 1.0, 0.5, 0.8, 0.6 }[(n - 1) % 4];
            double phase = t * frequency - Math.Floor(t * frequency);
            switch ((n - 1) % 4)
            {
                case 0: return amplitude * Math.Sin(2 * Math.PI * phase);
                case 1: return phase < 0.5 ? amplitude : -amplitude;
                case 2: return amplitude * (4 * Math.Abs(phase - 0.5) - 1);
                default: return amplitude * (2 * phase - 1);
            }
        }

        /// <summary>The volts of an analog source: MATH is CH1 + CH2, a REF holds half of a channel, RF traces a tenth of CH1.</summary>
        private Func<double, double> Signal(string source)
        {
            Match m = Regex.Match(source, @"^(CH|MATH|REF|RF_)(\d*|[A-D])");
            int n = SourceNumber(m.Groups[2].Value);
            switch (m.Groups[1].Value)
            {
                case "CH": return t => Channel(n, t);
                case "MATH": return t => Channel(1, t) + Channel(2, t);
                case "REF": return t => 0.5 * Channel((n - 1) % Channels + 1, t);
                default: return t => 0.1 * Channel(1, t);
            }
        }

        /// <summary>Digital bits D0..D7 count at 100 kHz, D8..D15 are their complement; a CHn_DALL group holds 8 of them.</summary>
        private ulong DigitalWord(string source, double t)
        {
            long counter = (long)Math.Floor(t / 1e-5);
            ulong word = (ulong)(counter & 0xFF) | (ulong)(~counter & 0xFF) << 8;
            Match m = Regex.Match(source, @"^CH(\d)_DALL$");
            return m.Success ? (word >> 8 * ((m.Groups[1].Value[0] - '1') % 2)) & 0xFF : word;
        }

        #endregion

        #region horizontal and frames

        private long RecordLength { get { return (long)GetNumber("HOR:RECO"); } }

        private double XIncrement { get { return GetNumber("HOR:SCA") * 10 / RecordLength; } }

        private double RecordStart { get { return -GetNumber("HOR:SCA") * 10 * GetNumber("HOR:POS") / 100 + GetNumber("HOR:DEL:TIM"); } }

        private long FirstPoint { get { return Math.Max(1, (long)Math.Min(GetNumber("DAT:STAR"), RecordLength)); } }

        private long PointCount { get { return Math.Max(0, (long)Math.Min(GetNumber("DAT:STOP"), RecordLength) - FirstPoint + 1); } }

        private bool FastFrameOn
        {
            get { return (Is5k7k70k && Series != Zalrotor.Oscilloscope.DorteVelSeries.TKTDS6K || Series >= Zalrotor.Oscilloscope.DorteVelSeries.TKMSO4) && Get("HOR:FAST:STATE") == "1"; }
        }

        private int AcquiredFrames { get { return FastFrameOn ? (int)GetNumber("HOR:FAST:COUN") : 1; } }

        /// <summary>A summary frame follows the acquired ones when one is set; the TDS7000 has none.</summary>
        private bool HasSummaryFrame { get { return FastFrameOn && Series != Zalrotor.Oscilloscope.DorteVelSeries.TKTDS7K && Get("HOR:FAST:SUMF") != "NONE"; } }

        /// <summary>The frames the next CURVE? sends, numbered from 1; the summary frame follows the acquired ones.</summary>
        private IEnumerable<int> Frames
        {
            get
            {
                if (!FastFrameOn || IsDigitalSource(Get("DAT:SOU")))
                    return new[] { 1 };
                int total = AcquiredFrames + (HasSummaryFrame ? 1 : 0);
                int first = (int)Math.Max(1, GetNumber("DAT:FRAMESTAR"));
                int last = (int)Math.Min(total, GetNumber("DAT:FRAMESTOP"));
                return Enumerable.Range(first, Math.Max(0, last - first + 1));
            }
        }

        /// <summary>Each frame triggered an eighth of a sample interval after the one before it.</summary>
        private double FrameXZero(int frame)
        {
            return RecordStart + (FirstPoint - 1) * XIncrement + (Math.Min(frame, AcquiredFrames) - 1) * XIncrement / 8;
        }

        private string FrameList(bool timestamps, string args)
        {
            string[] range = args.Split(',');
            int first = range.Length == 2 ? (int)ToDouble(range[0]) : 1;
            int last = range.Length == 2 ? (int)ToDouble(range[1]) : AcquiredFrames;
            return string.Join(",", Enumerable.Range(first, Math.Max(0, last - first + 1)).Select(f => "\"" + f + ": " +
                (timestamps ? Timestamp(_acquired.AddMilliseconds(Math.Min(f, AcquiredFrames) - 1)) : FrameXZero(f).ToString("0.0###E+00", Inv)) + "\""));
        }

        #endregion

        #region waveform transfer

        private bool IsFloatEncoding { get { return Get("DAT:ENC").StartsWith("SF") || Get("DAT:ENC").StartsWith("FP"); } }

        /// <summary>YMULT, YZERO and YOFF: integers times YMULT, less YOFF, plus YZERO are the volts; floats and bits are sent as they are.</summary>
        private double[] YCoefficients()
        {
            string source = Get("DAT:SOU");
            if (IsDigitalSource(source) || IsFloatEncoding)
                return new[] { 1.0, 0.0, 0.0 };
            bool channel = source.StartsWith("CH");
            double levels = 25 * Math.Pow(256, GetNumber("DAT:WID") - 1);
            double scale = GetNumber(channel ? source + ":SCA" : source + ":VERT:SCA");
            double position = GetNumber(channel ? source + ":POS" : source + ":VERT:POS");
            return new[] { scale / levels, channel ? GetNumber(source + ":OFFS") : 0, -position * levels };
        }

        private string Preamble(string field)
        {
            string source = Get("DAT:SOU");
            switch (field)
            {
                case "NR_P": return PointCount.ToString(Inv);
                case "NR_FR": return Frames.Count().ToString(Inv);
                case "XIN": return Number(XIncrement);
                case "XZE": return Number(FrameXZero(Frames.FirstOrDefault()));
                case "PT_O": return "0";
                case "XUN": return "\"s\"";
                case "YUN": return IsDigitalSource(source) ? "\"State\"" : "\"V\"";
                case "YMU": return Number(YCoefficients()[0]);
                case "YZE": return Number(YCoefficients()[1]);
                case "YOF": return Number(YCoefficients()[2]);
                case "PT_F": return Get("ACQ:MOD").StartsWith("ENV") ? "ENV" : "Y";
                case "ASC_F": return source.StartsWith("MATH") || source.StartsWith("REF") ? "FP" : "RI";
                default: return Get("WFMO:" + field);
            }
        }

        /// <summary>CURVE?: a definite block per frame, or one block holding all frames on the 5K/7K/70K; floats single precision; ASCII as numbers.</summary>
        private byte[] Curve()
        {
            string source = Get("DAT:SOU");
            int width = (int)GetNumber("DAT:WID");
            bool digital = IsDigitalSource(source);
            bool floats = IsFloatEncoding && !digital;
            int size = floats ? 4 : width;
            bool msb = Get("WFMO:BYT_O") == "MSB";
            double[] y = YCoefficients();
            double limit = Math.Pow(2, 8 * Math.Min(width, 7) - 1);
            double xIncrement = XIncrement;
            long count = PointCount;
            int acquired = AcquiredFrames;
            double[] xZeros = Enumerable.Range(1, acquired).Select(FrameXZero).ToArray();
            bool envelope = Get("HOR:FAST:SUMF").StartsWith("ENV");
            Func<double, double> signal = digital ? null : Signal(source);
            bool ascii = Get("DAT:ENC") == "ASCII";
            List<string> numbers = new List<string>();
            List<byte[]> blocks = new List<byte[]>();
            foreach (int frame in Frames)
            {
                byte[] data = new byte[count * size];
                for (long i = 0; i < count; i++)
                {
                    byte[] point;
                    long code;
                    if (digital)
                        point = BitConverter.GetBytes(code = (long)DigitalWord(source, xZeros[frame - 1] + i * xIncrement));
                    else
                    {
                        // the summary frame, after the acquired ones, is their average or upper envelope
                        double volts = frame <= acquired ? signal(xZeros[frame - 1] + i * xIncrement)
                            : envelope ? xZeros.Max(x => signal(x + i * xIncrement)) : xZeros.Average(x => signal(x + i * xIncrement));
                        code = (long)Math.Max(-limit, Math.Min(limit - 1, Math.Round((volts - y[1]) / y[0] + y[2])));
                        if (floats)
                            point = BitConverter.GetBytes((float)volts);
                        else
                            point = BitConverter.GetBytes(code);
                    }
                    if (ascii)
                        numbers.Add(code.ToString(Inv));
                    if (msb)
                        Array.Reverse(point, 0, size);
                    Array.Copy(point, 0, data, i * size, size);
                }
                blocks.Add(data);
            }
            if (ascii)
                return Text(string.Join(",", numbers));
            if (Is5k7k70k)
                blocks = new List<byte[]> { blocks.SelectMany(b => b).ToArray() };
            List<byte> reply = new List<byte>();
            foreach (byte[] block in blocks)
            {
                if (reply.Count > 0)
                    reply.Add((byte)';');
                string length = block.Length.ToString(Inv);
                reply.AddRange(Text("#" + length.Length + length));
                reply.AddRange(block);
            }
            return reply.ToArray();
        }

        #endregion

        #region measurements

        private string Measurement(string measurement, string field)
        {
            string type = Get("MEASU:" + measurement + ":TYP");
            string source = Get("MEASU:" + measurement + ":SOU1");
            switch (field.Substring(field.LastIndexOf(':') + 1))
            {
                case "UNI":
                case "YUN":
                    return type.StartsWith("FREQ") ? "\"Hz\"" : type.StartsWith("PERI") ? "\"s\"" : "\"V\"";
                case "STD":
                    // The standard deviation is a fixed 0 here, whereas an instrument reports the
                    // spread of the measured values over its acquisitions.
                    return Number(0);
                case "COUN":
                case "POPU":
                    return _acquisitions.ToString(Inv);
                default:
                    return Number(Measure(type, source));
            }
        }

        /// <summary>A measurement of the whole record of the source, at the current horizontal settings.</summary>
        private double Measure(string type, string source)
        {
            // Each query recomputes the measurement over the whole record at the current
            // horizontal settings. Frequency and period come from rising crossings of the midpoint
            // between minimum and maximum, and fewer than two crossings give NoValue.
            if (!HasAnalogSource(source) || type.StartsWith("NON"))
                return NoValue;
            double[] v = new double[RecordLength];
            double start = RecordStart, xIncrement = XIncrement;
            Func<double, double> signal = Signal(source);
            for (long i = 0; i < v.Length; i++)
                v[i] = signal(start + i * xIncrement);
            double max = v.Max(), min = v.Min();
            if (type.StartsWith("FREQ") || type.StartsWith("PERI"))
            {
                double mid = (max + min) / 2;
                List<double> rising = new List<double>();
                for (long i = 1; i < v.Length; i++)
                    if (v[i - 1] < mid && v[i] >= mid)
                        rising.Add(start + (i - 1 + (mid - v[i - 1]) / (v[i] - v[i - 1])) * xIncrement);
                if (rising.Count < 2)
                    return NoValue;
                double period = (rising.Last() - rising.First()) / (rising.Count - 1);
                return type.StartsWith("FREQ") ? 1 / period : period;
            }
            if (type.StartsWith("AMP") || type.StartsWith("PK2"))
                return max - min;
            if (type.StartsWith("MEAN"))
                return v.Average();
            if (type.StartsWith("RMS"))
                return Math.Sqrt(v.Average(x => x * x));
            if (type.StartsWith("MAX") || type.StartsWith("HIGH"))
                return max;
            if (type.StartsWith("MIN") || type.StartsWith("LOW"))
                return min;
            return NoValue;
        }

        #endregion

        #region screen image

        /// <summary>The screen, 640 x 480, with the trace of each displayed channel: a monochrome BMP, or PNG/JPEG.</summary>
        private byte[] HardCopyImage(string format)
        {
            // Only the traces of displayed CH channels are drawn, on black, with no graticule,
            // readouts or menus, unlike an instrument's screen capture. MATH, REF and digital
            // traces are left out.
            const int width = 640, height = 480;
            bool[,] lit = new bool[width, height];
            for (int n = 1; n <= Channels; n++)
            {
                if (Get("SEL:CH" + n) != "1")
                    continue;
                int previous = -1;
                for (int x = 0; x < width; x++)
                {
                    double divisions = Channel(n, RecordStart + GetNumber("HOR:SCA") * 10 * x / width) / GetNumber("CH" + n + ":SCA") + GetNumber("CH" + n + ":POS");
                    int y = Math.Max(0, Math.Min(height - 1, (int)(height / 2 - divisions * height / 10)));
                    for (int row = previous < 0 ? y : Math.Min(y, previous); row <= (previous < 0 ? y : Math.Max(y, previous)); row++)
                        lit[x, row] = true;
                    previous = y;
                }
            }
            if (format.StartsWith("BMP"))
                return Bitmap1(lit, width, height);
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            using (MemoryStream stream = new MemoryStream())
            {
                for (int x = 0; x < width; x++)
                    for (int y = 0; y < height; y++)
                        bitmap.SetPixel(x, y, lit[x, y] ? Color.Yellow : Color.Black);
                bitmap.Save(stream, format.StartsWith("JP") ? ImageFormat.Jpeg : ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>A 1 bit per pixel Windows bitmap (62 header bytes and the rows, bottom row first).</summary>
        private static byte[] Bitmap1(bool[,] lit, int width, int height)
        {
            int stride = (width + 31) / 32 * 4;
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            w.Write((byte)'B'); w.Write((byte)'M');
            w.Write(62 + stride * height); w.Write(0); w.Write(62);
            w.Write(40); w.Write(width); w.Write(height); w.Write((short)1); w.Write((short)1);
            w.Write(0); w.Write(stride * height); w.Write(2835); w.Write(2835); w.Write(2); w.Write(2);
            w.Write(0); w.Write(0x00FFFFFF);
            for (int y = height - 1; y >= 0; y--)
            {
                byte[] row = new byte[stride];
                for (int x = 0; x < width; x++)
                    if (lit[x, y])
                        row[x / 8] |= (byte)(0x80 >> x % 8);
                w.Write(row);
            }
            w.Flush();
            return stream.ToArray();
        }

        #endregion
    }
}
