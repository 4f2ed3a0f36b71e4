/*
 * Drives an oscilloscope over a VISA session by sending SCPI text commands through _vi.FormattedIO
 * and reading each reply right after its query, so replies stay paired with requests. The class
 * supplies the instrument-specific steps: capability counts, screenshot capture, analog and
 * digital curve transfer, and probe gain. The explicit interface members mostly forward to
 * DorteVelDriver helpers that wrap these steps in synchronous and Begin/End calls. All transfers
 * share one session, its timeout and the instrument's DATA source, width and start/stop settings,
 * so each fetch sets these itself before sending CURVE?. AbortAsyncOperation raises flags, and the
 * fetches call CheckAbortAnalogWaveform or CheckAbortDigitalWaveform between steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

using Ivi.Visa;

using Zalrotor.Oscilloscope.Data;

// suppress compiler warnings for ignoring return type of event caller and variable hides a field
#pragma warning disable 1633
#pragma warning disable 0108

namespace Zalrotor.Oscilloscope
{
	/// <summary>
	/// Implements the fast-acquisition, hard-copy, analog, digital and measurement transfer
	/// interfaces explicitly, so these members are reachable only through an interface reference.
	/// </summary>
	class TkDpoMsoMdo3k4kMdo3Driver : DorteVelDriver, IDorteVel, IDorteVelFastAcq , IDorteVelHardCopyTransfer, IDorteVelAnalogDataTransfer, IDorteVelDigitalDataTransfer, IDorteVelMeasurementDataTransfer
	{
		public TkDpoMsoMdo3k4kMdo3Driver() :
			base()
		{
			// Overrides the base delay value with 2000 ms after the base constructor has run.
			_acqTofetchDelayMilliseconds = 2000;
		}


		#region Obtain general oscilloscope capabilities

		/// <summary>
		/// Asks the instrument for its channel, reference and measurement counts, one query and one
		/// integer read at a time. Math count and the three feature flags are fixed here rather
		/// than queried.
		/// </summary>
		public override DorteVelCapabilities QueryCapabilities()
		{
			_vi.FormattedIO.WriteLine("CONFIG:ANALO:NUMCHAN?");
			DorteVelCapabilities capabilities;
			capabilities.NumAnalogChannels = (int)_vi.FormattedIO.ReadInt64();

			// Fixed at one math source, which matches the single MATH entry that
			// QueryAnalogSources adds.
			capabilities.NumMath = 1;

			_vi.FormattedIO.WriteLine("CONFIG:REFS:NUMREFS?");
			capabilities.NumRefs = (int)_vi.FormattedIO.ReadInt64();

			_vi.FormattedIO.WriteLine("CONFIG:NUMMEAS?");
			capabilities.NumMeasurements = (int)_vi.FormattedIO.ReadInt64();

			_vi.FormattedIO.WriteLine("CONFIG:DIGITA:NUMCHAN?");
			capabilities.NumDigitalChannels = (int)_vi.FormattedIO.ReadInt64();

			_vi.FormattedIO.WriteLine("CONFIG:RF:NUMCHAN?");
			// A zero RF count later keeps the RF_AMP, RF_FREQ and RF_PHAS sources out of the
			// analog source list.
			capabilities.NumRFChannels = (int)_vi.FormattedIO.ReadInt64();

			capabilities.SupportsInkSaver = true;
			capabilities.SupportsFastFrame = false;
			capabilities.SupportsFastAcq = true;
			return capabilities;
		}

		#endregion

		#region Abort Async Operation

		/// <summary>
		/// Routes an abort by the type of delegate behind the IAsyncResult. Analog and digital
		/// fetches get their own flags, and anything else goes to the base handler. The cast
		/// requires ar to come from a delegate BeginInvoke.
		/// </summary>
		public void AbortAsyncOperation(IAsyncResult ar)
		{
			System.Runtime.Remoting.Messaging.AsyncResult async = (System.Runtime.Remoting.Messaging.AsyncResult)ar;
			if (async.AsyncDelegate is FetchAnalogWaveformCaller)
			{
				_abortFetchAnalogWaveform = true;
			}
			else if (async.AsyncDelegate is FetchDigitalWaveformsCaller)
			{
				_abortFetchDigitalWaveforms = true;
			}
			else
			{
				baseAbortAsyncOperation(ar);
			}
		}

		#endregion

		#region Start/Finish/Progress events

		/// <summary>
		/// The three events only add or remove handlers on the base class events, so subscribers
		/// here receive the progress raised by base and driver code alike.
		/// </summary>
		public event EventHandler<EventArgs> DataTransferStarted
		{
			add { BaseDataTransferStarted += value; }
			remove { BaseDataTransferStarted -= value; }
		}

		public event EventHandler<EventArgs> DataTransferFinished
		{
			add { BaseDataTransferFinished += value; }
			remove { BaseDataTransferFinished -= value; }
		}

		public event EventHandler<DataTransferProgressEventArgs> DataTransferProgress
		{
			add { BaseDataTransferProgress += value; }
			remove { BaseDataTransferProgress -= value; }
		}

		#endregion

		#region MDO3,MDO4k,MSO44k Fast Acq Mode State - Set ON\OFF

		/// <summary>
		/// Passes straight through to the base FastAcqState property.
		/// </summary>
		bool IDorteVelFastAcq.State
		{
			get { return FastAcqState; }
			set {FastAcqState = value;}
		}

		#endregion

		#region Fetch Screenshot

		/// <summary>
		/// Saves the current ink-saver and image-format settings, switches to the requested ink
		/// saver and PNG, then starts a hard copy and reads the image bytes. Progress is reported
		/// at 0, 5, 95 and 100 percent around these steps.
		/// </summary>
		protected override byte[] FetchHardCopyData(bool inkSaver)
		{
			OnDataTransferProgress(new DataTransferProgressEventArgs(0));
			_vi.FormattedIO.WriteLine("SAVe:IMAGe:INKSaver?");
			// The trimmed reply is kept verbatim, so it can be written back unchanged once the
			// image has been read.
			string currentInkSaver = _vi.RawIO.ReadString().Trim();
			if (inkSaver)
			{
			  _vi.FormattedIO.WriteLine("SAVe:IMAGe:INKSaver ON;");
			}
			else
			{
			  _vi.FormattedIO.WriteLine("SAVe:IMAGe:INKSaver OFF;");			  
			}

			_vi.FormattedIO.WriteLine("SAVe:IMAGe:FILEFormat?");
			string currentFileFormat = _vi.RawIO.ReadString().Trim();
			_vi.FormattedIO.WriteLine(":SAVe:IMAGe:FILEFormat PNG;");

			OnDataTransferProgress(new DataTransferProgressEventArgs(5));

			_vi.FormattedIO.WriteLine("hardcopy start");

			// The session timeout is raised to 5000 ms only for the image read and then put back
			// for later commands.
			int savTimeout = _vi.TimeoutMilliseconds;
			_vi.TimeoutMilliseconds = 5000;
			// Reads at most 5 * 1024 * 1024 = 5,242,880 bytes in one call.
			byte[] data = _vi.RawIO.Read(5L * 1024L * 1024L);
			_vi.TimeoutMilliseconds = savTimeout;
			OnDataTransferProgress(new DataTransferProgressEventArgs(95));
			// Restores the ink saver and file format saved earlier, so the screenshot leaves the
			// instrument's save settings as it found them.
			_vi.FormattedIO.WriteLine("SAVe:IMAGe:INKSaver " + currentInkSaver);
			_vi.FormattedIO.WriteLine("SAVe:IMAGe:FILEFormat " + currentFileFormat);
			OnDataTransferProgress(new DataTransferProgressEventArgs(100));

			return data;
		}

		/// <summary>
		/// The four hard-copy members forward to the base helpers, which call the FetchHardCopyData
		/// override above.
		/// </summary>
		HardCopy IDorteVelHardCopyTransfer.FetchHardCopy(bool inkSaver)
		{
			return base.baseFetchHardCopy(inkSaver);
		}

		IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver)
		{
			return base.baseBeginFetchHardCopy(inkSaver, null, null);
		}

		IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver, AsyncCallback cb, object state)
		{
			return baseBeginFetchHardCopy(inkSaver, cb, state);
		}

		HardCopy  IDorteVelHardCopyTransfer.EndFetchHardCopy(IAsyncResult ar)
		{
			return baseEndFetchHardCopy(ar);
		}

		#endregion

		#region Analog Waveform Transfer Methods



		/// <summary>
		/// Builds the source list in a fixed order: CH1..CHn, then MATH, then REF1..REFn, then the
		/// three RF sources when they apply. Each entry gets its label and on/off state by querying
		/// the instrument.
		/// </summary>
		List<AnalogDataSourceDescriptor> IDorteVelAnalogDataTransfer.QueryAnalogSources()
		{
			List<AnalogDataSourceDescriptor> descriptorList = new List<AnalogDataSourceDescriptor>();

			// One descriptor variable is reused for every entry. It is a struct, since its fields
			// are set without construction, so each Add stores the field values current at that
			// moment.
			AnalogDataSourceDescriptor descriptor;

			string isEnabled = "";

			for (int i = 1; i <= Capabilities.NumAnalogChannels; i++)
			{
				descriptor.SourceName = string.Format("CH{0:d}", i);
				_vi.FormattedIO.WriteLine(string.Format("CH{0:d}:LABEL?", i));
				descriptor.Label = _vi.RawIO.ReadString().Trim();
				_vi.FormattedIO.WriteLine(string.Format("SEL:CH{0:d}?", i));
				isEnabled = _vi.RawIO.ReadString().Trim();
				// Only an exact trimmed reply of "ON" or "1" counts as enabled. Any other reply,
				// including "OFF" or "0", marks the source disabled.
				descriptor.Enabled = (isEnabled == "ON" || isEnabled == "1");
				descriptorList.Add(descriptor);
			}

			// Function math always exists regardless if its turned on or off.
			descriptor.SourceName = "MATH";
			_vi.FormattedIO.WriteLine("MATH:LABEL?");
			descriptor.Label = _vi.RawIO.ReadString().Trim();
			_vi.FormattedIO.WriteLine("SEL:MATH?");
			isEnabled = _vi.RawIO.ReadString().Trim();
			descriptor.Enabled = (isEnabled == "ON" || isEnabled == "1");
			descriptorList.Add(descriptor);

			for (int i = 1; i <= Capabilities.NumRefs; i++)
			{
				descriptor.SourceName = string.Format("REF{0:d}", i);
				_vi.FormattedIO.WriteLine(string.Format("REF{0:d}:LABEL?", i));
				descriptor.Label = _vi.RawIO.ReadString().Trim();
				_vi.FormattedIO.WriteLine(string.Format("SEL:REF{0:d}?", i));
				isEnabled = _vi.RawIO.ReadString().Trim();
				descriptor.Enabled = (isEnabled == "ON" || isEnabled == "1");
				descriptorList.Add(descriptor);
			}


			// RF sources are listed only when the model string contains "MDO4" and the instrument
			// reported at least one RF channel. For example, a model with "MDO4" but an RF count
			// of 0 gets no RF entries.
			if (Identification.Model.Contains("MDO4") && Capabilities.NumRFChannels != 0)
			{
				//Add RF_AMP
				descriptor.SourceName = "RF_AMP";
				_vi.FormattedIO.WriteLine("RF:RF_AMP:LABel?");
				descriptor.Label = _vi.RawIO.ReadString().Trim();
				_vi.FormattedIO.WriteLine("SEL:RF_AMP?");
				isEnabled = _vi.RawIO.ReadString().Trim();
				descriptor.Enabled = (isEnabled == "ON" || isEnabled == "1");
				descriptorList.Add(descriptor);
				
				//Add RF_FREQ
				descriptor.SourceName = "RF_FREQ";
				_vi.FormattedIO.WriteLine("RF:RF_FREQ:LABel?");
				descriptor.Label = _vi.RawIO.ReadString().Trim();
				_vi.FormattedIO.WriteLine("SEL:RF_FREQ?");
				isEnabled = _vi.RawIO.ReadString().Trim();
				descriptor.Enabled = (isEnabled == "ON" || isEnabled == "1");
				descriptorList.Add(descriptor);	
						
				//Add RF_PHAS
				descriptor.SourceName = "RF_PHAS";
				_vi.FormattedIO.WriteLine("RF:RF_PHAS:LABel?");
				descriptor.Label = _vi.RawIO.ReadString().Trim();
				_vi.FormattedIO.WriteLine("SEL:RF_PHAS?");
				isEnabled = _vi.RawIO.ReadString().Trim();
				descriptor.Enabled = (isEnabled == "ON" || isEnabled == "1");
				descriptorList.Add(descriptor);			
			}
			
			return descriptorList;
		}

		/// <summary>
		/// Returns the reciprocal of the probe gain the instrument reports. For example, a gain
		/// reply of 0.1 gives an attenuation of 10. Names containing "ch" query their own probe,
		/// names containing "rf_" query the shared RF probe, and every other source, or a reply
		/// that does not parse, yields NaN.
		/// </summary>
		protected override float QueryProbeAttenuation(string dataSource)
		{
			if (dataSource.ToLower().Contains("ch"))
			{
				_vi.FormattedIO.WriteLine(string.Format("{0}:PRObe:GAIN?", dataSource));
				string recString;
				float probeValue;
				recString = _vi.RawIO.ReadString();
				if (!float.TryParse(recString, DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out probeValue))
					return float.NaN; //No gain was read
				return 1.0f / probeValue;
			}
			if (dataSource.ToLower().Contains("rf_"))
			{
				//Only one RF probe (all RF Sources use same probe) 
				_vi.FormattedIO.WriteLine(string.Format("RF:PRObe:GAIN?", dataSource));
				string recString;
				float probeValue;
				recString = _vi.RawIO.ReadString();
				if (!float.TryParse(recString, DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out probeValue))
					return float.NaN; //No gain was read
				return 1.0f / probeValue;
			}
			return float.NaN; //Not supported on other sources
		}

		/// <summary>
		/// Reads one analog or RF curve and converts it to physical units. The order is: select the
		/// source, read the label and horizontal preamble, choose the sample width from the
		/// acquisition mode, read the vertical scaling, set the point range, and send CURVE?. Out
		/// parameters return label, scaling and a fixed timestamp text.
		/// </summary>
		protected override float[] fetchAnalogWaveformData(string dataSource, out string label, out HorizontalScaling horizontalScale, out VerticalScale verticalScaling, out string timestamp)
		{
			// Transfer format is INT16 or INT8 with high-resolution mode enabled. 
			// Method of transfer is binary.
			string lowerDataSrc = dataSource.ToLower();

			timestamp = "timestamp not available";

			// Any source name containing "d" after lowercasing is refused before any command is
			// sent; the digital D0..Dn channels fall in this group.
			if (lowerDataSrc.Contains("d"))
			{
				throw new ArgumentException("Invalid data source!", "dataSource");
			}

			// The RF trace names listed here are refused as well.
			if ((lowerDataSrc.Contains("rf_norm")) || (lowerDataSrc.Contains("rf_ave")) || (lowerDataSrc.Contains("rf_maxh")) || (lowerDataSrc.Contains("rf_minh")))
			{
				throw new ArgumentException("Invalid data source!", "dataSource");
			}
							
			//Clear any existing errors and/or status.
			_vi.FormattedIO.WriteLine("*CLS");

         	// The source has to be selected before the label and preamble queries, because those
         	// describe whichever source DATA:SOUR names.
         	_vi.FormattedIO.WriteLine("DATA:SOUR " + dataSource);
        	//Check system for any instrument errors from previous communication commands.
			CheckForInstrumentErrors();

			label = QueryLabel(dataSource);

			//Sets the encoding to signed integer format where the most significant byte is transferred first.
            _vi.FormattedIO.WriteLine("DATA:ENC SRI");

			//Query the preamble information for the dataSource from the oscilloscope (i.e. vertical & horizontal settings)
			if (lowerDataSrc.Contains("rf_"))
			{
				// RF sources take their horizontal scaling as RF amplitude versus time, and other
				// sources as analog.
				horizontalScale = QueryOutputWaveformHorizontalScaling(WaveformType.RF_Vs_Time);
			}
			else
			{
				horizontalScale = QueryOutputWaveformHorizontalScaling(WaveformType.Analog);
			}

			CheckAbortAnalogWaveform();

			//Need to determine if high-resolution/averaging mode is enabled or not, which determines the transfer bit-width.
			_vi.FormattedIO.WriteLine("ACQ:MOD?");
			string acqMode = _vi.RawIO.ReadString().Trim();
            		
			int acquisitionWidth = 0;
			// Average and high-resolution modes, and every RF source, are read as 16-bit samples;
			// all other cases use 8-bit. The chosen width decides below which binary reader parses
			// the CURVE? reply.
			if (acqMode.Contains("AVE") || acqMode.Contains("HIR") || lowerDataSrc.Contains("rf_"))
			{
				acquisitionWidth = 2; // 16-bit word
				//sets the byte width.
				_vi.FormattedIO.WriteLine("DATA:WIDTH 2");
			}
			else
			{
				acquisitionWidth = 1; // 8-bit word
				//sets the byte width.
				_vi.FormattedIO.WriteLine("DATA:WIDTH 1");
			}
			
			// The vertical scaling is queried after DATA:WIDTH has been set.
			verticalScaling = QueryOutputWaveformVerticalScaling(dataSource);

			//Indicates the position of the first data point to which to return in the output waveform. This is always 1. 
			_vi.FormattedIO.WriteLine("DAT:STAR 1");

			//Indicates the position of the last data point to which to return in the output waveform. 
			//specifies the range of waveform data to be transferred to you whenever a CURVE? query is sent.
			_vi.FormattedIO.WriteLine(string.Format("DAT:STOP {0:d}", horizontalScale.RecordLength));
            		
			OnDataTransferProgress(new DataTransferProgressEventArgs(0));

			CheckAbortAnalogWaveform();

			//Read the analog waveform curve data.
			_vi.FormattedIO.WriteLine("CURVE?");

			float[] data = null;

			// Both branches apply the same formula, value = (raw - yoff) * ymult + yzero. For
			// example, raw 100 with yoff 0, ymult 0.004 and yzero 0 gives 0.4.
			if (acquisitionWidth == 2)
			{
				Int16[] rawAcquisition = ReadBinaryBlockInt16();

				CheckAbortAnalogWaveform();

				// When the binary reader returns null, data stays null, no 100 percent progress is
				// raised, and null is returned to the caller.
				if (rawAcquisition != null)
				{
					data = new float[rawAcquisition.Length];
					for (int i = 0; i < rawAcquisition.Length; i++)
					{
						data[i] = (rawAcquisition[i] - verticalScaling.YScaling.yoff) * verticalScaling.YScaling.ymult + verticalScaling.YScaling.yzero;
					}
				}
			}
			else
			{
				sbyte[] rawAcquisition = ReadBinaryBlockSByte();

				CheckAbortAnalogWaveform();

				if (rawAcquisition != null)
				{
					data = new float[rawAcquisition.Length];
					for (int i = 0; i < rawAcquisition.Length; i++)
					{
						data[i] = (rawAcquisition[i] - verticalScaling.YScaling.yoff) * verticalScaling.YScaling.ymult + verticalScaling.YScaling.yzero;
					}
				}
			}


			if (data != null)
			{
				OnDataTransferProgress(new DataTransferProgressEventArgs(100));
			}

			CheckAbortAnalogWaveform();

			return data;
		}

		/// <summary>
		/// The four analog fetch members forward to the base helpers, which call the
		/// fetchAnalogWaveformData override.
		/// </summary>
		AnalogWaveform IDorteVelAnalogDataTransfer.FetchAnalogWaveform(string dataSource)
		{
			return base.baseFetchAnalogWaveform(dataSource);
		}

		IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource)
		{
			return base.baseBeginFetchAnalogWaveform(dataSource, null, null);
		}

		IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource, AsyncCallback cb, object state)
		{
			return base.baseBeginFetchAnalogWaveform(dataSource, cb, state);
		}

		AnalogWaveform  IDorteVelAnalogDataTransfer.EndFetchAnalogWaveform(IAsyncResult ar)
		{
			return base.baseEndFetchAnalogWaveform(ar);
		}

		#endregion

		#region Digital Waveform Transfer Methods

		/// <summary>
		/// Lists D0 up to the digital channel count minus one, with label, threshold and on/off
		/// state for each. A threshold reply that does not parse is ignored, and any reply
		/// containing "ON" or "1" counts as enabled.
		/// </summary>
		List<DigitalDataSourceDescriptor> IDorteVelDigitalDataTransfer.QueryDigitalSources()
		{
			List<DigitalDataSourceDescriptor> descriptorList = new List<DigitalDataSourceDescriptor>(16);
			DigitalDataSourceDescriptor descriptor = new DigitalDataSourceDescriptor();
			string tmpString;
			for (int i = 0 ; i < Capabilities.NumDigitalChannels ; i++)
			{
				descriptor.SourceName = string.Format("D{0:d}", i);
				_vi.FormattedIO.WriteLine(string.Format("D{0:d}:LABel?", i));
				descriptor.Label = _vi.RawIO.ReadString().Trim();
				_vi.FormattedIO.WriteLine(string.Format("D{0:d}:THReshold?", i));
				float.TryParse(_vi.RawIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out descriptor.Threshold);
				_vi.FormattedIO.WriteLine(string.Format("SEL:D{0:d}?", i));
				tmpString = _vi.FormattedIO.ReadString().Trim();
				descriptor.Enabled = (tmpString.Contains("ON") || tmpString.Contains("1"));
				descriptorList.Add(descriptor);
			}
			return descriptorList;
		}

		List<string> IDorteVelDigitalDataTransfer.QueryEnabledDigitalSources()
		{
			return base.baseQueryEnabledDigitalSources();
		}

		DigitalDataSourceDescriptor IDorteVelDigitalDataTransfer.QueryDigitalDataSourceDescriptor(int channel, int bit)
		{
			return base.baseQueryDigitalDataSourceDescriptor(channel, bit);
		}

		/// <summary>
		/// Fetches all digital channels in one CURVE? transfer as 32-bit words sent
		/// least-significant byte first. The words are then unpacked into a single DigitalWaveform
		/// named "DIGITAL" that carries 16 bit signals.
		/// </summary>
		List<Zalrotor.Oscilloscope.Data.DigitalWaveform> IDorteVelDigitalDataTransfer.FetchDigitalWaveforms()
		{
			// Return an empty DigitalWaveform object to prevent base class from calling digital waveform API.
			if (DigitalData.QueryEnabledDigitalSources().Count == 0)
			{
				// When no digital source is enabled, an empty list is returned at once and no
				// command is sent.
				return new List<DigitalWaveform>();
			}
			//Initialize method variables
			this.InitializeReadBinaryBlock();

			//Clear any existing errors and/or status.
			_vi.FormattedIO.WriteLine("*CLS");

			// The combined digital source is selected before its horizontal preamble is queried,
			// so the record length used for DAT:STOP is the digital one.
			_vi.FormattedIO.WriteLine("DAT:SOU DIG");

			//Query the preamble information for the dataSource from the oscilloscope (i.e. horizontal settings)
			HorizontalScaling hScale = QueryOutputWaveformHorizontalScaling(WaveformType.Digital);

			//Indicates the position of the first data point to which to return in the output waveform. This is always 1.
			_vi.FormattedIO.WriteLine("DAT:STAR 1");

			//Indicates the position of the last data point to which to return in the output waveform.
			//specifies the range of waveform data to be transferred to you whenever a CURVE? query is sent.
			_vi.FormattedIO.WriteLine(string.Format("DAT:STOP {0:d}", hScale.RecordLength));

			//specifies the number of bytes per data point to be transferred whenever a CURVE? query is sent.
			_vi.FormattedIO.WriteLine("DAT:WID 4");

			//Specifies the order of the serial binary output. Waveform bytes are transferred LSB first.
			_vi.FormattedIO.WriteLine("WFMO:BYT_O LSB");

			CheckAbortDigitalWaveform();

			OnDataTransferStarted(new EventArgs());

			// The timeout is raised to 10000 ms for the binary read and restored afterwards for
			// later commands.
			int savTimeout = _vi.TimeoutMilliseconds;
			_vi.TimeoutMilliseconds = 10000;
			//Read the digital waveform curve data.
			_vi.FormattedIO.WriteLine("CURVE?");
			uint[] rawAcquisition = ReadBinaryBlockUInt32();
			_vi.TimeoutMilliseconds = savTimeout;

			CheckAbortDigitalWaveform();

			List<Zalrotor.Oscilloscope.Data.DigitalWaveform> dWaveformList = new List<DigitalWaveform>(1);
			Zalrotor.Oscilloscope.Data.DigitalWaveform dWaveform = new DigitalWaveform("DIGITAL", Identification, hScale);
			// Adds signals for bits 0 through 15, each described by the descriptor the base
			// returns for channel 0 and that bit, regardless of how many digital channels are
			// enabled.
			for (int i = 0; i <= 15; i++)
			{
				Zalrotor.Oscilloscope.Data.DigitalSignal dSignal = new DigitalSignal(DigitalData.QueryDigitalDataSourceDescriptor(0, i), hScale.RecordLength);
				dWaveform.AddDigitalSignal(dSignal);
			}
			// Unpacks the raw words from offset 0 into the 16 signals, up to the record length.
			dWaveform.SetDataFromPackedBits(0L, rawAcquisition, hScale.RecordLength);
			dWaveform.Timestamp = "timestamp not available";
			dWaveformList.Add(dWaveform);
			OnDataTransferFinished(new EventArgs());
			return dWaveformList;
		}

		/// <summary>
		/// The no-argument overload calls the callback overload through DigitalData with no
		/// callback or state.
		/// </summary>
		IAsyncResult IDorteVelDigitalDataTransfer.BeginFetchDigitalWaveforms()
		{
			return (DigitalData.BeginFetchDigitalWaveforms(null, null));
		}

		/// <summary>
		/// Creates the delegate on the first call and reuses it after that. It wraps the base async
		/// fetch, whose result EndFetchDigitalWaveforms collects.
		/// </summary>
		IAsyncResult IDorteVelDigitalDataTransfer.BeginFetchDigitalWaveforms(AsyncCallback cb, object state)
		{
			if (_fetchDigitalWaveformsCaller == null)
				_fetchDigitalWaveformsCaller = new FetchDigitalWaveformsCaller(this.baseFetchDigitalWaveformsAsync);
			return _fetchDigitalWaveformsCaller.BeginInvoke(cb, state);
		}

		List<Zalrotor.Oscilloscope.Data.DigitalWaveform>  IDorteVelDigitalDataTransfer.EndFetchDigitalWaveforms(IAsyncResult ar)
		{
			// EndInvoke runs on the same stored delegate, so a Begin call on this instance must
			// come before End.
			List<Zalrotor.Oscilloscope.Data.DigitalWaveform> dWaveformList = _fetchDigitalWaveformsCaller.EndInvoke(ar);
			ar.AsyncWaitHandle.Close();
			// An exception recorded during the background fetch is rethrown here, after the wait
			// handle has been closed.
			if (_fetchDigitalWaveformException != null)
				throw _fetchDigitalWaveformException;
			return dWaveformList;
		}


		#endregion

		#region Measurement Methods
		/// <summary>
		/// The measurement property and the fetch members below forward to the base class members
		/// of the same purpose.
		/// </summary>
		MeasurementProcurementMethod IDorteVelMeasurementDataTransfer.ProcurementMethod
		{
			get { return MeasProcurementMethod; }
			set { MeasProcurementMethod = value; }
		}

		ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.FetchMeasurementData()
		{
			return FetchMeasurementData();
		}

		IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData()
		{
			return (MeasurementData.BeginFetchMeasurementData(null, null));
		}

		IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData(AsyncCallback cb, object state)
		{
			return (BeginFetchMeasurementData(cb, state));
		}

		ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.EndFetchMeasurementData(IAsyncResult ar)
		{
			return EndFetchMeasurementData(ar);
		}


		#endregion
	}
}
