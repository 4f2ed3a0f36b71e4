using System;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Data;
using System.IO;
using Ivi.Visa;

namespace Zalrotor.Oscilloscope
{
	/// <summary>
	/// A description of an analog data source - includes the name of the data source,
	/// the label, and a flag indicating whether or not the source is enabled.
	/// </summary>
	public struct AnalogDataSourceDescriptor
	{
		/// <summary>
		/// The name of the data source.
		/// </summary>
		public string SourceName;

		/// <summary>
		/// The label of the data source.
		/// </summary>
		public string Label;

		/// <summary>
		/// A flag indicating whether or not the data source is enabled.
		/// </summary>
		public bool Enabled;

		/// <summary>
		/// Returns a comma separated string with the source name, label, and a flag 
		/// indicating whether or not the analog data source is enabled.
		/// </summary>
		/// <returns>Returns a comma separated string with the source
		/// name, label, and a flag indicating whether or not the analog data
		/// source is enabled.</returns>
		public override string ToString()
		{
			// Format uses the current culture here, unlike FormatProvider used for parsing.
			return string.Format("{0}, {1}, {2}",this.SourceName, this.Label, this.Enabled);
		}
	}

	/// <summary>
	/// A description of a digital data source - includes the name of the data source,
	/// the label, a flag indicating whether or not the source is enabled, and the threshold.
	/// </summary>
	public struct DigitalDataSourceDescriptor
	{
		/// <summary>
		/// The name of the data source.
		/// </summary>
		public string SourceName;
		
		/// <summary>
		/// The label of the data source.
		/// </summary>
		public string Label;
		
		/// <summary>
		/// A flag indicating whether or not the data source is enabled.
		/// </summary>
		public bool Enabled;

		/// <summary>
		/// The threshold of the data source.
		/// </summary>
		public float Threshold;

		/// <summary>
		/// Returns a comma separated string with the source name, label, a flag indicating whether or not
		/// the analog data source is enabled, and the threshold.
		/// </summary>
		/// <returns>Returns a comma separated string with the source
		/// name, label, a flag indicating whether or not the digital data
		/// source is enabled, and the threshold.</returns>
		public override string ToString()
		{
			// The threshold is written in the current culture, so its decimal separator depends on
			// the host.
			return string.Format("{0}, {1}, {2}, {3}", this.SourceName, this.Label, this.Enabled, this.Threshold);
		}
	}

	/// <summary>
	/// Contains all pertinent information about a particular measurement that was
	/// invoked.
	/// </summary>
	public struct DorteVelMeasurementData
	{
		/// <summary>
		/// The type of measurement.
		/// </summary>
		public string Type;

		/// <summary>
		/// The first source that the measurement is being performed on.
		/// </summary>
		public string Source1;

		/// <summary>
		/// The second measured source if the measurement being performed required 2 sources.
		/// </summary>
		public string Source2;

		/// <summary>
		/// The measurement value.
		/// </summary>
		public double Value;

		/// <summary>
		/// The mean if statistics are gathered for the measurement.
		/// </summary>
		public double Mean;

		/// <summary>
		/// The minimum if statistics are gathered for the measurement.
		/// </summary>
		public double Min;

		/// <summary>
		/// The maximum if statistics are gathered for the measurement.
		/// </summary>
		public double Max;

		/// <summary>
		/// The standard deviation if statistics are gathered for the measurement.
		/// </summary>
		public double StdDev;

		/// <summary>
		/// The count of the number of measurements taken to collect the statistics senerated.
		/// </summary>
		public long Count;

		/// <summary>
		/// The units of measurement.
		/// </summary>
		public string Units;

		/// <summary>
		/// The number used for sorting - the number associated with the measurement element name.
		/// For example the 3 from MEAS3.
		/// </summary>
		public int Num;

		/// <summary>
		/// The method that was used to retrieved the measurement data.
		/// </summary>
		public MeasurementProcurementMethod ProcurementMethod;

		/// <summary>
		/// The constructor initializes these public struct members.
		/// </summary>
		/// <param name="type">The type of measurement - default is an empty string.</param>
		/// <param name="source1">The first measured source - default is "CH1"</param>
		/// <param name="source2">The second measured source (if required for the measurement).
		/// (default is an empty string)</param>
		/// <param name="value">The value of the measurement.
		/// (default is double.NaN)</param>
		/// <param name="mean">The mean (if required) of the measurement.
		/// (default is double.NaN)</param>
		/// <param name="min">The minimum (if required) of the measurement.
		/// (default is double.NaN)</param>
		/// <param name="max">The maximum (if required) of the measurement.
		/// (default is double.NaN)</param>
		/// <param name="stdDev">The standard deviation (if required) of the measurement.
		/// (default is double.NaN)</param>
		/// <param name="count">The count of the measurement (if required).
		/// (default is 0)</param>
		/// <param name="units">The units of the measurement - default is an empty string.</param>
		/// <param name="num">The number used for sorting.</param>
		public DorteVelMeasurementData(
			string type = "", 
			string source1 = "CH1", 
			string source2 = "", 
			double value = Double.NaN, 
			double mean = Double.NaN, 
			double min = Double.NaN, 
			double max = Double.NaN, 
			double stdDev = Double.NaN, 
			long count = 0, 
			string units = "",
			int num = 1) 
		{
			// The NaN defaults mark values that were not read, and a Count of 0 means no
			// statistics were gathered.
			this.Type = type;
			this.Source1 = source1;
			this.Source2 = source2;
			this.Value = value;
			this.Mean = mean;
			this.Min = min;
			this.Max = max;
			this.StdDev = stdDev;
			this.Count = count;
			this.Units = units;
			this.Num = num;
			// The constructor always sets on-screen values. Callers that used another procurement
			// method must set it afterwards.
			this.ProcurementMethod = MeasurementProcurementMethod.OnScreenValues;
		}

		/// <summary>
		/// Returns the measurement data as a string.
		/// </summary>
		/// <returns>The measurement data as string.</returns>
		public override string ToString()
		{
			// A value that was never set prints as NaN.
			return string.Format("{0}: Source: {1} Value: {2} {3}, N: {4:d}", this.Type, this.Source1, this.Value, this.Units, this.Count);
		}
	}

	/// <summary>
	/// Data Transfer Progress Event delegate signature.
	/// </summary>
	public class DataTransferProgressEventArgs : EventArgs
	{
		/// <summary>
		/// The 0 to 100 check is done only in the constructor; later writes to this public field
		/// are not checked.
		/// </summary>
		public System.Int32 Progress;

		public DorteVelDataTransferType TransferType;

		/// <summary>
		/// Data Transfer Progress Event delegate signature.
		/// </summary>
		/// <param name="progress">The progress in percentage.</param>
		public DataTransferProgressEventArgs(int progress)
			: this(progress, DorteVelDataTransferType.Unknown)
		{
		}
		
		/// <summary>
		/// Data Transfer Progress Event delegate signature.
		/// </summary>
		/// <param name="progress">The progress in percentage.</param>
		/// <param name="transferType">The type of data being transfered</param>
		public DataTransferProgressEventArgs(int progress, DorteVelDataTransferType transferType)
		{
			// Both ends are inclusive, so 0 and 100 are accepted.
			if (progress < 0 || progress > 100)
			{
				throw new ArgumentOutOfRangeException("progress", "progress must be a value between 0 and 100.");
			}
			this.Progress = progress;
			this.TransferType = transferType;
		}
	}

	/// <summary>
	/// An exception with a string that is to be placed in a message box for the instrument.
	/// </summary>
	public class DorteVelInstrumentErrorException : System.ApplicationException
	{
		private int _esr;
		private System.Collections.Generic.List<DorteVelError> _errList;

		/// <summary>
		/// An instrument error exception.
		/// </summary>
		/// <param name="eventStatusRegister">The event status register value</param>
		/// <param name="errorList">The an error list.</param>
		public DorteVelInstrumentErrorException(int eventStatusRegister, System.Collections.Generic.List<DorteVelError> errorList)
		{
			this._esr = eventStatusRegister;
			this._errList = errorList;
		}

		/// <summary>
		/// Provides a line separated string with all instrument error messages including the ESR value
		/// and the Instrument system error queue.
		/// </summary>
		/// <returns>Returns a line separated string with all instrument
		/// error messages including the ESR value and the Instrument system error queue.</returns>
		public string ListErrors()
		{
			// 4096 is only the starting capacity; the builder grows for longer error lists.
			var s = new System.Text.StringBuilder(4096);
			s.AppendLine(string.Format("Event Status Register: {0:d}", this._esr));

			// Errors are listed in the order of the list given to the constructor, after the ESR
			// line. The list must not be null.
			foreach (DorteVelError error in this._errList)
				s.AppendLine(error.ToString());

			return s.ToString();
		}
	}
    
    /// <summary>
    /// useful support for all dpo and all other dortevel driver instruments.
    /// </summary>
    public static class DorteVelDriverSupport
    {
        /// <summary>
        /// List of supported models.
        /// </summary>
        private static DataTable _ModelsTable;

        /// <summary>
        /// A static constructor that populates the supported models table.
        /// </summary>
        static DorteVelDriverSupport()
        {
            // Get the manifest resources and iterate through them looking for the model data file - SupportedModels.csv
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            string[] manifestResources = thisAssembly.GetManifestResourceNames();

            string resource = "";
            // The first resource whose name contains the file name is taken, so the namespace
            // prefix the build puts on resource names does not matter.
            foreach (string res in manifestResources)
            {
                if (res.Contains("SupportedModels.csv"))
                {
                    resource = res;
                    break;
                }
            }

            // Read the model file, storing the model as a string and the Series as a DorteVelSeries in a datatable
            using (TextReader reader = new StreamReader(thisAssembly.GetManifestResourceStream(resource)))
            {
                // The first line is a header. Its first two tokens become the column names, so it
                // must contain at least one comma.
                string aString = reader.ReadLine();
                string[] tokens = aString.Split(',');

                _ModelsTable = new DataTable("SupportedModels");
                DataColumn[] keys = new DataColumn[1];
                
                // The model column is unique and is the primary key, which is what lets Rows.Find
                // look a model up by its name.
                DataColumn column = new DataColumn(tokens[0], typeof(string));
                column.Unique = true;
                keys[0] = column;
                _ModelsTable.Columns.Add(column);

                column = new DataColumn(tokens[1], typeof(DorteVelSeries));
                _ModelsTable.Columns.Add(column);

                _ModelsTable.PrimaryKey = keys;

                while ((aString = reader.ReadLine()) != null)
                {
                    aString = aString.Trim();
                    if (aString.Length != 0)
                    {
                        tokens = aString.Split(',');
                        // Lines with more or fewer than two comma-separated fields, or with an
                        // empty field, are skipped without any message. Blank lines were already
                        // dropped by the trim above.
                        if (tokens.Length == 2)
                        {
                            if (tokens[0] != "" && tokens[1] != "")
                            {
                                DataRow row = _ModelsTable.NewRow();
                                row[0] = tokens[0];
                                DorteVelSeries series;
                                // The match is exact and case-sensitive, and tokens are not
                                // trimmed. A line such as "X, TKTDS3K" gives " TKTDS3K" with a
                                // leading space, which falls to NONE.
                                switch (tokens[1])
                                {
                                    case "TK2XX1K2K":
                                        series = DorteVelSeries.TK2XX1K2K;
                                        break;
                                    case "TKTBS2K":
                                        series = DorteVelSeries.TKTBS2K;
                                        break;
                                    case "TKTDS3K":
                                        series = DorteVelSeries.TKTDS3K;
                                        break;
                                    case "TKTDS5K":
                                        series = DorteVelSeries.TKTDS5K;
                                        break;
                                    case "TKTDS6K":
                                        series = DorteVelSeries.TKTDS6K;
                                        break;
                                    case "TKTDS7K":
                                        series = DorteVelSeries.TKTDS7K;
                                        break;
                                    case "TKDPOMSO2K":
                                        series = DorteVelSeries.TKDPOMSO2K;
                                        break;
                                    case "TKDPOMSOMDO3K4K":
                                        series = DorteVelSeries.TKDPOMSOMDO3K4K;
                                        break;
                                    case "TKDPOMSO5K":
                                        series = DorteVelSeries.TKDPOMSO5K;
                                        break;
                                    case "TKDPO7K":
                                        series = DorteVelSeries.TKDPO7K;
                                        break;
                                    case "TKDPODSAMSO70KAB":
                                        series = DorteVelSeries.TKDPODSAMSO70KAB;
                                        break;
                                    case "TKDPODSAMSO70KCDDX":
                                        series = DorteVelSeries.TKDPODSAMSO70KCDDX;
                                        break;
                                    case "TKDPO70KSX":
                                        series = DorteVelSeries.TKDPO70KSX;
                                        break;
                                    case "TKDPO70KSXATI":
                                        series = DorteVelSeries.TKDPO70KSXATI;
                                        break;
                                  case "TKMSO2":
                                        series = DorteVelSeries.TKMSO2;
                                        break;
                                    case "TKMSO4":
                                        series = DorteVelSeries.TKMSO4;
                                        break;
                                    case "TKMSO5":
                                        series = DorteVelSeries.TKMSO5;
                                        break;
                                    case "TKMSO6":
                                        series = DorteVelSeries.TKMSO6;
                                        break;
                                    // An unrecognised series name still adds the model row, with
                                    // NONE. GetModelSeries then returns NONE for it just as it
                                    // does for a model that is not listed.
                                    default:
                                        series = DorteVelSeries.NONE;
                                        break;
                                }
                                row[1] = series;
                                // A repeated model name breaks the unique primary key and throws
                                // here. It is written to the console and loading goes on, so the
                                // first row for that model is the one kept.
                                try
                                {
                                    _ModelsTable.Rows.Add(row);
                                }
                                catch (Exception ex)
                                {
                                    System.Console.WriteLine("Exception occured loading model table info.\r\n" + ex.Message + "\r\n" + tokens[0] + "\r\n");
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Internal parsing uses these with FormatProvider, so that instrument numbers such as
        /// "1.5E-3" parse the same whatever the host's culture is.
        /// </summary>
        internal static NumberStyles NumberStyles
        {
            get { return NumberStyles.Any; }
        }

        internal static IFormatProvider FormatProvider
        {
            get { return CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// Returns the series of the given model, or NONE if the model is not supported.
        /// </summary>
        public static DorteVelSeries GetModelSeries(string model)
        {
            // Find searches on the single-column primary key, so model is compared against the
            // first CSV column.
            DataRow row = _ModelsTable.Rows.Find(model);
            if (row != null)
			{
                // The cell holds a boxed DorteVelSeries, put there by the loader, so this unboxing
                // cast matches its stored type.
                return (DorteVelSeries)row[1];
			}
			else
			{
				return DorteVelSeries.NONE;
			}
        }

        /// <summary>
        /// Initializes serial or socket connection.
        /// </summary>
        /// <param name="vi">The vi to be initialized.</param>
        public static void InitializeSerialSocketConnection(IMessageBasedSession vi)
        {
            // check for serial
            if (vi.HardwareInterfaceType == HardwareInterfaceType.Serial)
            {
                // It is a serial resource - DorteVel instruments bind the carriage return <CR> or 0x0D( decimal 13) character with the linefeed char <LF> or 0x0A(decimal 10) character. Term char is \n
                // Set the VISA read and write terminations
                ((ISerialSession)vi).TerminationCharacter = 0x0A;
                ((ISerialSession)vi).ReadTermination = SerialTerminationMethod.TerminationCharacter;
                ((ISerialSession)vi).TerminationCharacterEnabled = true;
                ((ISerialSession)vi).WriteTermination = SerialTerminationMethod.TerminationCharacter;
                ((ISerialSession)vi).SendEndEnabled = true;
                // set the timeout low for autobaud
                int timeout = vi.TimeoutMilliseconds;
                // A short timeout keeps the probe read below from stalling for the session's full
                // timeout when the instrument sends nothing back.
                vi.TimeoutMilliseconds = 500;
                // flush the buffers before making the initial connection
                vi.Clear();
                Thread.Sleep(100);
                // the autobaud doesn't function properly until after a read attempt has been made
                vi.RawIO.Write("\r\n");
                Thread.Sleep(100);

                // Only timeouts are swallowed; any other VISA error propagates. In both cases the
                // finally block restores the caller's timeout.
                try
                {
                    // try a read operation - a timeout at this point is really a no-op
                    vi.RawIO.Read();
                }
                catch (Ivi.Visa.IOTimeoutException) { } //discard any timeouts
                finally
                {
                    // set the timeout back to the original timeout
                    vi.TimeoutMilliseconds = timeout;
                }
            }
            else if (vi.HardwareInterfaceType == HardwareInterfaceType.Tcp && vi.ResourceClass == "SOCKET")
            {
                // It is a socket resource - DorteVel instruments bind the carriage return <CR> or 0x0D( decimal 13) character with the linefeed char <LF> or 0x0A(decimal 10) character. Term char is \n
                // Set the VISA read and write terminations to the termination character.
                // read termination is single character
                vi.TerminationCharacter = 0x0A;
                // enable
                vi.TerminationCharacterEnabled = true;
            }
        }
    }
    
    public class VerticalScale
    {
        public string PointFormat;
        public YScalingFactors YScaling;
        public string YUnits { get; set; }
        public float Scale { get; set; }
        public float Position { get; set; }
        public float Offset { get; set; }

        public VerticalScale()
        {
            // With ymult 0 every sample converts to yzero until real scaling factors are supplied.
            this.PointFormat = "Y";
            this.YScaling.ymult = 0.0F;
            this.YScaling.yzero = 0.0F;
            this.YScaling.yoff = 0.0F;
            this.YUnits = "";
            this.Scale = 0.0F;
            this.Position = 0.0F;
            this.Offset = 0.0F;
        }

        public VerticalScale(string pointFormat, float ymult, float yzero, float yoff, string yunits, float verticalScale, float verticalPosition, float verticalOffset)
        {
            this.PointFormat = pointFormat;
            this.YScaling.ymult = ymult;
            this.YScaling.yzero = yzero;
            this.YScaling.yoff = yoff;
            this.YUnits = yunits;
            this.Scale = verticalScale;
            this.Position = verticalPosition;
            this.Offset = verticalOffset;
        }

        /// <summary>
        /// converts the signed byte samples to Y-value in floating point
        /// </summary>
        /// <param name="sample">sample</param>
        /// <returns>ymult x (Sample - yoff) + yzero</returns>
        public float YValueFromSByte(sbyte sample)
        {
            // For example, ymult 0.01, yoff 10, yzero 0 and sample 60 give (60 - 10) * 0.01 + 0 =
            // 0.5.
            return (sample - this.YScaling.yoff) * this.YScaling.ymult + this.YScaling.yzero;
        }

        /// <summary>
        /// converts the signed 16-bit integers to y-value in floating point
        /// </summary>
        /// <param name="sample">signed 16-bit integer</param>
        /// <returns>ymult x (sample - yoff) + yzero</returns>
        public float YValueFromInt16(Int16 sample)
        {
            // For example, ymult 2e-5, yoff 0, yzero 0.1 and sample -1000 give -0.02 + 0.1 = 0.08.
            return (sample - this.YScaling.yoff) * this.YScaling.ymult + this.YScaling.yzero;
        }

        public override string ToString()
        {
            // The numbers are formatted with the current culture, so the text is meant for display
            // and not for reading back in.
            return String.Format("Ymult: {0}, Yzero: {1}, Yoff: {2}, YUnits: {3}", this.YScaling.ymult, this.YScaling.yzero, this.YScaling.yoff, this.YUnits);
        }
    }
    
    public class HorizontalScaling
    {
        public long RecordLength { get; set; }
        
        private double _t0;
        
        public string XUnits { get; }
        
        public double ZeroIndex { get; }
        
        /// <summary>
        /// Time per division is the whole record spread over Divisions. For example, 1e-9 * 10000 /
        /// 10 = 1e-6. It follows any later change to RecordLength or Divisions.
        /// </summary>
        public double Scale { get { return this.XScaling.xinc * this.RecordLength / this.Divisions; } }
        
        public double Position { get; }
        
        public double DelayTime { get; }
        
        public double Divisions { get; set; }
        
        public double TimePerPoint { get { return this.XScaling.xinc; } }
        
        public XScalingFactors XScaling;

        public HorizontalScaling(double xinc, double xzero, string units, long pt_off, double horizontalPosition, double horizontalDelay, long recordLength)
        {
            this.XScaling.xinc = xinc;
            this.XScaling.xzero = xzero;
            this.XScaling.pt_off = pt_off;
            this.XUnits = units;
            // Compute the x-unit index for 0.0 on the screen.
            this.ZeroIndex = pt_off - xzero / xinc;
            this.Position = horizontalPosition;
            this.DelayTime = horizontalDelay;
            this.RecordLength = recordLength;
            // 10 divisions across all x axis data points
            this.Divisions = 10.0;
            // _t0 is the time of sample index 0. With pt_off 0 and xzero -5e-6 it is -5e-6. It is
            // fixed here, so later writes to XScaling.xzero or pt_off do not move it, while the
            // indexer always reads the current xinc.
            this._t0 = -this.XScaling.pt_off * this.XScaling.xinc + this.XScaling.xzero;
        }

        /// <summary>
        /// Index 5000 with the numbers above gives -5e-6 + 1e-9 * 5000 = 0, which agrees with
        /// ZeroIndex. The index is not checked against RecordLength.
        /// </summary>
        public double this[long index]
        {
            get { return this._t0 + this.XScaling.xinc * index; }
        }

        public override string ToString()
        {
            return String.Format("RL: {0}, Xinc: {1}, Xzero: {2}, Pt_off: {3}, XUnits: {4}", this.RecordLength, this.XScaling.xinc, this.XScaling.xzero, this.XScaling.pt_off, this.XUnits);
        }
    }
}
