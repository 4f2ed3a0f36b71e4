using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace Zalrotor.Oscilloscope.Data
{

    /// <summary>
    /// A structure containing waveform description information about digital data source.
    /// </summary>
    public class DigitalSignal
    {
        /// <summary>
        /// One byte per sample. SetDigitalData stores only 0 or 1, but the indexer setter stores
        /// whatever byte it is given.
        /// </summary>
        private byte[] _digitalData;

        /// <summary>
        /// Gets the signal description.
        /// </summary>
        /// <value>
        /// The signal description.
        /// </value>
        public DigitalDataSourceDescriptor SignalDescription { get; }


        /// <summary>
        /// Gets the length of the data in the record.
        /// </summary>
        public long Length => _digitalData.Length;


        /// <summary>
        /// Gets or sets the digital channel scaled data at the specified record index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public byte this[long index]
        {
            // Out-of-range indices throw IndexOutOfRangeException from the array itself. There is
            // no separate range check.
            get => _digitalData[index];
            set => _digitalData[index] = value;
        }


        /// <summary>
        /// Constructs an instance of this class, initializing the scaled description and waveform record.
        /// </summary>
        /// <param name="descriptor">The descriptor.</param>
        /// <param name="recordLength">Length of the record.</param>
        public DigitalSignal(DigitalDataSourceDescriptor descriptor, long recordLength)
        {
            SignalDescription = descriptor;
            // A negative record length throws OverflowException. Zero gives an empty signal.
            _digitalData = new byte[recordLength];
        }


        /// <summary>
        /// performs a data copy from one byte array to the internal data record.
        /// </summary>
        /// <param name="src">The source array.</param>
        /// <param name="destPosition">Dest position, with respect to the 
        /// beginning of the waveform record.</param>
        /// <param name="lenToCopy">The length of data to copy.</param>
        public void SetDigitalData(byte[] src, long destPosition, long lenToCopy)
        {
            // Any nonzero source byte becomes 1. src needs at least lenToCopy elements, and the
            // destination range must fit the record. A failure partway through leaves the samples
            // already written in place.
            for (long i = 0; i < lenToCopy; i++)
            {
                _digitalData[destPosition + i] = (src[i] > 0) ? (byte)1 : (byte)0;
            }
        }


        /// <summary>
        /// performs a data copy from a boolean array to the internal data record.
        /// </summary>
        /// <param name="src">The source array.</param>
        /// <param name="destPosition">Dest position, with respect to the 
        /// beginning of the waveform record.</param>
        /// <param name="lenToCopy">The length of data to copy.</param>
        public void SetDigitalData(bool[] src, long destPosition, long lenToCopy)
        {
            // This follows the same contract as the byte overload, with true stored as 1 and false
            // as 0.
            for (long i = 0; i < lenToCopy; i++)
            {
                _digitalData[destPosition + i] = (byte)(src[i] ? 1 : 0);
            }
        }


        /// <summary>
        /// Reads the digital data from the internal waveform data buffer.
        /// </summary>
        /// <param name="position">The position in in record to read from.</param>
        /// <param name="length">The length in samples of data to be returned</param>
        /// <returns></returns>
        public byte[] ReadDigitalData(long position, long length)
        {
            // Returns a new array, so changes to the result do not reach the record. A range past
            // the end of the record throws, and a negative length throws OverflowException.
            byte[] results = new byte[length];

            for (long i = 0; i < length; i++)
            {
                results[i] = _digitalData[position + i];
            }

            return results;
        }
    }


    /// <summary>
    /// A structure containing waveform information from a Zalrotor oscilloscope
    /// </summary>
    public class DigitalWaveform
    {
        /// <summary>
        /// The scope source that the waveform was derived from.
        /// </summary>
        public string SourceName { get; protected set; }


        /// <summary>
        /// The name of the signal associated with the probed channel.
        /// </summary>
        public string Label { get; set; }


        /// <summary>
        /// The parent scope of the waveform
        /// </summary>
        public DorteVelIdentification ScopeIdentification { get; protected set; }


        /// <summary>
        /// Gets a description of the horizontal data record characteristics.
        /// </summary>
        /// <value>The horizontal description/</value>
        public HorizontalScaling Horizontal { get; set; }

        /// <summary>
        /// Gets the count of digital signals.
        /// </summary>
        /// <value>The count of digital signals instantiated.</value>
        public int SignalCount => Signals.Count();


        /// <summary>
        /// Gets the list of digital signals.
        /// </summary>
        /// <value>The list of digital signals.</value>
        public List<DigitalSignal> Signals { get; protected set; }


        /// <summary>
        /// Gets the value of each scaled sample from the spefied bit.
        /// </summary>
        /// <param name="bit">The digital bit of interest.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public byte this[int bit, long index] => (Signals[bit])[index];


        /// <summary>
        /// Gets the timestamp associated with the digital waveform.
        /// </summary>
        /// <value>A RFC2822-compliant string representing the date and time that the waveform data was acquired.</value>
        public string Timestamp { get; internal set; } = "timestamp not available";


        /// <summary>
        /// Constructs an instance of the DigitalWaveform class.
        /// </summary>
        /// <param name="sourceName">Name of the source.</param>
        /// <param name="id">The parent scope identification.</param>
        /// <param name="horizontalScale">The horizontal scale.</param>
        public DigitalWaveform(string sourceName, DorteVelIdentification id, HorizontalScaling horizontalScale)
        {
            // String.Copy throws ArgumentNullException for a null source name. Label is not
            // assigned here and stays null until it is set.
            SourceName = String.Copy(sourceName);
            ScopeIdentification = id;
            Horizontal = horizontalScale;
            // Starts with no signals. Signals are added through AddDigitalSignals or
            // AddDigitalSignal.
            Signals = new List<DigitalSignal>();
        }


        /// <summary>
        /// Gets the x-axis scaled value at the specified point.  Used for
        /// plotting.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public double XValues(long index)
        {
            return Horizontal[index];
        }

        /// <summary>
        /// Adds digital signal descriptions, used to set up storage for the digital signal.
        /// </summary>
        /// <param name="numSignals">The number signals to instantiate.</param>
        public void AddDigitalSignals(int numSignals)
        {
            // The initial label and source name are overwritten in the loop before any signal is
            // built.
            DigitalDataSourceDescriptor sig = new DigitalDataSourceDescriptor
            {
                Enabled = true,
                Label = "D0",
                Threshold = 1.4F,
                SourceName = "D0"
            };

            // Numbering continues from the current count. With three signals present, adding two
            // creates D3 and D4, so the list index matches the D number.
            int startPos = SignalCount;

            for (int j = 0; j < numSignals; j++)
            {
                sig.Label = string.Format("D{0:d}", startPos + j);
                sig.SourceName = string.Format("D{0:d}", startPos + j);
                // Each signal is sized from the current Horizontal.RecordLength. Replacing
                // Horizontal later does not resize signals already in the list.
                DigitalSignal dig = new DigitalSignal(sig, Horizontal.RecordLength);
                Signals.Add(dig);
            }
        }

        /// <summary>
        /// Adds the digital signal.
        /// </summary>
        /// <param name="signal">The signal.</param>
        /// <exception cref="System.ArgumentException">RecordLength of signal does not match RecordLength of the DigitalWaveform</exception>
        public void AddDigitalSignal(DigitalSignal signal)
        {
            // Keeps every signal the same length as the record, so one index addresses the same
            // sample on all of them.
            if (signal.Length != Horizontal.RecordLength)
            {
                throw new ArgumentException("RecordLength of signal does not match RecordLength of the DigitalWaveform", "signal");
            }

            Signals.Add(signal);
        }

        /// <summary>
        /// Decomposes a packed array of bytes containing digital signal data.
        /// </summary>
        /// <param name="pos">The position into the digital data.</param>
        /// <param name="source">The source data.</param>
        /// <param name="len">The length.</param>
        /// <exception cref="System.ArgumentException">pos + len would exceed RecordLength</exception>
        public void SetDataFromPackedBits(long pos, byte[] source, long len)
        {
            // Only the upper end is checked. A negative pos, or a source shorter than len, fails
            // later inside the loop and leaves the samples already written in place.
            if (pos + len > Horizontal.RecordLength)
            {
                throw new ArgumentException("pos + len would exceed RecordLength");
            }

            // Bit i of each source byte goes to Signals[i]. Bits with no matching signal are
            // ignored, and signals past D7 are left untouched. For example, a byte of 5 (binary
            // 101) sets D0 and D2 to 1 and D1 to 0.
            int signals = Math.Min(8, SignalCount);

            for (int i = 0; i < signals; i++)    // 8
            {
                for (long j = 0; j < len; j++)
                {
                    Signals[i][pos + j] = 
                        (source[j] & (1 << i)) == 0 ? 
                        (byte)0 : 
                        (byte)1;
                }
            }
        }

        /// <summary>
        /// Decomposes a packed array of bytes containing digital signal data.
        /// </summary>
        /// <param name="pos">The position into the digital data.</param>
        /// <param name="source">The source data.</param>
        /// <param name="len">The length.</param>
        /// <exception cref="System.ArgumentException">pos + len would exceed RecordLength</exception>
        public void SetDataFromPackedBits(long pos, ushort[] source, long len)
        {
            if (pos + len > Horizontal.RecordLength)
            {
                throw new ArgumentException("pos + len would exceed RecordLength");
            }

            // This uses the same mapping over 16 bits per word. Signals past D15 are not written.
            int signals = Math.Min(16, SignalCount);

            for (int i = 0; i < signals; i++)    // 16
            {
                for (long j = 0; j < len; j++)
                {
                    Signals[i][pos + j] =
                        (source[j] & (1 << i)) == 0 ?
                        (byte)0 :
                        (byte)1;
                }
            }
        }

        /// <summary>
        /// Decomposes a packed array of bytes containing digital signal data.
        /// </summary>
        /// <param name="pos">The position into the digital data.</param>
        /// <param name="source">The source data.</param>
        /// <param name="len">The length.</param>
        /// <exception cref="System.ArgumentException">pos + len would exceed RecordLength</exception>
        public void SetDataFromPackedBits(long pos, uint[] source, long len)
        {
            if (pos + len > Horizontal.RecordLength)
            {
                throw new ArgumentException("pos + len would exceed RecordLength");
            }

            int signals = Math.Min(32, SignalCount);

            for (int i = 0; i < signals; i++)    // 32
            {
                for (long j = 0; j < len; j++)
                {
                    // 1 << 31 is negative as an int, but the uint operand promotes both sides to
                    // long, so bit 31 is still tested correctly.
                    Signals[i][pos + j] =
                        (source[j] & (1 << i)) == 0 ?
                        (byte)0 :
                        (byte)1;
                }
            }
        }

        /// <summary>
        /// Decomposes a packed array of bytes containing digital signal data.
        /// </summary>
        /// <param name="pos">The position into the digital data.</param>
        /// <param name="source">The source data.</param>
        /// <param name="len">The length.</param>
        /// <exception cref="System.ArgumentException">pos + len would exceed RecordLength</exception>
        public void SetDataFromPackedBits(long pos, ulong[] source, long len)
        {
            if (pos + len > Horizontal.RecordLength)
            {
                throw new ArgumentException("pos + len would exceed RecordLength");
            }

            int signals = Math.Min(64, SignalCount);

            for (int i = 0; i < signals; i++)    // 64
            {
                for (long j = 0; j < len; j++)
                {
                    // 1UL is required here. An int shift uses only the low five bits of the count,
                    // so 1 << 40 would test bit 8.
                    Signals[i][pos + j] =
                        (source[j] & (1UL << i)) == 0 ?
                        (byte)0 :
                        (byte)1;
                }
            }
        }

        /// <summary>
        /// Prints a row of data in the form "D15 D14 D13 D12    D11 D10 D9 D8 ... D3 D2 D1 D0"
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public string PrintRow(long index)
        {
            StringBuilder strb = new StringBuilder(256);
            BuildRowString(ref strb, index);
            return strb.ToString();
        }


        /// <summary>
        /// Builds a StringBuilder row string in the form "D15 D14 D13 D12    D11 D10 D9 D8 ... D3 D2 D1 D0"
        /// </summary>
        /// <param name="strb">The string builder.</param>
        /// <param name="index">The index of the row.</param>
        public void BuildRowString(ref System.Text.StringBuilder strb, long index)
        {
            // Signals are printed highest index first. Four spaces go before D15, D11, D7 and D3,
            // where i + 1 is a multiple of 4, and one space goes before the rest. The row
            // therefore always begins with whitespace, and with no signals nothing is appended.
            for (int i = Signals.Count - 1; i >= 0; i--)
            {
                if ((i + 1) % 4 == 0) strb.Append("    "); else strb.Append(" ");
                strb.Append(Signals[i][index]);
            }
        }

        /// <summary>
        /// Gets a waveform with a reduced number of sample able to be 
        /// plotted with normal X/Y plotting.
        /// </summary>
        /// <param name="desiredRecordLength">Desired length of the record.</param>
        /// <returns><see cref="DigitalWaveform"/></returns>
        /// <remarks>
        /// Currently returns this waveform unchanged.
        /// </remarks>
        public DigitalWaveform GetDownSampledWaveform(int desiredRecordLength)
        {
            // Returns the same instance whatever desiredRecordLength is. Changes made through the
            // result, such as to Label, Horizontal or sample values, therefore also change this
            // waveform.
            return this;
        }


        /// <summary>
        /// Returns this instance as a string.
        /// </summary>
        /// <returns>System.String.</returns>
        public override string ToString()
        {
            return string.Format(
                "Digital, {0}, {1}, SignalCount: {2:d}, Length: {3:d}",
                ScopeIdentification.Model,
                SourceName,
                SignalCount,
                Horizontal.RecordLength);
        }
    }
}
