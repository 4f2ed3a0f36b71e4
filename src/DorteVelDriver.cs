using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Ivi.Visa;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Messaging;
using Zalrotor.Oscilloscope.Data;

using System.Reflection;


namespace Zalrotor.Oscilloscope
{
    /// <summary>
    /// The abstract base class for the Zalrotor Series.  Zalrotor.Oscilloscope.DorteVelDriver serves two purpuses.
    /// 1. It provides the base functionality for all series of Zalrotor oscilloscopes.
    /// 2. It is used as a factory to genereate the proper object for the instrument being opened.
    /// </summary>
    /// <remarks>
    /// A new driver instance is created by using one of the static OpenSession methods.
    /// 
    /// The proper model driver will then be returned.
    /// </remarks>
    public abstract class DorteVelDriver : IDorteVel, IDorteVelAcquisition, IDorteVelHorizontal, IDorteVelTrigger, System.IDisposable
    {
        //utilized only by DorteVelDriver and derived classes - can not be used by client code
        /*******************************************************************************************/

        #region instanceVariables

        /// <summary>
        /// A bool indicating if the instrument has been initialized
        /// </summary>
        protected bool _initialized;

        /// <summary>
        /// The reference to the VISA session provied by the client code.
        /// </summary>
        protected IMessageBasedSession _vi;

        /// <summary>
        /// The instrument's capabilities.
        /// </summary>
        private DorteVelCapabilities _capabilities;

        /// <summary>
        /// Indicates that the capabilities instance is valid
        /// </summary>
        private bool _capabilitiesValid;

        /// <summary>
        /// A suggested time in milliseconds to wait before Fetching a waveform
        /// </summary>
        internal int _acqTofetchDelayMilliseconds;

        /// <summary>
        /// creates an abstract class with a common contructor
        /// </summary>
        protected DorteVelDriver()
        {
            // Default suggested wait between acquisition and fetch. The field is internal, so
            // other classes in the assembly may change it.
            _acqTofetchDelayMilliseconds = 1000;
            // The analog waveform operation starts neither aborted nor failed.
            _analogWaveformAsyncOpVars = new AsyncOpVars { AbortOp = false, AsyncException = null };
        }

        /*******************************************************************************************/

        #region FetchHardCopy

        /// <summary>
        /// This value is set to true when the CancelReadBinaryBlock method gets called
        /// </summary>
        private volatile bool _cancelReadBinaryBlock;

        /// <summary>
        /// The delegate to wrap the hard copy fetch, used for the Begin and EndFetchHardCopy Methods
        /// </summary>
        /// <param name="inkSaver">True to use the ink saver setting</param>
        /// <returns></returns>
        protected delegate HardCopy FetchHardCopyCaller(bool inkSaver);

        /// <summary>
        /// A reference to the delegate used to call fetchHardCopyAsync
        /// </summary>
        protected FetchHardCopyCaller _fetchHardCopyCaller;

        /// <summary>
        /// The exception that was thrown in FetchHardCopyAsync
        /// </summary>
        protected Exception _fetchHardCopyAsyncException;

        /// <summary>
        /// Indicates that aborting this operation is possible on the current instrument
        /// </summary>
        protected bool _abortHardCopy;

        #endregion

        /*******************************************************************************************/

        #region FetchAnalogWaveform

        /// <summary>
        /// The delegate to wrap FetchAnalogWaveform, used for the Begin and EndFetchWaveform Methods
        /// </summary>
        /// <param name="dataSource">The datasource to fetch</param>
        /// <returns></returns>
        protected delegate AnalogWaveform FetchAnalogWaveformCaller(string dataSource);

        /// <summary>
        /// A reference to the delegate used to call baseFetchAnalogWaveformAsync
        /// </summary>
        protected FetchAnalogWaveformCaller _fetchAnalogWaveformCaller;

        /// <summary>
        /// The exception that was thrown in FetchAnalogWaveformAsync
        /// </summary>
        protected volatile Exception _fetchAnalogWaveformAsyncException;

        /// <summary>
        /// Indicates that a call to FetchAnalogWaveform has been aborted
        /// </summary>
        protected volatile bool _abortFetchAnalogWaveform;

        /// <summary>
        /// A struct that holds the state of an asynchronous operation
        /// </summary>
        protected struct AsyncOpVars
        {
            /// <summary>
            /// Indicates that such an operation has been aborted
            /// </summary>
            public volatile bool AbortOp;

            /// <summary>
            /// The exception that was thrown during the asyncronous operation.
            /// </summary>
            public volatile Exception AsyncException;
        }

        /// <summary>
        /// the variables used for an asynchrounous operation
        /// </summary>
        /// 
        protected AsyncOpVars _analogWaveformAsyncOpVars;

        #endregion

        /*******************************************************************************************/

        #region FetchFastFrameSet

        /// <summary>
        /// defines a hander for an asynchronous fastFrameSet fetch (callback)
        /// </summary>
        /// <param name="datasource"></param>
        /// <returns></returns>
        protected delegate FastFrameSet FetchFastFrameSetCaller(string datasource);

        /// <summary>
        /// A reference to the delegate used to call FetchFastFrameSetAsync
        /// </summary>
        protected FetchFastFrameSetCaller _fetchFastFrameSetCaller;
        /// <summary>
        /// The exception that was thrown in FetchFastFrameSetAsync
        /// </summary>
        protected Exception _fetchFastFrameSetException;

        /// <summary>
        /// Indicates that a call to FetchFastFrameSet has been aborted
        /// </summary>
        protected bool _abortFetchFastFrameSet;

        #endregion

        /*******************************************************************************************/
        #region FetchDigitalWaveforms

        /// <summary>
        /// defines a hander for an asynchronous FetchDigitalWaveforms
        /// </summary>
        /// <returns></returns>
        protected delegate List<DigitalWaveform> FetchDigitalWaveformsCaller();

        /// <summary>
        /// A reference to the delegate used to call FetchDigitalWaveformsAsync
        /// </summary>
        protected FetchDigitalWaveformsCaller _fetchDigitalWaveformsCaller;

        /// <summary>
        /// The exception that was thrown in FetchDigitalWaveformsAsync
        /// </summary>
        protected Exception _fetchDigitalWaveformException;
        
        /// <summary>
        /// Indicates that a call to FetchDigitalWaveforms has been aborted
        /// </summary>
        protected bool _abortFetchDigitalWaveforms;

        #endregion

        /*******************************************************************************************/

        #region FetchMeasurementData
        protected enum WaveformType
        {
            /// <summary>
            /// An analog waveform.
            /// </summary>
            Analog = 0,

            /// <summary>
            /// A digital waveform.
            /// </summary>
            Digital = 1,

            /// <summary>
            /// An RF vs time waveform.
            /// </summary>
            RF_Vs_Time = 2,
        }

        /// <summary>
        /// defines a hander for an asynchronous FetchMeasurementData
        /// </summary>
        /// <returns></returns>
        protected delegate ICollection<DorteVelMeasurementData> FetchMeasurementDataCaller();

        /// <summary>
        /// A reference to the delegate used to call FetchMeasurementDataAsync
        /// </summary>
        protected FetchMeasurementDataCaller _fetchMeasurementDataCaller;

        /// <summary>
        /// The exception that was thrown in FetchMeasurementDataAsync
        /// </summary>
        protected Exception _fetchMeasurementDataException;

        /// <summary>
        /// Indicates that a call to FetchMeasurementData has been aborted
        /// </summary>
        protected bool _abortFetchMeasurementData;

        #endregion

        /*******************************************************************************************/

        #endregion

        #region abstractMembers
        protected abstract byte[] FetchHardCopyData(bool inkSaver);
        /// <summary>
        /// Derived drivers return the curve and fill label, scales and timestamp. Both the
        /// synchronous and the asynchronous waveform fetch call this.
        /// </summary>
        protected abstract float[] fetchAnalogWaveformData(String dataSource, out string label, out HorizontalScaling horizontalScale, out VerticalScale verticalScaling, out string timestamp);
        #endregion

        #region instance

        /// <summary>
        /// A static function used to confirm the identification and validate the driver 
        /// corresponding the Session to the instrument.
        /// </summary>
        /// <param name="vi"></param>
        /// <returns></returns>
        private static DorteVelIdentification _IdentifyAndValidateInstrument(IMessageBasedSession vi)
        {
            // The expected reply to *IDN? is four comma-separated fields: manufacturer, model,
            // serial number and firmware.
            string id = null;
            string[] id_split = null;
            //send the identification query
            
            try
            {
                vi.FormattedIO.WriteLine("*IDN?\r");
                // The 50 ms pause gives the instrument time to prepare its reply before the read
                // starts.
                Thread.Sleep(50);
                id = vi.RawIO.ReadString().Trim();
            }
            catch (IOTimeoutException)
            {
                //try a few more times
                int searchTimes = 4;
                // After a first timeout the query is repeated up to 4 more times, 200 ms apart,
                // each under the session's timeout. The first answer wins. If none comes, the
                // original timeout exception is rethrown.
                bool found = false;
                while ((searchTimes-- > 0) && (found == false))
                {
                    Thread.Sleep(200);
                    try
                    {
                        vi.FormattedIO.WriteLine("*IDN?\r");
                        Thread.Sleep(50);
                        id = vi.RawIO.ReadString().Trim();
                        found = true;
                    }
                    catch (IOTimeoutException)
                    {
                    }
                }
                //no answer to any retry: the identification timed out
                if (!found)
                    throw;
            }

      
            //validate the split string and make sure its a supported instrument
            id_split = id.Split(new Char[] { ',' });
            // A comma inside any field also changes the count from 4, so such a reply is rejected.
            if (id_split.Length != 4)
            {
                throw new Exception("The device at location" + vi.ResourceName + "returned a malformatted identification string.\r\n\r\n" + id);
            }

            //is it a supported zalrotor'
            if (id_split[0].ToLower() != "zalrotor" || DorteVelDriverSupport.GetModelSeries(id_split[1]) == DorteVelSeries.NONE)
            {
                // The manufacturer check ignores case. The model must map to a known series.
                throw new Exception("The instrument at location " + vi.ResourceName + " is not supported.");
            }

            DorteVelIdentification identification = new DorteVelIdentification();

            //split the string and provide the data for the structure
            identification.Manufacturer = id_split[0];
            // Only the whole reply was trimmed, so any spaces next to the commas stay in the
            // fields.
            identification.Model = id_split[1];
            identification.SerialNumber = id_split[2];
            identification.FirmwareRevision = id_split[3];//the instruments firmware revision identifier
            identification.SoftwareRevision = id_split[3]; //the driver's software revision identifier
            // Same lookup that passed validation above, so Series is never NONE here.
            identification.Series = DorteVelDriverSupport.GetModelSeries(id_split[1]);

            return (identification);           
        }




        /// <summary>
        /// A static function used to return the appropriate driver instance for the instrument found at the specified resource name.
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        public static DorteVelDriver OpenSession(string resourceName, bool clearInterface = true)
        {
            // 'as' gives null when the resource is not message based. The overload below then
            // returns null without throwing.
            IMessageBasedSession vi = GlobalResourceManager.Open(resourceName) as IMessageBasedSession;
            try
            {
                // On success the returned driver owns the session and disposes it in Dispose.
                return OpenSession(vi, clearInterface);
            }
            catch
            {
                //the session was opened here, so it is closed here when no driver takes it
                vi.Dispose();
                // The original exception is rethrown with its stack trace.
                throw;
            }
        }
        /// <summary>
        /// Open a session based off of a preexisting session.
        /// </summary>
        /// <param name="vi"></param>
        /// <returns></returns>
        /// <remarks>
        /// This method assumes that the session has been opened with a valid IVI.NET.
        /// VISA driver wrapper.s
        /// </remarks>
        public static DorteVelDriver OpenSession(IMessageBasedSession vi, bool clearInterface = true)
        {
            // A null session gives null, not an exception.
            if (vi == null)
                return null;

            //we have a valid VISA session
            HardwareInterfaceType iface = vi.HardwareInterfaceType;
            // "SOCKET" is the VISA resource class of raw TCP socket connections.
            String resourceClass = vi.ResourceClass;

            //Some instruments choke if you call Clear on them,
            //so serial and USB interfaces are not cleared here
            if (clearInterface && iface != HardwareInterfaceType.Serial && iface != HardwareInterfaceType.Usb)
            {
                //clear the interface
                Thread.Sleep(50);
                // The device clear discards any half-sent reply, so the *IDN? reply read next is
                // not mixed with stale data.
                vi.Clear();
                Thread.Sleep(200);
            }

            //initialize all detectable serial-to-eithernet devices.
            //this will take interfaces that are of type Serial or 
            //resource class SOCKET, and nothing else.
            //If you need additional control - pass it an 
            //IMessageBased instance yourself.
            if (iface == HardwareInterfaceType.Serial || resourceClass == "SOCKET")
                DorteVelDriverSupport.InitializeSerialSocketConnection(vi);

            //set a suitable connection timeout for the device driver
            if (iface == HardwareInterfaceType.Usb ||
                iface == HardwareInterfaceType.Gpib ||
                iface == HardwareInterfaceType.Serial)
                vi.TimeoutMilliseconds = 500;
            else
                vi.TimeoutMilliseconds = 1000;

            //identify the deice at the end of the VISA connection
            //implicitly validate the device to make sure it is in fact a Zalrotor DPO, MSO, 
            //or TDS series instrument.  This will throw an exception if anything goes wrong.
            DorteVelIdentification dID = _IdentifyAndValidateInstrument(vi);

            // The order matters. The interface is cleared, set up and given its short timeout
            // before identification, because the *IDN? reads run under that timeout. The 3000 ms
            // default is set only after the driver is initialized.
            DorteVelDriver driver;
            //select the family being opened and return a reference 
            //to the proper object type
            switch (dID.Series)
            {
                // Each case maps a series to its driver class, and several series share one class.
                // A series that passes identification but is absent here leaves driver null, and
                // null is returned.
                case DorteVelSeries.TK2XX1K2K:
                    driver = new Tk2XX1k2kDriver();
                    break;
                case DorteVelSeries.TKDPOMSO2K:
                    driver = new TkDpoMso2kDriver();
                    break;
                case DorteVelSeries.TKTBS2K:
                    driver = new TkTbs2kDriver();
                    break;
                case DorteVelSeries.TKTDS3K:
                    driver = new TkTds3kDriver();
                    break;
                case DorteVelSeries.TKDPOMSOMDO3K4K:
                    driver = new TkDpoMsoMdo3k4kMdo3Driver();
                    break;
                case DorteVelSeries.TKTDS5K:
                case DorteVelSeries.TKTDS6K:
                case DorteVelSeries.TKTDS7K:
                case DorteVelSeries.TKDPOMSO5K:
                case DorteVelSeries.TKDPO7K:
                case DorteVelSeries.TKDPODSAMSO70KAB:
                case DorteVelSeries.TKDPODSAMSO70KCDDX:
                case DorteVelSeries.TKDPO70KSX:
                case DorteVelSeries.TKDPO70KSXATI:
                    driver = new TkDpoMso5k7k70kDriver();
                    break;
                case DorteVelSeries.TKMSO2:
                case DorteVelSeries.TKMSO4:
                case DorteVelSeries.TKMSO5:
                case DorteVelSeries.TKMSO6:
                    driver = new TkMso456Driver();
                    break;
                default:
                    driver = null;
                    break;
            }

            //validate the instrument configuration with an instance of the class
            //and call the instance initialization function on the driver
            //any class that derives from DorteVelDriver needs to be added to the line above,
            //and implement the pertinent interface using the InitializeInstance method
            if (driver != null)
                driver.InitializeInstance(vi, dID);

            //set the default timeout so that other communications will give us the impression of being fast.
            vi.TimeoutMilliseconds = 3000;

            // The session keeps the 3000 ms timeout from here on, also when null is returned.
            return (driver);
        }

        /// <summary>
        /// An internal method used to initialize the instance using the client supplied VISA session.
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="id">The identification of the instrument</param>
        protected virtual void InitializeInstance(IMessageBasedSession vi, DorteVelIdentification id)
        {
            // _vi and Identification are set before any command, so an override that calls this
            // first can use both.
            _vi = vi;
            this.Identification = id;

            // *CLS empties the status registers and the event queue. Later *ESR? checks then see
            // only events raised after this point.
            _vi.FormattedIO.WriteLine("*CLS");
            // HEADER OFF makes replies bare values, which all the parsing here depends on. VERBOSE
            // OFF gives the short keywords matched in the Mode getter, such as "SAM" and "PEAK".
            _vi.FormattedIO.WriteLine(":HEADER OFF;:VERBOSE OFF;");

            // Set only after both commands went out. An exception from either leaves the instance
            // uninitialized.
            _initialized = true;
        }

        /// <summary>
        /// aborts an asyncronous operation - not available on all instruments
        /// </summary>
        /// <param name="ar">The asynchronous result.  This will be AsyncResult returned 
        /// by each of the Begin Methods.</param>
        protected void baseAbortAsyncOperation(IAsyncResult ar)
        {
            // The cast requires the IAsyncResult returned by a delegate's BeginInvoke. Any other
            // implementation throws InvalidCastException.
            AsyncResult asyncResult = (AsyncResult)ar;
            if (asyncResult.AsyncDelegate is DorteVelDriver.FetchHardCopyCaller)
            {
                // For a hard copy only a flag is set. The transfer runs to its end, and
                // baseFetchHardCopyAsync reports the cancellation afterwards.
                _abortHardCopy = true;
            }
            else if (asyncResult.AsyncDelegate is DorteVelDriver.FetchAnalogWaveformCaller)
            {
                // Waveform, fast frame and digital fetches also raise the block-read cancel flag,
                // so the running read stops after its current chunk.
                _abortFetchAnalogWaveform = true;
                CancelReadBinaryBlock();
            }
            else if (asyncResult.AsyncDelegate is DorteVelDriver.FetchFastFrameSetCaller)
            {
                _abortFetchFastFrameSet = true;
                CancelReadBinaryBlock();
            }
            else if (asyncResult.AsyncDelegate is DorteVelDriver.FetchDigitalWaveformsCaller)
            {
                _abortFetchDigitalWaveforms = true;
                CancelReadBinaryBlock();
            }
            else
            {
                // The measurement data delegate and any other delegate end here.
                throw new System.ArgumentException("The AsyncResult provided is not supported by this method.");
            }

        }

        /// <summary>
        /// A base function that all series drivers should call to configure the 
        /// output waveform's parameter. this function must be called before querying
        /// output waveform horiziontal or vertical data, as well as before fetching curve data.
        /// </summary>
        /// <param name="dataSource">The waveform to prepare.</param>
        protected virtual void SelectOutputWaveformDataSource(string dataSource)
        {
            // Must precede the WFMO queries and CURVE?, which all report on the selected source.
            _vi.FormattedIO.WriteLine("DATA:SOUR " + dataSource);
        }

        /// <summary>
        /// A generic query to get the instrument's horizontal scale and channel setup.
        /// </summary>
        /// <returns>A filled out HorizontalScale object</returns> 
        protected virtual HorizontalScaling QueryOutputWaveformHorizontalScaling(WaveformType wfmType)
        {
            // Every query is written and its reply read before the next one is sent. A reply that
            // fails to parse leaves its value at 0.
            double xinc;
            double xzero;
            double hdelay;
            double hposition;
            string xunits;
            long pt_off;
            // -1 marks the record length as not yet read.
            long nr_p = -1;


            //determine the size of data transfer, which is what this calculates.
            _vi.FormattedIO.WriteLine(":DAT:STAR 1;STOP 2e9;");

            // The data range was widened to the full record just above, so NR_P reports the whole
            // record and not an earlier sub-range.
            switch (wfmType)
            {
                //analog waveforms and the defaults query the record length
                case WaveformType.Analog:
                default:
                    //use the series to determine what the exact format for obtaining the record length is.
                    switch (Identification.Series)
                    {
                        //the instruments of these series do not support this query this way,
                        //therefore this method is overriden in the derived class and the
                        //virtual call hands the query over to it.
                        case DorteVelSeries.TK2XX1K2K:
                        case DorteVelSeries.TKDPOMSO2K:
                            return QueryOutputWaveformHorizontalScaling(WaveformType.Analog);
                        //everything else queries the record length.
                        default:
                            _vi.FormattedIO.WriteLine("WFMO:NR_P?");
                            break;

                    }
                    break;
                //for digitals the strategy is different - you have to set the record length 
                //by number of points differently
                case WaveformType.Digital:
                    _vi.FormattedIO.WriteLine("WFMO:NR_P?");
                    break;
                //for rf, the strategy is also different 
                case WaveformType.RF_Vs_Time:
                    _vi.FormattedIO.WriteLine("WFMO:NR_P?");
                    break;
            }

            if (nr_p == -1)
            {
                long.TryParse(_vi.FormattedIO.ReadString(), out nr_p);
            }

            _vi.FormattedIO.WriteLine("HOR:DEL:TIM?");
            // All numeric replies here are parsed with the NumberStyles and FormatProvider from
            // DorteVelDriverSupport, so the host culture does not change how they are read.
            double.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out hdelay);

            _vi.FormattedIO.WriteLine("HOR:POS?");
            double.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out hposition);

            _vi.FormattedIO.WriteLine("WFMO:XINcr?");
            double.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out xinc);

            _vi.FormattedIO.WriteLine("WFMO:XZEro?");
            double.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out xzero);

            _vi.FormattedIO.WriteLine("WFMO:XUNit?");
            xunits = _vi.FormattedIO.ReadString().Trim();

            _vi.FormattedIO.WriteLine("WFMO:PT_OFF?");
            long.TryParse(_vi.FormattedIO.ReadString(), out pt_off);

            // The argument order is xinc, xzero, units, pt_off, position, delay, points. For
            // example, 10000 points at an xinc of 4e-10 s span 4 microseconds.
            return new HorizontalScaling(xinc, xzero, xunits, pt_off, hposition, hdelay, nr_p);
        }

        /// <summary>
        /// A generic query to get the instrument's vertical scale and channel setup
        /// </summary>
        /// <returns>A filled out VerticalScale object</returns>
        protected virtual VerticalScale QueryOutputWaveformVerticalScaling(string dataSource)
        {
            // store ymult, yzero, yoffset and yunits to nomalize data later
            _vi.FormattedIO.WriteLine("WFMO:PT_F?");
            // The point format is read first and passed through unchanged.
            string fmt = _vi.FormattedIO.ReadString().Trim();

            _vi.FormattedIO.WriteLine("WFMO:YMUlt?");
            string yunit;
            float ymult;
            // These three factors are what curveQuery and bufferedCurveQuery apply: volts = (raw -
            // YOFf) * YMUlt + YZEro.
            float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out ymult);

            _vi.FormattedIO.WriteLine("WFMO:YZEro?");
            float yzero;
            float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yzero);

            _vi.FormattedIO.WriteLine("WFMO:YOFf?");
            float yoff;
            float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yoff);

            _vi.FormattedIO.WriteLine("WFMO:YUNit?");
            yunit = _vi.FormattedIO.ReadString();

            float vscale;
            float vpos;
            float voffset;

            // The source type is chosen by substring, ignoring case. Names containing "math" or
            // "ref" use the VERT commands. Names containing "rf" get the "RF:" prefix. Everything
            // else uses the channel commands.
            if (dataSource.ToLower().Contains("math") || dataSource.ToLower().Contains("ref"))
            {
                _vi.FormattedIO.WriteLine(dataSource + ":VERT:POS?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vpos);

                _vi.FormattedIO.WriteLine(dataSource + ":VERT:SCA?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vscale);

                // No offset is queried for math and reference sources, so 0 is stored.
                voffset = 0.0f;
            }
            else if (dataSource.ToLower().Contains("rf"))
            {
                _vi.FormattedIO.WriteLine("RF:" + dataSource + ":VERT:POS?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vpos);

                _vi.FormattedIO.WriteLine("RF:" + dataSource + ":VERT:SCA?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vscale);

                voffset = 0.0f;
            }
            else
            {
                _vi.FormattedIO.WriteLine(dataSource + ":POS?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vpos);

                _vi.FormattedIO.WriteLine(dataSource + ":SCA?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vscale);

                _vi.FormattedIO.WriteLine(dataSource + ":OFFS?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out voffset);
            }

            // yunit is stored as read, without trimming.
            return new VerticalScale(fmt, ymult, yzero, yoff, yunit, vscale, vpos, voffset);
        }

        /*******************************************************************************************/

        #region readBinaryBlock

        /// <summary>
        /// A method used to call before another thread calls CancelReadBinaryBlock
        /// </summary>
        protected void InitializeReadBinaryBlock()
        {
            // Must run before the read starts. Otherwise a cancel left over from an earlier
            // operation aborts the new read at its first chunk.
            _cancelReadBinaryBlock = false;
        }


        /// <summary>
        /// A method used to asyncronously cancel exaction of a blocking read operation
        /// </summary>
        /// <remarks>
        /// This can only be called from a different thread of execution than the one calling one of the 
        /// syncronous ReadBinaryBlock_... methods.  Calling from the same thread defeats the purpose of this
        /// method since the thread is already blocked.
        /// </remarks>
        protected void CancelReadBinaryBlock()
        {
            // Only sets the volatile flag, which the reading thread sees at its next check. The
            // blocked read itself is not interrupted.
            _cancelReadBinaryBlock = true;
        }

        /// <summary>
        /// returns a value indicating that calling CancelReadBinaryBlock was called
        /// </summary>
        /// <returns>True if CancelReadBinaryBlock was called</returns>
        protected bool ReadBinaryBlockCanceled()
        {
            return (_cancelReadBinaryBlock);
        }

        /// <summary>
        /// if we were canceled, throw an OperationCanceledException
        /// </summary>
        protected void checkReadBinaryBlockCanceled()
        {
            if (_cancelReadBinaryBlock == true)
            {
                // The exception leaves the unread remainder of the block on the session.
                throw new System.OperationCanceledException();
            }
        }

        /// <summary>
        /// Reads a binary block header, and outs the number of bytes left to read, as well as the header.
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="bytesLeftToRead"></param>
        /// <returns></returns>
        private string ReadBinaryBlockHeader(IMessageBasedSession vi, out long bytesLeftToRead)
        {
            // reads the number of bytes from the binary block header

            //read the # character
            string binBlockHeader = vi.RawIO.ReadString(2);

            //get the count of digits after the #
            int digitCount = System.Convert.ToInt32(binBlockHeader.TrimStart(new char[] { '#' }), 16);

            //read the digits and then convert them to a long
            string valStr = vi.RawIO.ReadString(digitCount);
            // Example: the header "#41000" gives binBlockHeader "#4" and a digit count of 4,
            // parsed as hex so 'A' to 'F' would mean 10 to 15. It also gives valStr "1000" and
            // 1000 bytes to read. The session is left at the first data byte.
            bytesLeftToRead = System.Convert.ToInt64(valStr);

            //return the recevived terminated string for diagnostic purposes
            return (binBlockHeader + valStr);
        }

        /// <summary>
        /// Reads a binary block of sbytes and returns a buffer containing them.
        /// </summary>
        /// <param name="readBufferSize">The size to put in the read buffer</param>
        /// <returns>a reference to the data buffer</returns>
        protected sbyte[] ReadBinaryBlockSByte(int readBufferSize = 131072)
        {
            // Reads one definite-length block from _vi. The session must be positioned at its '#'.
            ReadStatus readStatus;

            //a place to store data as it's read
            byte[] dataBuffer = new byte[readBufferSize];

            //read the header - dataLength* will contain 
            //the amount of data that needs to be read from the instrument
            long dataLengthLeftToRead;
            // Only the length is used; the header text is dropped.
            ReadBinaryBlockHeader(_vi, out dataLengthLeftToRead);

            //a place to store the original data length so we can compute the percentage complete later
            long originalDataLength = dataLengthLeftToRead;

            //create a buffer to store the data we are reading
            long read;
            // The result array is sized from the header in one step, so a header announcing N
            // bytes allocates N bytes up front.
            sbyte[] rawData = new sbyte[dataLengthLeftToRead];

            //keep track of the number of bytes read
            long rawDataCount = 0;

            //setup the buffer used for reading - if the data is less than readBufferSize, then just read that amoutn
            long bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

            //ok, let's start reading data
            while (dataLengthLeftToRead > 0)
            {
                // A read may return fewer bytes than asked for. The loop continues until the
                // announced length has arrived.
                _vi.RawIO.Read(dataBuffer, 0, bytesToRead, out read, out readStatus);

                //copy the data just read to the rawDataBuffer
                Buffer.BlockCopy(dataBuffer, 0, rawData, (int)rawDataCount, (int)read);

                //update all of our counters and buffers
                rawDataCount += read;
                dataLengthLeftToRead -= read;
                bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

                // Example: with 250000 bytes in total and a first read of 131072 bytes, progress
                // is 131072 * 100 / 250000 = 52. The loop body runs only when the length is above
                // zero, so this cannot divide by zero.
                this.OnDataTransferProgress(new DataTransferProgressEventArgs((int)(rawDataCount * 100 / originalDataLength)));
                
                // Cancellation is checked after each chunk. A cancel set between chunks ends the
                // read with OperationCanceledException and leaves the rest of the block unread on
                // the session.
                checkReadBinaryBlockCanceled();
            }

            // The terminator after the block is not consumed here; the caller reads it.
            return (rawData);
        }

        /// <summary>
        /// Reads a binary block of bytes and returns a buffer containing them.
        /// </summary>
        /// <param name="readBufferSize">The size to put in the read buffer</param>
        /// <returns>a reference to the data buffer</returns>

        protected byte[] ReadBinaryBlockByte(int readBufferSize)
        {
            // Same protocol as ReadBinaryBlockSByte, but the buffer size has no default and the
            // bytes are kept unsigned.
            ReadStatus readStatus;

            //a place to store data as it's read
            byte[] dataBuffer = new byte[readBufferSize];

            //read the header - dataLength* will contain 
            //the amount of data that needs to be read from the instrument
            long dataLengthLeftToRead;
            ReadBinaryBlockHeader(_vi, out dataLengthLeftToRead);

            //a place to store the original data length so we can compute the percentage complete later
            long originalDataLength = dataLengthLeftToRead;

            //create a buffer to store the data we are reading
            long read;
            byte[] rawData = new byte[dataLengthLeftToRead];

            //keep track of the number of bytes read
            long rawDataCount = 0;

            //setup the buffer used for reading - if the data is less than readBufferSize, then just read that amoutn
            long bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

            //ok, let's start reading data
            while (dataLengthLeftToRead > 0)
            {
                _vi.RawIO.Read(dataBuffer, 0, bytesToRead, out read, out readStatus);

                //copy the data just read to the rawDataBuffer
                Buffer.BlockCopy(dataBuffer, 0, rawData, (int)rawDataCount, (int)read);

                //update all of our counters and buffers
                rawDataCount += read;
                dataLengthLeftToRead -= read;
                bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

                // Progress is bytes received over the announced total, as in ReadBinaryBlockSByte.
                this.OnDataTransferProgress(new DataTransferProgressEventArgs((int)(rawDataCount * 100 / originalDataLength)));
                checkReadBinaryBlockCanceled();
            }

            return (rawData);
        }

        /// <summary>
        /// Reads a binary block of 16 bit unsigned integer values and returns them in an array.
        /// </summary>
        /// <param name="readBufferSize">The size to put in the read buffer, must be an even multiple
        /// of 2</param>
        /// <returns>a reference to the data buffer</returns>
        protected UInt16[] ReadBinaryBlockUInt16(int readBufferSize)
        {
            //a place to store data as it's read
            long read, totalDataLengthLeftToRead, dataLengthLeftToRead, bytesToRead;
            // offset counts decoded samples and indexes rawData.
            long offset = 0;

            //read the header - dataLength* will contain 
            //the amount of data that needs to be read from the instrument
            ReadBinaryBlockHeader(_vi, out totalDataLengthLeftToRead);

            dataLengthLeftToRead = totalDataLengthLeftToRead;
            
            //adjust the bufferSize to an even multiple of sizeof(ushort)
            //so we can easily do the copy
            readBufferSize -= readBufferSize % sizeof(UInt16);

            //create a buffer to store the data as it comes our.  
            //createa an out buffer large enough to hold the conversion
            //set the amount to read back to the min of what's left to read and the buffer
            //and then allocate the buffer
            ReadStatus readStatus;
            // readBufferSize was rounded down to a multiple of the sample size just above, so
            // every chunk asked for ends on a sample boundary. For example, 131073 becomes 131072.
            byte[] dataBuffer = new byte[readBufferSize];
            bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);
            // The element count is the byte count divided by the sample size, so a 1000-byte block
            // gives 500 values.
            UInt16[] rawData = new UInt16[totalDataLengthLeftToRead / sizeof(UInt16)];
            while (dataLengthLeftToRead > 0)
            {

                _vi.RawIO.Read(dataBuffer, 0, bytesToRead, out read, out readStatus);
                // Each chunk is decoded as it arrives. This assumes read holds a whole number of
                // samples.
                for (int i = 0; i < read; i += sizeof(UInt16))
                {
                    rawData[offset] = BitConverter.ToUInt16(dataBuffer, i);
                    ++offset;

                }
                dataLengthLeftToRead -= read;
                bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

                // Progress is derived from what remains. Example: 1000 bytes in total with 400
                // left gives 100 - 40 = 60.
                this.OnDataTransferProgress(new DataTransferProgressEventArgs((int)(100 - (dataLengthLeftToRead * 100 / totalDataLengthLeftToRead))));
                checkReadBinaryBlockCanceled();
            }

            return (rawData);
        }

        /// <summary>
        /// Reads a binary block of 16 bit signed integer values and returns them in an array.
        /// </summary>
        /// <param name="readBufferSize">The size to put in the read buffer, must be an even multiple
        /// of 2</param>
        /// <returns>a reference to the data buffer</returns>
        protected Int16[] ReadBinaryBlockInt16(int readBufferSize = 131072)
        {
            //a place to store data as it's read
            long read, totalDataLengthLeftToRead, dataLengthLeftToRead, bytesToRead;
            // Same steps as ReadBinaryBlockUInt16 with signed 16-bit samples. curveQuery uses this
            // decoder for width 2.
            long offset = 0;

            //read the header - dataLength* will contain 
            //the amount of data that needs to be read from the instrument
            ReadBinaryBlockHeader(_vi, out totalDataLengthLeftToRead);

            dataLengthLeftToRead = totalDataLengthLeftToRead;
            
            //adjust the bufferSize to an even multiple of sizeof(ushort)
            //so we can easily do the copy
            readBufferSize -= readBufferSize % sizeof(Int16);

            //create a buffer to store the data as it comes our.  
            //createa an out buffer large enough to hold the conversion
            //set the amount to read back to the min of what's left to read and the buffer
            //and then allocate the buffer
            ReadStatus readStatus;
            byte[] dataBuffer = new byte[readBufferSize];
            bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);
            // A 1000-byte block gives 500 signed values.
            Int16[] rawData = new Int16[totalDataLengthLeftToRead / sizeof(Int16)];
            while (dataLengthLeftToRead > 0)
            {

                _vi.RawIO.Read(dataBuffer, 0, bytesToRead, out read, out readStatus);
                for (int i = 0; i < read; i += sizeof(Int16))
                {
                    rawData[offset] = BitConverter.ToInt16(dataBuffer, i);
                    ++offset;

                }
                dataLengthLeftToRead -= read;
                bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

                this.OnDataTransferProgress(new DataTransferProgressEventArgs((int)(100 - (dataLengthLeftToRead * 100 / totalDataLengthLeftToRead))));
                checkReadBinaryBlockCanceled();
            }

            return (rawData);
        }

        /// <summary>
        /// Reads a binary block of 32 bit unsigned integer values and returns them in an array.
        /// </summary>
        /// <param name="readBufferSize">The size to put in the read buffer, must be an even multiple
        /// of 4</param>
        /// <returns>a reference to the data buffer</returns>
        protected UInt32[] ReadBinaryBlockUInt32(int readBufferSize = 131072)
        {
            //a place to store data as it's read
            long read, totalDataLengthLeftToRead, dataLengthLeftToRead, bytesToRead;
            long offset = 0;

            //read the header - dataLength* will contain 
            //the amount of data that needs to be read from the instrument
            ReadBinaryBlockHeader(_vi, out totalDataLengthLeftToRead);

            dataLengthLeftToRead = totalDataLengthLeftToRead;
            
            //adjust the bufferSize to an even multiple of sizeof(ushort)
            //so we can easily do the copy
            readBufferSize -= readBufferSize % sizeof(UInt32);

            //create a buffer to store the data as it comes our.  
            //createa an out buffer large enough to hold the conversion
            //set the amount to read back to the min of what's left to read and the buffer
            //and then allocate the buffer
            ReadStatus readStatus;
            byte[] dataBuffer = new byte[readBufferSize];
            bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);
            // Four bytes per value, so a 1000-byte block gives 250 values.
            UInt32[] rawData = new UInt32[totalDataLengthLeftToRead / sizeof(UInt32)];
            while (dataLengthLeftToRead > 0)
            {

                _vi.RawIO.Read(dataBuffer, 0, bytesToRead, out read, out readStatus);
                for (int i = 0; i < read; i += sizeof(UInt32))
                {
                    rawData[offset] = BitConverter.ToUInt32(dataBuffer, i);
                    ++offset;

                }
                dataLengthLeftToRead -= read;
                bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

                OnDataTransferProgress(new DataTransferProgressEventArgs((int)(100 - (dataLengthLeftToRead * 100 / totalDataLengthLeftToRead))));
                checkReadBinaryBlockCanceled();
            }

            return (rawData);
        }

        /// <summary>
        /// Reads a binary block of 32 bit signed integer values and returns them in an array.
        /// </summary>
        /// <param name="readBufferSize">The size to put in the read buffer, must be an even multiple
        /// of 4</param>
        /// <returns>a reference to the data buffer</returns>
        protected Int32[] ReadBinaryBlockInt32(int readBufferSize)
        {
            //a place to store data as it's read
            long read, totalDataLengthLeftToRead, dataLengthLeftToRead, bytesToRead;
            long offset = 0;

            //read the header - dataLength* will contain 
            //the amount of data that needs to be read from the instrument
            ReadBinaryBlockHeader(_vi, out totalDataLengthLeftToRead);

            dataLengthLeftToRead = totalDataLengthLeftToRead;

            //adjust the bufferSize to an even multiple of sizeof(ushort)
            //so we can easily do the copy
            readBufferSize -= readBufferSize % sizeof(Int32);

            //create a buffer to store the data as it comes our.  
            //createa an out buffer large enough to hold the conversion
            //set the amount to read back to the min of what's left to read and the buffer
            //and then allocate the buffer
            ReadStatus readStatus;
            byte[] dataBuffer = new byte[readBufferSize];
            bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);
            // Four bytes per value, decoded as signed integers in host byte order.
            Int32[] rawData = new Int32[totalDataLengthLeftToRead / sizeof(Int32)];
            while (dataLengthLeftToRead > 0)
            {

                _vi.RawIO.Read(dataBuffer, 0, bytesToRead, out read, out readStatus);
                for (int i = 0; i < read; i += sizeof(Int32))
                {
                    rawData[offset] = BitConverter.ToInt32(dataBuffer, i);
                    ++offset;

                }
                dataLengthLeftToRead -= read;
                bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

                this.OnDataTransferProgress(new DataTransferProgressEventArgs((int)(100 - (dataLengthLeftToRead * 100 / totalDataLengthLeftToRead))));
                checkReadBinaryBlockCanceled();
            }
            
            return (rawData);
        }


        /// <summary>
        /// Reads a binary block of single values and returns them in an array.
        /// </summary>
        /// <param name="readBufferSize">The size to put in the read buffer, must be an even multiple
        /// of 4</param>
        /// <returns>a reference to the data buffer</returns>
        protected Single[] ReadBinaryBlockSingle(int readBufferSize)
        {
            //a place to store data as it's read
            long read, totalDataLengthLeftToRead, dataLengthLeftToRead, bytesToRead;
            long offset = 0;

            //read the header - dataLength* will contain 
            //the amount of data that needs to be read from the instrument
            ReadBinaryBlockHeader(_vi, out totalDataLengthLeftToRead);

            dataLengthLeftToRead = totalDataLengthLeftToRead;
            
            //adjust the bufferSize to an even multiple of sizeof(Single)
            //so we can easily do the copy
            readBufferSize -= readBufferSize % sizeof(Single);

            //create a buffer to store the data as it comes our.  
            //createa an out buffer large enough to hold the conversion
            //set the amount to read back to the min of what's left to read and the buffer
            //and then allocate the buffer
            ReadStatus readStatus;
            byte[] dataBuffer = new byte[readBufferSize];
            bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);
            // curveQuery uses this decoder for width 4. A 1000-byte block gives 250 values.
            Single[] rawData = new Single[totalDataLengthLeftToRead / sizeof(Single)];
            while (dataLengthLeftToRead > 0)
            {

                _vi.RawIO.Read(dataBuffer, 0, bytesToRead, out read, out readStatus);
                for (int i = 0; i < read; i += sizeof(Single))
                {
                    rawData[offset] = BitConverter.ToSingle(dataBuffer, i);
                    ++offset;

                }
                dataLengthLeftToRead -= read;
                bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

                this.OnDataTransferProgress(new DataTransferProgressEventArgs((int)(100 - (dataLengthLeftToRead * 100 / totalDataLengthLeftToRead))));
                checkReadBinaryBlockCanceled();
            }

            return (rawData);
        }

        /// <summary>
        /// Reads a binary block of double values and returns them in an array.
        /// </summary>
        /// <param name="readBufferSize">The size to put in the read buffer, must be an even multiple
        /// of 8</param>
        /// <returns>a reference to the data buffer</returns>
        protected Double[] ReadBinaryBlockDouble(int readBufferSize)
        {
            //a place to store data as it's read
            long read, totalDataLengthLeftToRead, dataLengthLeftToRead, bytesToRead;
            long offset = 0;

            //read the header - dataLength* will contain 
            //the amount of data that needs to be read from the instrument
            ReadBinaryBlockHeader(_vi, out totalDataLengthLeftToRead);

            dataLengthLeftToRead = totalDataLengthLeftToRead;

            //adjust the bufferSize to an even multiple of sizeof(Double)
            //so we can easily do the copy
            readBufferSize -= readBufferSize % sizeof(Double);

            //create a buffer to store the data as it comes our.  
            //createa an out buffer large enough to hold the conversion
            //set the amount to read back to the min of what's left to read and the buffer
            //and then allocate the buffer
            ReadStatus readStatus;
            byte[] dataBuffer = new byte[readBufferSize];
            bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);
            // curveQuery uses this decoder for width 8. A 1000-byte block gives 125 values.
            Double[] rawData = new Double[totalDataLengthLeftToRead / sizeof(Double)];
            while (dataLengthLeftToRead > 0)
            {

                _vi.RawIO.Read(dataBuffer, 0, bytesToRead, out read, out readStatus);
                for (int i = 0; i < read; i += sizeof(Double))
                {
                    rawData[offset] = BitConverter.ToDouble(dataBuffer, i);
                    ++offset;

                }
                dataLengthLeftToRead -= read;
                bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

                this.OnDataTransferProgress(new DataTransferProgressEventArgs((int)(100 - (dataLengthLeftToRead * 100 / totalDataLengthLeftToRead))));
                checkReadBinaryBlockCanceled();
                
            }
            
            return (rawData);
        }

        /// <summary>
        /// Reads a binary block and puts it in the passed stream instance
        /// </summary>
        /// <param name="vi">The MessageBased object to use</param>
        /// <param name="iostream">The stream to write data read from the instrument to</param>
        /// <param name="readBufferSize">The length of the buffer</param>
        protected void ReadBinaryBlockToStream(
            IMessageBasedSession vi,
            System.IO.Stream iostream,
            int readBufferSize)
        {

            // A null stream is rejected before anything is read, so the reply is still waiting on
            // the session.
            if (iostream == null)
                throw new System.NullReferenceException("iostream is null.");

            //a place to store data as it's read
            ReadStatus readStatus;
            // The stream must support seeking, because writing starts at position 0 and overwrites
            // any existing content from there.
            byte[] dataBuffer = new byte[readBufferSize];

            //read the header - dataLength* will contain 
            //the amount of data that needs to be read from the instrument
            long totalDataLengthLeftToRead, dataLengthLeftToRead;
            // Reads through the passed session rather than _vi. Progress events and the cancel
            // flag still belong to this instance.
            ReadBinaryBlockHeader(vi, out totalDataLengthLeftToRead);

            //set the dataLengthLeftToRead because we'll need that value to come back
            //so do it before we read
            dataLengthLeftToRead = totalDataLengthLeftToRead;

            //amount read so far
            long read;

            //keep track of the number of bytes read
            long rawDataCount = 0;

            //setup the buffer used for reading - if the data is less than readBufferSize, then just read that amoutn
            long bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

            //go to the beginning of the file
            iostream.Seek(0, System.IO.SeekOrigin.Begin);

            //ok, let's start reading data
            while (dataLengthLeftToRead > 0)
            {
                //read from visa
                vi.RawIO.Read(dataBuffer, 0, bytesToRead, out read, out readStatus);

                iostream.Write(dataBuffer,0,(int)read);
                rawDataCount+= read;
                //update all of our counters and buffers
                dataLengthLeftToRead -= read;
                bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);

                // Example: 65536 bytes written of 262144 gives 25.
                this.OnDataTransferProgress(new DataTransferProgressEventArgs((int)((rawDataCount * 100) / totalDataLengthLeftToRead)));

                // After the loop one more byte, the '\n' ending the reply, is read and dropped so
                // the next query starts clean.
                checkReadBinaryBlockCanceled();

            };

            //read the \n that gets sent because of CURVE? command
            //and then we're done
            vi.RawIO.Read(1);
                
        }

        /// <summary>
        /// Given a width, and a quantity of curve buffers that are expected in return, attempts
        /// to query curve data from the Drivers message based session
        /// </summary>
        /// <param name="dataWidth">1,2,or 4 depending on the DATA:WIDTH of the device</param>
        /// <param name="dataStart">The start point, where points equals WFMO:XZero, and points * WFMO:YMULT to get voltage/division.</param>
        /// <param name="dataStop">The stop point, where points equals WFMO:XZero, and points * WFMO:YMULT to get voltage/division</param>
        /// <param name="readBufferSize">The size to create the read buffer at.  We recommend values less than 200K bytes.</param>
        /// <param name="numWfmsExpected">The number of wavefroms expected</param>
        /// <returns>A generic list of single arrays.</returns>
        protected List<float[]> curveQuery(int dataWidth, int dataStart, int dataStop, YScalingFactors yScaling, int readBufferSize, int numWfmsExpected = 1)
        {

            // numWfmsExpected only presizes the list. The number of curves returned follows the
            // blocks actually present in the reply.
            List<float[]> voltageBuffer = new List<float[]>(numWfmsExpected);

            // make sure the instrument is ready with data
            _vi.FormattedIO.WriteLine(String.Format(":DATA:START {0};STOP {1};", dataStart, dataStop));
            // Samples are requested least-significant byte first, which BitConverter matches on
            // little-endian hosts.
            _vi.FormattedIO.WriteLine("WFMO:BYT_O LSB");
            // The CURVE? reply holds one binary block per source, blocks separated by ';', with
            // '\n' at the end.
            _vi.FormattedIO.WriteLine("CURVE?");

            //try to read the curve, but if an IOTimeoutException occurs, send a newline
            //out of the MAV (so control can return back to us) 
            //and call clear just to make sure we'll be ok..
            try
            {
                float[] currentVoltageBuffer = null;
                do
                {

                    switch (dataWidth)
                    {
                        case 1:
                        // dataWidth values other than 2, 4 and 8 are read as 1-byte samples.
                        default:
                            sbyte[] rawData_1 = ReadBinaryBlockSByte(readBufferSize);
                            if (rawData_1 == null) return (voltageBuffer);

                            currentVoltageBuffer = new float[rawData_1.Length];

                            for (int k = 0; k < rawData_1.Length; k++)
                            {
                                // A raw sample becomes volts as (raw - yoff) * ymult + yzero.
                                // Example: raw 100, yoff 20, ymult 0.004 and yzero 0.1 give 80 *
                                // 0.004 + 0.1 = 0.42.
                                currentVoltageBuffer[k] = ((float)(rawData_1[k] - yScaling.yoff) * yScaling.ymult) + yScaling.yzero;

                            }

                            break;
                        case 2:
                            Int16[] rawData_2 = ReadBinaryBlockInt16(readBufferSize);
                            if (rawData_2 == null) return (voltageBuffer);

                            currentVoltageBuffer = new float[rawData_2.Length];

                            for (int k = 0; k < rawData_2.Length; k++)
                            {
                                currentVoltageBuffer[k] = ((float)(rawData_2[k] - yScaling.yoff) * yScaling.ymult) + yScaling.yzero;
                            }

                            break;

                        case 4:
                            float[] rawData_4 = ReadBinaryBlockSingle(readBufferSize);
                            if (rawData_4 == null) return (voltageBuffer);
                            // 4-byte samples are kept as read; the yScaling factors are not
                            // applied to them.
                            currentVoltageBuffer = rawData_4;
                            break;
                        case 8:
                            double[] rawData_8 = ReadBinaryBlockDouble(readBufferSize);
                            if (rawData_8 == null) return (voltageBuffer);

                            currentVoltageBuffer = new float[rawData_8.Length];

                            // convert to volts and time - for CSV
                            for (int k = 0; k < rawData_8.Length; k++)
                            {
                                // 8-byte samples are narrowed to float before scaling, so only
                                // about 7 significant digits remain.
                                currentVoltageBuffer[k] = (((float)rawData_8[k] - yScaling.yoff) * yScaling.ymult) + yScaling.yzero;
                            }
                            break;
                    }
                       
                    voltageBuffer.Add(currentVoltageBuffer);

                    // Make sure expected data is present
                    byte[] endCharacters = _vi.RawIO.Read(1);
                    // After each block, the next byte tells what follows. ';' means another block,
                    // '\n' means the end of the reply, and anything else throws.
                    if (endCharacters[0] == (byte)';')
                    {
                        //we have more data to come, our read's weren't big enough, 
                        //read it all! 
                        continue;
                    }
                    else if (endCharacters[0] == (byte)'\n')
                    {
                        // Line feed, End of data
                        break;
                    }
                    else
                    {
                        //This should never happen - terminator is \n in MAV queue
                        throw new System.Exception("Curve buffer terminated with unexpected value: 0x" + endCharacters[0].ToString("X"));
                    }
                 
                 
                } while (true);



            }
            catch (IOTimeoutException)
            {
                //send a newline out the MAV queue immediately
                _vi.FormattedIO.WriteLine();
                // The newline and clear take the instrument out of its pending transfer so the
                // session can be used again. The timeout itself still reaches the caller.
                ClearInterface();
                //pass the timeout on so that the client code is notified.
                throw;
            }
            catch (Exception e)
            {
                //send a newline out the MAV queue immediately
                _vi.FormattedIO.WriteLine();
                ClearInterface();
                throw e;
            }

            //let's check for errors
            CheckForInstrumentErrors();

            // Instrument errors are checked only on this path, after the '\n' terminator has been
            // read.
            return (voltageBuffer);
        }


        /// <summary>
        /// Reads the curve data of an already sent CURVE? query from the instrument in buffered chunks
        /// and converts it into volts.  Any number of curves separated by ';' can be processed.
        /// </summary>
        /// <param name="dataWidth">the width of any point in the buffer.  Use 2 byte width for Int16, 4 for Single, 
        /// 8 for Double and 1 for sbyte.</param>
        /// <param name="yScaling">Scaling used for converting values into volts.</param>
        /// <param name="readBufferSize">The size of the read buffer.</param>
        /// <param name="numCurvesExpected">The expected number of curves, used for the progress information.</param>
        /// <returns>A list of floats representing volts</returns>
        protected List<float[]> bufferedCurveQuery(int dataWidth, YScalingFactors yScaling, int readBufferSize, int numCurvesExpected)
        {
            //convert to voltage
            //store all of the scaled data to the voltage buffer

            List<float[]> voltageBuffer = new List<float[]>(numCurvesExpected);
            // curveBuffer is null between a finished curve and the next header.
            float[] curveBuffer = null;
            int curveBufferIndex = 0;
            // The parser is a state machine. BinBlockHeader reads '#', the digit count and the
            // length. CurveData converts samples. Termination expects ';' (another block follows)
            // or '\n' (end of reply). End leaves the loop.
            CurveQueryState state = CurveQueryState.BinBlockHeader;

            // Counts the bytes of the current block that are not yet converted. It must reach 0 at
            // the same moment curveBufferIndex reaches the end of curveBuffer.
            int dataLengthLeftToRead = 0;
            
            // Read from the buffer
            ReadStatus rs;
            long bytesRead = 0;


            // the read position and the end of the valid data in the buffer
            int bufferIndex = 0;
            int bufferEnd = 0;
            int bufferDifference;

            // The buffer has 24 spare bytes past readBufferSize. A refill happens only when at
            // most 24 unparsed bytes remain. Those bytes are moved to the front and the next read
            // of readBufferSize lands right behind them, so the read always fits. 24 bytes also
            // covers the longest block header: '#F' plus fifteen length digits is 17 bytes.
            byte[] buffer = new byte[readBufferSize+24]; //because we're going to look ahead and back 24 bytes max, extend at the end once
            bool lessThanReadBufferSizeBytesRead = false;             

            //set the initial number of bytesRead..
            _vi.RawIO.Read(buffer, bufferEnd, readBufferSize, out bytesRead, out rs);

            bufferEnd = (int)bytesRead;
            //the probable end of read - this is the case when the instrument has no curve to transmit.
            if((int)bytesRead < readBufferSize)
            {
                // The same short-read rule applies to the very first read. A reply smaller than
                // one buffer is parsed entirely from this single read.
                lessThanReadBufferSizeBytesRead = true;
            }

                
            do
            {
                switch (state)
                {
                    case CurveQueryState.BinBlockHeader:

                        // bufferIndex is moved past the header, so it points at the first data
                        // byte of the block.
                        int tmp; readBinaryBlockHeaderFromBuffer(buffer, bufferIndex, out tmp, out dataLengthLeftToRead); bufferIndex = tmp;

                        //allocate the curve array
                        curveBuffer = new float[dataLengthLeftToRead / dataWidth];
                        // The curve holds the block length divided by the sample width. For
                        // example, a 20000-byte block of width 2 gives 10000 points.
                        curveBufferIndex = 0;
                        state = CurveQueryState.CurveData;

                        break;
                    case CurveQueryState.CurveData:
                        //convert data from byte buffer to voltage buffer
                        bufferDifference = bufferEnd - bufferIndex;
                        // byteFinalIdx stops the conversion at the end of the current block. If
                        // the block runs past the buffered data, it stops at the last whole sample
                        // instead. Example: bufferIndex 0, bufferEnd 1001, width 2, 5000 bytes
                        // left in the block gives 1001 - 1001 % 2 = 1000. So 500 points are
                        // converted and the odd byte waits for the next refill.
                        int byteFinalIdx = 
                            (dataLengthLeftToRead <= bufferDifference) ? 
                            bufferIndex + dataLengthLeftToRead :
                            bufferEnd - (bufferDifference % dataWidth);

                        //we are a little more efficient here - we've split width 1 of out
                        //the flow control so that 2, 4, and 8 don't suffer a penalty per point read 
                        //to ensure that all the data is parsed into points correctly.
                        switch (dataWidth)
                        {
                            case 1:
                            default:
                                // Widths other than 2, 4 and 8 take this path. They read one
                                // signed byte at each step of dataWidth.
                                for (; bufferIndex < byteFinalIdx; bufferIndex += dataWidth)
                                {

                                    // The byte is reinterpreted as signed, so 0xFF becomes -1
                                    // before scaling.
                                    sbyte res = (sbyte)buffer[bufferIndex];
                                    curveBuffer[curveBufferIndex] = ((float)(res - yScaling.yoff) * yScaling.ymult) + yScaling.yzero;
                                    curveBufferIndex++;
                                    dataLengthLeftToRead -= dataWidth;
                                }
                                break;
                            case 2:
                                for (; bufferIndex < byteFinalIdx; bufferIndex += dataWidth)
                                {
                                    // BitConverter reads in the host's byte order. The
                                    // least-significant-byte-first order requested before CURVE?
                                    // matches it on little-endian hosts.
                                    Int16 res = BitConverter.ToInt16(buffer, bufferIndex);
                                    curveBuffer[curveBufferIndex] = ((float)(res - yScaling.yoff) * yScaling.ymult) + yScaling.yzero;
                                    curveBufferIndex++;
                                    dataLengthLeftToRead -= dataWidth;
                                }
                                break;
                            case 4:
                                for (; bufferIndex < byteFinalIdx; bufferIndex += dataWidth)
                                {
                                    Single res = BitConverter.ToSingle(buffer, bufferIndex);
                                    // Floating-point samples are stored as they arrive, without
                                    // the yScaling factors.
                                    curveBuffer[curveBufferIndex] = res;
                                    curveBufferIndex++;
                                    dataLengthLeftToRead -= dataWidth;
                                }
                                break;
                            case 8:
                                for (; bufferIndex < byteFinalIdx; bufferIndex += dataWidth)
                                {
                                    double res = BitConverter.ToDouble(buffer, bufferIndex);
                                    curveBuffer[curveBufferIndex] = (float)res;
                                    curveBufferIndex++;
                                    dataLengthLeftToRead -= dataWidth;
                                }
                                break;
                        }


                        // A curve is finished only when the point count and the byte count end
                        // together. If one ends without the other, an exception is thrown below.
                        if (curveBufferIndex == curveBuffer.Length && dataLengthLeftToRead == 0)
                        {
                            state = CurveQueryState.Termination;
                        }
                        else if ((curveBufferIndex != curveBuffer.Length && dataLengthLeftToRead == 0) ||
                                (curveBufferIndex == curveBuffer.Length && dataLengthLeftToRead != 0))
                        {
                            throw new System.Exception("Number of points and number of bytes left are out of sync.  This should not happen.\r\n\r\nPlease let the developer know exactly how you made this happen.");
                        }
                        break;
                    case CurveQueryState.Termination:
                         
                        //add the completed curve
                        voltageBuffer.Add(curveBuffer);

                        curveBuffer = null;
                        // Progress here counts finished curves, not bytes. With 4 curves expected
                        // it reports 25, 50, 75 and 100.
                        OnDataTransferProgress(new DataTransferProgressEventArgs((int)(((float)voltageBuffer.Count / (float)numCurvesExpected) * 100f)));
                        if (bufferIndex < bufferEnd)
                        {
                            // ';' separates the blocks of several sources in one CURVE? reply, and
                            // '\n' ends the reply. Either way the separator byte is consumed.
                            if ((buffer[bufferIndex] == ';'))
                            {
                                //we have more data available, update state and return to send more data to the client
                                state = CurveQueryState.BinBlockHeader;
                                bufferIndex += 1;
                            }
                            else if ((buffer[bufferIndex] == '\n'))
                            {
                                //we have no more data to read, update the state and return
                                state = CurveQueryState.End;
                                bufferIndex += 1;
                            }

                        }
                        else //no more data in the buffer
                        {
                            // Running out of buffered data right after a curve means the reply
                            // ended without its terminator.
                            state = CurveQueryState.End;
                            throw new Exception("Found improper termination of CURVE? query data.");
                        }
                        break;
                    default:
                        //obvious error.. throw an exception
                        throw new System.Exception("Curve Query State Error");
           

                    // End only breaks out of the switch; the do-while condition then ends the
                    // loop.
                    case CurveQueryState.End:
                        break;
                }


                // Cancellation is checked once per state step. A cancel from another thread
                // therefore stops the parse after the current step with an
                // OperationCanceledException.
                checkReadBinaryBlockCanceled();
                //see if we need to read more data or if the buffer is about to end

                bufferDifference = bufferEnd - bufferIndex;
                //we need to protect against reading too much or not enough data here
                if (bufferDifference <= 24 && lessThanReadBufferSizeBytesRead == false)
                {
                   
                    //use Buffer.BlockCopy to correctly move the buffers
                    Buffer.BlockCopy(buffer, bufferIndex, buffer, 0, bufferDifference);

                    //reset the indexes to what needs to happen for the buffers to sync up
                    bufferIndex = 0;
                    // After the move the leftover bytes start at index 0, so bufferEnd equals
                    // their count. Example: 12 unparsed bytes are copied to positions 0 to 11, and
                    // the next read appends at 12.
                    bufferEnd = bufferDifference;

                    //append the next chunk behind the remaining data
                    _vi.RawIO.Read(buffer, bufferEnd, readBufferSize, out bytesRead, out rs);
                    // bufferEnd always marks one past the last valid byte, so it grows by exactly
                    // what the read returned.
                    bufferEnd += (int)bytesRead;

                    //if lessThanReadBufferSizeBytesRead is set we just recieved a partial buffer
                    if((int)bytesRead < readBufferSize)
                    {
                        // A read that returns fewer than readBufferSize bytes is taken as the last
                        // chunk of the reply. From then on no further reads are made, and
                        // everything still to be parsed must already be in the buffer.
                        lessThanReadBufferSizeBytesRead = true;
                    }
                }
  
            } while (state != CurveQueryState.End);
        
            // Each list entry is one curve, in the order its block arrived.
            return (voltageBuffer);
        }

        /// <summary>
        /// Given a width, and a quantity of curve buffers that are expected in return, attempts
        /// to query curve data from the Drivers message based session
        /// </summary>
        /// <param name="dataWidth">1,2,or 4 depending on the DATA:WIDTH of the device</param>
        /// <param name="dataStart">The start point, where points equals WFMO:XZero, and points * WFMO:YMULT to get voltage/division.</param>
        /// <param name="dataStop">The stop point, where points equals WFMO:XZero, and points * WFMO:YMULT to get voltage/division</param>
        /// <param name="readBufferSize">The size to create the read buffer at.  We recommend values less than 200K bytes.</param>
        /// <param name="numWfmsExpected">The number of wavefroms expected</param>
        /// <returns>A generic list of single arrays.</returns>
        protected List<float[]> fastCurveQuery(int dataWidth, int dataStart, int dataStop, YScalingFactors yScaling, int readBufferSize, int numWfmsExpected = 1)
        {
            // Stays null when the transfer times out.
            List<float[]> voltageBuffer = null;

            // make sure the instrument is ready with data

            _vi.FormattedIO.WriteLine(String.Format(":DATA:START {0};STOP {1};", dataStart, dataStop));
            _vi.FormattedIO.WriteLine("WFMO:BYT_O LSB");
            _vi.FormattedIO.WriteLine("CURVE?");

            //try to read the curve, but if an IOTimeoutException occurs, send a newline
            //out of the MAV (so control can return back to us) 
            //and call clear just to make sure we'll be ok..
            try
            {
                // The whole reply, including every ';'-separated block, is parsed in chunks of
                // readBufferSize. No block needs to fit in a single read.
                voltageBuffer = bufferedCurveQuery(dataWidth, yScaling, readBufferSize, numWfmsExpected);

            }
            catch (IOTimeoutException)
            {
                //send a newline out the MAV queue immediately
                _vi.FormattedIO.WriteLine();
                // Unlike curveQuery, a timeout is not rethrown here. After the clear the method
                // goes on to the error check and then returns null. Only IOTimeoutException is
                // caught; any other exception passes through without a clear.
                ClearInterface();
            }
            
            //let's check for errors
            CheckForInstrumentErrors();

            return (voltageBuffer);
        }

        /// <summary>
        /// Reads a binary block of generic values and returns them in an array.
        /// </summary>
        /// <param name="readBufferSize">The size to put in the read buffer, must be an even multiple
        /// of 8</param>
        /// <returns>a reference to the data buffer</returns>
        protected float[] ReadBinaryBlockOf<T>(int readBufferSize)
        {
            int typeSize;
            Type objectType = typeof(T);
            BinaryDataType objectBinaryType = GetBinaryDataType(objectType);
            // The sample size follows T: 1 for the byte types, and 2, 4 or 8 for the wider ones.
            if (objectType.Equals(typeof(byte)) || objectType.Equals(typeof(sbyte)))
            {
                typeSize = 1;
            }
            else if (objectType.Equals(typeof(UInt16)) || objectType.Equals(typeof(Int16)))
            {
                typeSize = 2;
            }
            else if (objectType.Equals(typeof(UInt32)) || objectType.Equals(typeof(Int32)) || objectType.Equals(typeof(float)))
            {
                typeSize = 4;
            }
            else if (objectType.Equals(typeof(UInt64)) || objectType.Equals(typeof(Int64)) || objectType.Equals(typeof(double)))
            {
                typeSize = 8;
            }
            else
            {
                // Any other type falls back to one byte per sample.
                typeSize = 1;
            }

            //a place to store data as it's read
            long totalDataLengthLeftToRead, dataLengthLeftToRead, bytesToRead;
            long read;
            long offset = 0;
            //read the header - dataLength* will contain 
            //the amount of data that needs to be read from the instrument
            ReadBinaryBlockHeader(_vi, out totalDataLengthLeftToRead);
            //adjust the bufferSize to an even multiple of the type size
            //so we can easily do the copy
            readBufferSize -= readBufferSize % typeSize;

            dataLengthLeftToRead = totalDataLengthLeftToRead;
            //create a buffer to store the data as it comes our.  
            //createa an out buffer large enough to hold the conversion
            //set the amount to read back to the min of what's left to read and the buffer
            //and then allocate the buffer
            ReadStatus readStatus;
            byte[] dataBuffer = new byte[readBufferSize];
            bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);
            // The result is a float array whatever T is. Its length is the byte count divided by
            // typeSize.
            float[] rawData = new float[totalDataLengthLeftToRead / typeSize];
            while (dataLengthLeftToRead > 0)
            {

                _vi.RawIO.Read(dataBuffer, 0, bytesToRead, out read, out readStatus);
                if (objectBinaryType == DorteVelDriver.BinaryDataType.Int16)
                {
                    for (int i = 0; i < read; i += typeSize)
                    {
                        rawData[offset] = BitConverter.ToInt16(dataBuffer, i);
                        ++offset;
                    }
                }
                dataLengthLeftToRead -= read;
                bytesToRead = Math.Min(dataLengthLeftToRead, readBufferSize);
            }

            return (rawData);
        }

        /// <summary>
        /// Provides mappings from Data Types to the BinaryDataType enum
        /// </summary>

        protected enum BinaryDataType
        {
            /// <summary>
            /// Unknown is 0, so a default value of this enum means the type had no mapping.
            /// </summary>
            Unknown = 0,
            Byte,
            SByte,
            UInt16,
            Int16,
            UInt32,
            Int32,
            Single,
            UInt64,
            Int64,
            Double
        }

        /// <summary>
        /// Maps a type to BinaryDataType by exact match only.
        /// </summary>
        protected BinaryDataType GetBinaryDataType(Type objectType)
        {
            if (objectType.Equals(typeof(byte)))
            {
                return BinaryDataType.Byte;
            }
            else if (objectType.Equals(typeof(sbyte)))
            {
                return BinaryDataType.SByte;
            }
            else if (objectType.Equals(typeof(UInt16)))
            {
                return BinaryDataType.UInt16;
            }
            else if (objectType.Equals(typeof(Int16)))
            {
                return BinaryDataType.Int16;
            }
            else if (objectType.Equals(typeof(UInt32)))
            {
                return BinaryDataType.UInt32;
            }
            else if (objectType.Equals(typeof(Int32)))
            {
                return BinaryDataType.Int32;
            }
            else if (objectType.Equals(typeof(float)))
            {
                return BinaryDataType.Single;
            }
            else if (objectType.Equals(typeof(UInt64)))
            {
                return BinaryDataType.UInt64;
            }
            else if (objectType.Equals(typeof(Int64)))
            {
                return BinaryDataType.Int64;
            }
            else if (objectType.Equals(typeof(double)))
            {
                return BinaryDataType.Double;
            }
            else
            {
                // Every other type, such as decimal or an enum, gives Unknown.
                return BinaryDataType.Unknown;
            }

        }
        #endregion

        /**********************************************************************/

        #region readBinaryBlockFromBuffer

        /// <summary>
        /// State machine states..
        /// </summary>
        private enum CurveQueryState { BinBlockHeader, CurveData, Termination, End };

        /// <summary>
        /// Parses a binary block header found in a buffer.
        /// </summary>
        /// <param name="buffer">The buffer holding the header</param>
        /// <param name="startIdx">The index of the '#' character</param>
        /// <param name="curveDataStartIdx">The index where the block data starts</param>
        /// <param name="bytesInCurve">The number of bytes in the block</param>
        private void readBinaryBlockHeaderFromBuffer(byte[] buffer, int startIdx, out int curveDataStartIdx, out int bytesInCurve)
        {
            //all binary block headers start with #, we'll throw this exception if it isn't.
            if (buffer[startIdx] != '#')
            {
                throw new Exception("Unable to parse BinaryBlockHeader");
            }

            // The header is '#', then one character giving how many length digits follow, then
            // that many decimal digits. Example: "#42000" has 4 length digits and announces 2000
            // data bytes, which start 6 bytes after '#'.
            int digitCount = 0;
            // The digit count is one hexadecimal character, so 'A' to 'F' stand for 10 to 15.
            // Lowercase letters are rejected.
            if (buffer[startIdx + 1] >= 'A' && buffer[startIdx + 1] <= 'F')
            {
                digitCount = buffer[startIdx + 1] + 10 - 'A';
            }
            else if (buffer[startIdx + 1] >= '0' && buffer[startIdx + 1] <= '9')
            {
                digitCount = buffer[startIdx + 1] - '0';
            }
            else
            {
                throw new Exception("Unable to parse BinaryBlockHeader");
            }

            //catch the case where <nr1> is a 0, which doesn't happen
            //on the instrument in which we've seen this code be used..
            //however it's likely that this can happen and we need to support
            //it.
            if (digitCount == 0)
            { 
                // "#0" is the indefinite-length form of IEEE 488.2. The data starts right after
                // those two bytes, and -1 marks the length as unknown.
                curveDataStartIdx = startIdx + 2;//the actual length of the block header
                bytesInCurve = -1; //use the value that prompted me to write this code..
                return;
            }
            else
            {
                //get a byte array of the convertable parts
                //with which to convert into a string,
                //and then convert the string into the 
                //block size to copy
                string integerRepresentationOfRawCurveDataLength =
                    Encoding.ASCII.GetString(buffer, startIdx + 2, digitCount);
                // Convert.ToInt32 throws a FormatException if the length digits are not decimal.
                bytesInCurve = Convert.ToInt32(integerRepresentationOfRawCurveDataLength);

                //return the correct offset to start fetching curve data
                curveDataStartIdx = startIdx + 2 + digitCount;

                return;
            }
        }

        #endregion

        /**********************************************************************/

        protected virtual void CheckForInstrumentErrors()
        {
            List<DorteVelError> errors;
            int eventStatusRegister;
            // QueryError reads *ESR?, which IEEE 488.2 clears on reading. Each check therefore
            // reports only what happened since the previous one.
            errors = QueryError(out eventStatusRegister);

            // Any nonzero register value throws, whichever bits are set.
            if (eventStatusRegister != 0)
            {
                throw new DorteVelInstrumentErrorException(eventStatusRegister, errors);
            }
        }

        #region events

        /// <summary>
        /// An event signalling the beginning of a high-volume data transfer from the device.
        /// </summary>
        protected event EventHandler<EventArgs> BaseDataTransferStarted;

        /// <summary>
        /// An event signalling the end of a high-volume data transfer from the device.
        /// </summary>
        protected event EventHandler<EventArgs> BaseDataTransferFinished;

        /// <summary>
        /// An event providing a percent complete update for a high-volume data transfer from the device.
        /// </summary>
        protected event EventHandler<DataTransferProgressEventArgs> BaseDataTransferProgress;


        /// <summary>
        /// raise function that can be called when the insances's
        /// data transfer has started.
        /// </summary>
        /// <param name="e">The progress event arguments.</param>
        protected void OnDataTransferStarted(EventArgs e)
        {
            // Handlers run on the calling thread. For the asynchronous fetches that is the worker
            // thread of the delegate's BeginInvoke.
            if (BaseDataTransferStarted != null)
                BaseDataTransferStarted(this, e);
        }

        /// <summary>
        /// raise function that can be called when the insances's
        /// data transfer has finished.
        /// </summary>
        /// <param name="e">The progress event arguments.</param>
        protected void OnDataTransferFinished(EventArgs e)
        {
            if (BaseDataTransferFinished != null)
                BaseDataTransferFinished(this, e);
        }

    
        /// <summary>
        /// A raise function that can be called when the instance's
        /// data transfer has transmitted a certain percentage of data, and provides
        /// the instance with an oppurtunity to inform a client of this.
        /// </summary>
        /// <param name="e">The progress event arguments.</param>
        protected void OnDataTransferProgress(DataTransferProgressEventArgs e)
        {
            if (BaseDataTransferProgress != null)
                BaseDataTransferProgress(this, e);
        }


        #endregion

        /**********************************************************************/

        #region Interface implementations

#region Zalrotor.Oscilloscope.IDorteVel


        // Properties
        /// <summary>
        /// The identification information for the instrument.
        /// </summary>
        public DorteVelIdentification Identification
        {
            get;
            protected set;
        }

        /// <summary>
        /// The capabilities of the instrument.  Capabilities
        /// are queried once and cached so this operation is performed faster.
        /// </summary>
        public DorteVelCapabilities Capabilities
        {
            get
            {
                // Queried once on first access and cached for the life of the instance. Nothing
                // here resets _capabilitiesValid.
                if (!_capabilitiesValid)
                {
                    _capabilities = this.QueryCapabilities();
                    _capabilitiesValid = true;
                }
                return (_capabilities);
            }

        }

        /// <summary>
        /// An instance of IDorteVelAcquisition that is dependent on instrument type.
        /// </summary>
        public IDorteVelAcquisition Acquisition
        {
            get { return this; }
        }

        /// <summary>
        /// An instance of IDorteVelFastAcq that is dependent on instrument type.  Null if 
        /// the instrument does not support fast acquisition.
        /// </summary>
        public IDorteVelFastAcq FastAcq
        {
            // These accessors return null when the driver class does not implement the interface,
            // so callers have to check for null.
            get { return (this as IDorteVelFastAcq); }
        }

        /// <summary>
        /// An instance of IDorteVelHorizontal that is dependent on instrument type.
        /// </summary>
        public IDorteVelHorizontal Horizontal
        {
            get { return this; }
        }

        /// <summary>
        /// An instance of IDorteVelTrigger that is dependent on instrument type.
        /// </summary>
        public IDorteVelTrigger Trigger
        {
            get { return this; }
        }

        /// <summary>
        /// An instance of IDorteVelHardCopyTransfer that is dependent on instrument type.
        /// </summary>
        public IDorteVelHardCopyTransfer HardCopy
        {
            get { return (this as IDorteVelHardCopyTransfer); }
        }

        /// <summary>
        /// An instance of IDorteVelAnalogDataTransfer that is dependent on instrument type.
        /// </summary>
        public IDorteVelAnalogDataTransfer AnalogData
        {
            get { return (this as IDorteVelAnalogDataTransfer); }
        }

        /// <summary>
        /// Gets whether or not the instrument supports IntelliFrames (aka FastFrames)
        /// </summary>
        /// 
        public IDorteVelFastFrameDataTransfer FastFrameData
        {
            get { return (this as IDorteVelFastFrameDataTransfer); }
        }

        /// <summary>
        /// Gets whether or not the instrument supports Digital Waveforms.
        /// </summary>
        public IDorteVelDigitalDataTransfer DigitalData
        {
            get { return (this as IDorteVelDigitalDataTransfer); }
        }

        /// <summary>
        /// Gets whether or not the instrument supports Measurements..
        /// </summary>
        public IDorteVelMeasurementDataTransfer MeasurementData
        {
            get { return (this as IDorteVelMeasurementDataTransfer); }
        }

        // Methods

        /// <summary>
        /// Perform a low-level clear on the serial port used to communicate with the instrument.  This method
        /// can be used to throw the instrument out of a Curve? query state, though will cause the acq state to
        /// stop before we get a chance to finish.
        /// </summary>
        public virtual void ClearInterface()
        {
            // Non-serial sessions get only the device clear.
            ISerialSession serialSession = _vi as ISerialSession;
            int timeout;


            if (serialSession != null)
            {
                // The serial buffers are emptied before the clear so that no stale bytes remain
                // around it.
                serialSession.Flush(IOBuffers.Write|IOBuffers.Read, true);

                serialSession.TerminationCharacterEnabled = true;
                serialSession.ReadTermination = SerialTerminationMethod.TerminationCharacter;
                // The clear runs under a 2 s timeout.
                serialSession.TimeoutMilliseconds = 2000;
            }

            _vi.Clear();

            if(serialSession != null)
            {
                // After the clear, a CRLF is sent and any reply is read and dropped under a short
                // timeout. A timeout there only means nothing came back.
                timeout = serialSession.TimeoutMilliseconds;
                serialSession.TimeoutMilliseconds = 500;
                System.Threading.Thread.Sleep(100);
                serialSession.RawIO.Write("\r\n");
                System.Threading.Thread.Sleep(100);

                try
                {
                    serialSession.RawIO.Read();
                }
                catch (Ivi.Visa.IOTimeoutException)
                {
                }
                finally
                {
                    serialSession.TimeoutMilliseconds = timeout;
                }
            }
        }

        /// <summary>
        /// Query the capabilities of the instrument.
        /// </summary>
        /// <returns>A filled out DorteVelCapabilities structure.</returns>
        public virtual DorteVelCapabilities QueryCapabilities()
        {
            // These are fixed values, not queried from the instrument. A derived class overrides
            // this to report its own model.
            DorteVelCapabilities caps = new DorteVelCapabilities();


            caps.NumAnalogChannels = 2;
            caps.NumMath = 1;
            caps.NumRefs = 2;
            caps.NumMeasurements = 4;
            caps.NumDigitalChannels = 0;
            caps.NumRFChannels = 0;
            caps.SupportsInkSaver = false;
            caps.SupportsFastFrame = false;
            caps.SupportsFastAcq = false;

            //returns the capabilities
            return (caps);
        }

        /// <summary>
        /// A string containing the instrument settings.
        /// </summary>
        /// <returns>The instrument setup in a string that the instrument understands.  This 
        /// string contains \n as the terminator, and \r as the separater.</returns>
        public virtual string QuerySetup()
        {
            // The *LRN? reply can be long, so the timeout is raised to 10 s for it and restored
            // afterwards.
            int oldtimeout = _vi.TimeoutMilliseconds;
            _vi.TimeoutMilliseconds = 10000;
            // VERBOSE 1 gives full keywords in the setup reply; it is switched back to 0 below.
            _vi.FormattedIO.WriteLine("HEADER 0;VERBOSE 1;*LRN?");
            //instantiate a RawIO to read an unknown number of bytes maximum..so make it big
            //the newline character is the termination character but we need no just trust the
            //read here..
            string setup = _vi.RawIO.ReadString(1048576);
            // HEADER stays 0, as set in the query above.
            _vi.FormattedIO.WriteLine("VERBOSE 0");
            _vi.TimeoutMilliseconds = oldtimeout;

            // Example: "A 1;:B 2" becomes "A 1;\r\n:B 2", one command per line.
            return setup.Replace(";:", ";\r\n:");
        }

        /// <summary>
        /// Send the complete setup back to the oscilloscope
        /// </summary>
        /// <param name="setup">A reference to the entire setup of the instrument.</param>
        public virtual void SendSetup(string setup)
        {
            // Replace all options in the scope with the current driver settings
            // split the string by \n (\r\n on scope) so we can update command by command
            String[] seps = new String[3] { "\r\n", "\r", "\n" };
            // Accepts the QuerySetup format or any text split by \r\n, \r or \n. Empty lines are
            // skipped, and each line is sent as its own command.
            foreach (string line in setup.Replace(";:", ";\r\n:").Split(seps, StringSplitOptions.RemoveEmptyEntries))
            {
                _vi.FormattedIO.WriteLine(line);
                // After any line containing *RST in any case, the code waits up to 10 s for the
                // reset to finish so the following lines are not sent while it runs.
                if (line.ToLower().Contains("*rst"))
                {
                    WaitForOperationComplete(10000);
                }
            }
            // Turn the header off again to get parsable data back from queries
            _vi.FormattedIO.WriteLine("HEADER 0");
        }

        /// <summary>
        /// A very simple blocking method using this OPC command - this function does not terminate until the instrument responds, or a timeout occurs
        /// subsequently, this function is used before the Set/Get ProberState properties return.  This can happen immediately if the instrument is not
        /// busy.
        /// </summary>
        /// <param name="timeoutms">The timeout in milliseconds to block if the instrument is busy.</param>
        public virtual void WaitForOperationComplete(int timeoutms)
        {
            int timeout = _vi.TimeoutMilliseconds;
            _vi.TimeoutMilliseconds = timeoutms;
            // *OPC? answers only when all pending operations are done, so the read below blocks
            // until then or until timeoutms passes.
            _vi.FormattedIO.WriteLine("*OPC?");
            _vi.RawIO.ReadString();
            _vi.TimeoutMilliseconds = timeout;
        }

        /// <summary>
        /// Query the instrument for error data, returns null if no data is available
        /// </summary>
        /// <param name="eventStatusRegister">The event status register value in decimal format.  0 is returned if there are no errors, and retval will be null.</param>
        /// <returns></returns>
        public virtual List<DorteVelError> QueryError(out int eventStatusRegister)
        {
            string results;
            List<DorteVelError> retVal = null;

            _vi.FormattedIO.WriteLine("*ESR?");
            results = _vi.FormattedIO.ReadString();
            // int.Parse throws FormatException if the reply is not a plain integer.
            eventStatusRegister = int.Parse(results);
            if (eventStatusRegister != 0)
            {
                retVal = new List<DorteVelError>();
                // ALLEV? returns every queued event as a code followed by its quoted message.
                _vi.FormattedIO.WriteLine("allev?");
                results = _vi.RawIO.ReadString();

                //strip the :ALLEV prepended
                if (results.StartsWith(":ALLEV"))
                {
                    // 6 is the length of ":ALLEV".
                    results = results.Remove(0, 6);
                }
                results = results.Trim();
                string[] tmpResults = results.Split(new char[] { ',' });

                for (int i = 0; i < tmpResults.Length; i++)
                {
                    DorteVelError err;
                    // i advances twice per pass, first for the code and then for the message.
                    // Example: 100,"Command error",200,"Execution error" gives two entries.
                    err.ErrorCode = int.Parse(tmpResults[i++]);
                    err.Message = tmpResults[i].Trim(new char[] { '"' });
                    retVal.Add(err);
                }

            }
            // null, not an empty list, when the register is 0.
            return retVal;
        }
        #endregion

#region IDorteVelAcquisition

        DorteVelAcquisitionMode IDorteVelAcquisition.Mode
        {
            get
            {
                _vi.FormattedIO.WriteLine("ACQ:MOD?");
                string res = _vi.RawIO.ReadString().Trim();
                // Replies are matched in their short uppercase forms. Any other reply reads as
                // Sample.
                switch (res)
                {
                    case "SAM":
                        return (DorteVelAcquisitionMode.Sample);
                    case "PEAK":
                        return (DorteVelAcquisitionMode.PeakDetect);
                    case "HIR":
                        return (DorteVelAcquisitionMode.HiRes);
                    case "AVE":
                        return (DorteVelAcquisitionMode.Average);
                    case "ENV":
                        return (DorteVelAcquisitionMode.Envelope);
                    case "WFMDB":
                        return (DorteVelAcquisitionMode.WfmDB);

                    default:
                        return (DorteVelAcquisitionMode.Sample);
                }
            }
            set
            {
                switch (value)
                {
                    // A value not listed sends nothing.
                    default:
                        break;
                    case DorteVelAcquisitionMode.Sample:
                        _vi.FormattedIO.WriteLine("ACQ:MODE SAM");
                        break;
                    case DorteVelAcquisitionMode.PeakDetect:
                        _vi.FormattedIO.WriteLine("ACQ:MODE PEAK");
                        break;
                    case DorteVelAcquisitionMode.HiRes:
                        _vi.FormattedIO.WriteLine("ACQ:MODE HIR");
                        break;
                    case DorteVelAcquisitionMode.Average:
                        _vi.FormattedIO.WriteLine("ACQ:MODE AVE");
                        break;
                    case DorteVelAcquisitionMode.Envelope:
                        _vi.FormattedIO.WriteLine("ACQ:MODE ENV");
                        break;
                    case DorteVelAcquisitionMode.WfmDB:
                        _vi.FormattedIO.WriteLine("ACQ:MODE WFMDB");
                        break;
                }
            }
        }

        DorteVelAcquisitioneState IDorteVelAcquisition.State
        {
            get
            {
                _vi.FormattedIO.WriteLine("ACQ:STATE?");
                string res = _vi.RawIO.ReadString().Trim();
                switch (res)
                {
                    // "1", "RUN" and "ON" mean acquiring. Everything else, including "0" and
                    // "STOP", reads as Off.
                    case "1":
                    case "RUN":
                        return (DorteVelAcquisitioneState.On);
                    case "ON":
                        return (DorteVelAcquisitioneState.On);

                    case "OFF":
                        return (DorteVelAcquisitioneState.Off);

                    default:
                        return (DorteVelAcquisitioneState.Off);
                }
            }
            set
            {
                if (value == DorteVelAcquisitioneState.On)
                {
                    _vi.FormattedIO.WriteLine("ACQ:STATE 1");
                }
                else
                {
                    // Every value other than On stops acquisition.
                    _vi.FormattedIO.WriteLine("ACQ:STATE 0");
                }
            }
        }

        DorteVelAcquisitionStopAfter IDorteVelAcquisition.StopAfter
        {
            get
            {
                _vi.FormattedIO.WriteLine("ACQ:STOPA?");
                string res = _vi.RawIO.ReadString().Trim().ToLower();
                if (res.Contains("run"))
                {
                    return (DorteVelAcquisitionStopAfter.RunStop);
                }
                else if (res.Contains("seq"))
                {
                    return (DorteVelAcquisitionStopAfter.Sequence);
                }
                // Unlike Mode, an unrecognised reply throws here.
                throw new System.ApplicationException("Invalid repsponse from instrument.");
            }
            set
            {
                if (value == DorteVelAcquisitionStopAfter.Sequence)
                {
                    _vi.FormattedIO.WriteLine("ACQ:STOPA SEQ");
                }
                else
                {
                    // Every value other than Sequence selects run/stop.
                    _vi.FormattedIO.WriteLine("ACQ:STOPA RUNST");
                }
            }
        }

        protected bool FastAcqState
        {
            get
            {
                // Reads Capabilities, so the first use may trigger QueryCapabilities.
                if (this.Capabilities.SupportsFastAcq)
                {
                    _vi.FormattedIO.WriteLine("ACQ:FASTA:STATE?");
                    string si = _vi.RawIO.ReadString().Trim();
                    if (si == "1" || si == "ON")
                    {
                        return (true);
                    }
                    return (false);
                }
                // The getter throws when the instrument has no fast acquisition.
                throw new System.NotSupportedException();
            }
            set
            {
                // The setter does nothing at all when fast acquisition is not supported.
                if (this.Capabilities.SupportsFastAcq)
                {
                    if (value)
                    {
                        _vi.FormattedIO.WriteLine("ACQ:FASTA:STATE 1");
                    }
                    else
                    {
                        _vi.FormattedIO.WriteLine("ACQ:FASTA:STATE 0");
                    }
                }
            }
        }

#endregion
#region IDorteVelHorizontal

        long IDorteVelHorizontal.RecordLength
        {
            get
            {
                _vi.FormattedIO.WriteLine("HORizontal:RECOrdlength?");
                long recordLength;
                // An unparsable reply gives 0.
                long.TryParse(_vi.RawIO.ReadString(), out recordLength);
                return (recordLength);
            }
            set
            {
                // "d" writes the value as a plain integer with no group separators.
                _vi.FormattedIO.WriteLine(String.Format("HORizontal:RECOrdlength {0:d}", value));
            }
        }

#endregion
#region IDorteVelTrigger

        DorteVelTriggerMode IDorteVelTrigger.Mode
        {
            get
            {
                _vi.FormattedIO.WriteLine("TRIGger:A:MODE?");
                string res = _vi.RawIO.ReadString().Trim().ToLower();
                if (res.Contains("norm"))
                {
                    return (DorteVelTriggerMode.Normal);
                }
                else if (res.Contains("auto"))
                {
                    return (DorteVelTriggerMode.Auto);
                }
                // Unlike the setter, the getter accepts only normal and auto and throws on
                // anything else.
                throw new System.ApplicationException("Invalid repsponse from instrument.");
            }
            set
            {
                if (value == DorteVelTriggerMode.Normal)
                {
                    _vi.FormattedIO.WriteLine("TRIGger:A:MODE NORMal");
                }
                else
                {
                    // Every value other than Normal selects AUTO.
                    _vi.FormattedIO.WriteLine("TRIGger:A:MODE AUTO");
                }
            }
        }

        void IDorteVelTrigger.ForceTrigger()
        {
            _vi.FormattedIO.WriteLine("TRIGGER FORCE");
        }

#endregion

        #endregion

        /**********************************************************************/
        
        #region FetchHardCopy
        /// <summary>
        /// The protected base esuential FetchHardCopy protocol syncrhonous FetchHardCopy
        /// </summary>
        /// <param name="inkSaver"></param>
        /// <returns></returns>
        protected HardCopy baseFetchHardCopy(bool inkSaver)
        {
            // Reset per fetch, so an abort aimed at an earlier fetch does not carry over.
            _abortHardCopy = false;

            //raise the data transfer started event - baseFetchHardCopy is the base class of the instrument supporting this method
            if (BaseDataTransferStarted != null)
                BaseDataTransferStarted(this, new EventArgs());

            //fetch the data - call a virtual method in the event that instruments do not support
            //this format and need to do some decoding of the data
            byte[] rawBuffer = FetchHardCopyData(inkSaver);

            //raise the base data transfer finished event
            if (BaseDataTransferFinished != null)
                BaseDataTransferFinished(this, new EventArgs());

            // An exception from FetchHardCopyData skips the finished event and propagates to the
            // caller.
            return ConstructHardCopy(rawBuffer);
        }

        /// <summary>
        /// The worker invoked asynchronously by baseBeginFetchHardCopy.  Exceptions are stored 
        /// and rethrown by baseEndFetchHardCopy.
        /// </summary>
        protected HardCopy baseFetchHardCopyAsync(bool inkSaver)
        {
            //initialize the output buffer
            HardCopy retVal = null;

            // Both are reset at the start, so nothing from an earlier call is reported for this
            // one.
            _abortHardCopy = false;
            _fetchHardCopyAsyncException = null;

            try
            {
                //raise the data transfer started event - baseFetchHardCopy is the base class of the instrument supporting this method
                if (BaseDataTransferStarted != null)
                    BaseDataTransferStarted(this, new EventArgs());

                byte[] rawBuffer = FetchHardCopyData(inkSaver);

                // A null raw buffer gives a null result with no stored exception.
                if (rawBuffer != null)
                {
                    retVal = ConstructHardCopy(rawBuffer);
                }


                //in the event of a call of abortHardCopy, report the cancellation
                //now that the device is in a good state..
                if (_abortHardCopy == true)
                {
                    // The abort is reported only after the full transfer, so the instrument has
                    // finished its reply. baseEndFetchHardCopy then throws instead of returning
                    // the hard copy.
                    _fetchHardCopyAsyncException = new OperationCanceledException("FetchHardCopy operation was canceled.");
                }

            }
            catch (Exception e)
            {
                // Exceptions are stored rather than thrown, so they surface when
                // baseEndFetchHardCopy is called.
                _fetchHardCopyAsyncException = e;

            }

            // The finished event is raised on every path through this method.
            if (BaseDataTransferFinished != null)
                BaseDataTransferFinished(this, new EventArgs());

            return (retVal);
        }

        /// <summary>
        /// One delegate per instance is created and reused. The stored exception field is shared
        /// too, so overlapping hard copy fetches on one instance share that field. Delegate
        /// BeginInvoke works only on .NET Framework.
        /// </summary>
        protected IAsyncResult baseBeginFetchHardCopy(bool inkSaver, AsyncCallback cb, object state)
        {
            //create an instance of this delegate if we havn't moved yet
            if (_fetchHardCopyCaller == null)
            {
                _fetchHardCopyCaller = new FetchHardCopyCaller(baseFetchHardCopyAsync);
            }

            //begin the invokation
            return (_fetchHardCopyCaller.BeginInvoke(inkSaver, cb, state));

        }

        /// <summary>
        /// EndInvoke blocks until the worker returns. The wait handle is closed afterwards, so ar
        /// cannot be waited on again.
        /// </summary>
        protected HardCopy baseEndFetchHardCopy(IAsyncResult ar)
        {
            //get an ref to the end result
            HardCopy retVal = _fetchHardCopyCaller.EndInvoke(ar);

            //close the handle
            ar.AsyncWaitHandle.Close();

            //if we were passed an exception, raise it here.
            if (_fetchHardCopyAsyncException != null)
            {
                // The worker's exception is thrown here, on the caller's thread.
                throw (_fetchHardCopyAsyncException);
            }
            
            return (retVal);

        }

        protected HardCopy ConstructHardCopy(byte[] hardCopyData)
        {
            if (hardCopyData == null)
            {
                throw new ArgumentNullException("hardCopyData");
            }

            // HardCopy is built through reflection because its (DorteVelIdentification, byte[])
            // constructor is non-public. Changing that constructor's parameters breaks this at run
            // time, not at compile time.
            HardCopy retVal = typeof(HardCopy).GetConstructor(
                BindingFlags.NonPublic | BindingFlags.Instance, 
                null,
                new System.Type[] { typeof(DorteVelIdentification), typeof(byte[]) }, 
                new ParameterModifier[2]).Invoke(new object[] { Identification, hardCopyData }) as HardCopy;

            return (retVal);
        }

        #endregion
        
        /**********************************************************************/

        #region FetchAnalogWaveform

        /// <summary>
        /// A function to determine if aborting the asyncrhonous operation has succeeded
        /// </summary>
        protected void CheckAbortAnalogWaveform()
        {
            //if the abort event has been sent amidst our protocol, cancel thte CURVE? query
            //by clearing the interface
            if (_abortFetchAnalogWaveform)
            {
                // The clear ends the pending CURVE? transfer before the exception, so the session
                // can be used again.
                ClearInterface();
                throw new OperationCanceledException("The operation was canceled.");
            }
        }

        /// <summary>
        /// A syncronous function that is the base class' implementation of fetchAnalogWaveform
        /// </summary>
        /// <param name="dataSource">The dataSource to fetch - a valid AnalogDataSource.CHxxx, where (xxx) equals {1, 2, 3, 4, ..}.</param>
        /// <returns>A computed analog waveform.</returns>
        protected AnalogWaveform baseFetchAnalogWaveform(String dataSource)
        {
            // Reset so an earlier abort does not cancel this fetch.
            _abortFetchAnalogWaveform = false;

            //initialize the read binary block in the event we need to call
            //cancel read binary block - 
            InitializeReadBinaryBlock();

            //raise the data transfer started event
            if (BaseDataTransferStarted != null)
                BaseDataTransferStarted(this, new EventArgs());

            string specLabel;
            HorizontalScaling horizontalScale;
            VerticalScale verticalScale;
            string timestamp;
            
            //actually do all the work from the instrument..
            float[] curve = fetchAnalogWaveformData(dataSource, out specLabel, out horizontalScale, out verticalScale, out timestamp);

            //pack the data into a meaningful structure
            AnalogWaveform analogWf = new AnalogWaveform(dataSource, specLabel, this.Identification, horizontalScale, verticalScale, curve);
            // The probe attenuation is queried as a separate exchange after the curve has been
            // read.
            analogWf.ProbeAttenuation = QueryProbeAttenuation(dataSource);
            analogWf.Timestamp = timestamp;

            //raise a finished event if someone hears
            if (BaseDataTransferFinished != null)
                BaseDataTransferFinished(this, new EventArgs());

            return (analogWf);
        }

        /// <summary>
        /// The worker invoked asynchronously by baseBeginFetchAnalogWaveform.
        /// </summary>
        /// <param name="dataSource">The waveform to fetch</param>
        /// <returns></returns>
        protected AnalogWaveform baseFetchAnalogWaveformAsync(String dataSource)
        {
            // Both the fields and the AsyncOpVars copies are reset together at the start.
            _abortFetchAnalogWaveform = false;
            _analogWaveformAsyncOpVars.AbortOp = false;
            _fetchAnalogWaveformAsyncException = null;
            _analogWaveformAsyncOpVars.AsyncException = null;

            //initialize the read binary block in the event we need to call
            //cancel read binary block - 
            InitializeReadBinaryBlock();

            string specLabel;
            HorizontalScaling horizontalScale;
            VerticalScale verticalScale;
            string timestamp;

            //define the return reference - we rely on fall through
            //to assume a null reference if we had already thrown an exception.
            AnalogWaveform retVal = null;

            try
            {
                //raise the data transfer started event
                if (BaseDataTransferStarted != null)
                    BaseDataTransferStarted(this, new EventArgs());

                //read from the instrument
                float[] curve = fetchAnalogWaveformData(dataSource, out specLabel, out horizontalScale, out verticalScale, out timestamp);

                //return if someone told us we had aborted
                if (_abortFetchAnalogWaveform)
                {
                    // An abort seen after the transfer yields no waveform and a stored cancel
                    // exception. The finished event is raised only on the success path.
                    _fetchAnalogWaveformAsyncException = new OperationCanceledException("Fetch Waveform Operation was canceled.");
                    return null;
                }

                //construct the return value
                retVal = new AnalogWaveform(dataSource, specLabel, this.Identification, horizontalScale, verticalScale, curve);
                retVal.ProbeAttenuation = QueryProbeAttenuation(dataSource);
                retVal.Timestamp = timestamp;

                //raise the end event
                if (BaseDataTransferFinished != null)
                    BaseDataTransferFinished(this, new EventArgs());

            }
            catch (Exception e)
            {
                _fetchAnalogWaveformAsyncException = e;
            }

            //return..
            return (retVal);
        }

        /// <summary>
        /// A base class function that starts the async operation indicated by 
        /// the delegate DorteVelDriver.FetchAnalogWaveformCaller
        /// </summary>
        /// <param name="dataSource">The waveform to fetch</param>
        /// <param name="cb">The maybe null callback to invoke upon completion</param>
        /// <param name="state">the async state</param>
        /// <returns></returns>
        protected IAsyncResult baseBeginFetchAnalogWaveform(String dataSource, AsyncCallback cb, Object state)
        {

            //create an instance of this delegate if we havn't moved yet
            if (_fetchAnalogWaveformCaller == null)
            {
                // Same reuse pattern as the hard copy delegate, with one outstanding fetch per
                // instance sharing the exception field.
                _fetchAnalogWaveformCaller = new FetchAnalogWaveformCaller(baseFetchAnalogWaveformAsync);
            }

            //begin the invokation
            return (_fetchAnalogWaveformCaller.BeginInvoke(dataSource, cb, state)); 

        }

        /// <summary>
        /// A base class function that ends the asynchronous operation indicated by 
        /// the provided delegate.
        /// </summary>
        /// <param name="ar">The result from calling BeginFetchAnalogWaveform</param>
        /// <returns></returns>
        protected AnalogWaveform baseEndFetchAnalogWaveform(IAsyncResult ar)
        {
            //get an ref to the end result
            AnalogWaveform retVal = _fetchAnalogWaveformCaller.EndInvoke(ar);

            //close the handle
            ar.AsyncWaitHandle.Close();

            //throw the potential exception
            if (_fetchAnalogWaveformAsyncException != null)
            {
                // The worker's exception is thrown here, on the caller's thread.
                throw (_fetchAnalogWaveformAsyncException);
            }

            //return..
            return (retVal);
        }

        /// <summary>
        /// Virtual function that can be overridden to query the label.  
        /// </summary>
        /// <param name="dataSource">The data source.  Can be integrated into the implementation.</param>
        /// <returns></returns>
        protected virtual string QueryLabel(string dataSource)
        {
            string label = "";
            string tmpSource = dataSource.ToLower();
            // Matching is by substring, ignoring case, and "ch" is tested first. A source matching
            // none of the tests gets an empty label.
            if (tmpSource.Contains("ch") ||
                tmpSource.Contains("ref") ||
                tmpSource.Contains("math"))
            {
                _vi.FormattedIO.WriteLine(String.Format("{0}:LABEL?", dataSource));
                label = _vi.RawIO.ReadString().Trim();
            }
            else if (tmpSource.Contains("rf_"))
            {
                // RF sources need the "RF:" prefix on the label query.
                _vi.FormattedIO.WriteLine(String.Format("RF:{0}:LABEL?", dataSource));
                label = _vi.RawIO.ReadString().Trim();
            }

            return (label);
        }

        /// <summary>
        /// A virtual method that can be overriden to allow derived classes to query the probe attenuation
        /// according the generic attenuation framework provided in this library.
        /// </summary>
        /// <param name="dataSource">The datasource to query.</param>
        /// <returns></returns>
        protected virtual float QueryProbeAttenuation(string dataSource)
        {
            string tmpSource = dataSource.ToLower();
            if (tmpSource.Contains("ch"))
            {
                _vi.FormattedIO.WriteLine(String.Format("{0}:PRObe:GAIN?", dataSource));
                float probeAtt;
                float.TryParse(_vi.RawIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out probeAtt);
                // The gain is the inverse of the attenuation, so a gain of 0.1 gives 10. An
                // unparsable reply leaves 0, and 1/0 gives positive infinity.
                return (1f/Math.Abs(probeAtt));
            }
            // Sources whose name does not contain "ch" get NaN.
            return (float.NaN);
        }

        #endregion

        /**********************************************************************/

        #region FastFrameSet
        
        /// <summary>
        /// A function to determine if aborting the asyncrhonous operation has succeeded
        /// </summary>
        protected void CheckAbortFastFrameSet()
        {
            //if the abort event has been sent amidst our protocol, cancel thte CURVE? query
            //by clearing the interface
            if (_abortFetchFastFrameSet)
            {
                // The clear ends the pending transfer before the exception, so the session can be
                // used again.
                ClearInterface();
                throw new OperationCanceledException("The operation was canceled.");
            }
        }

        /// <summary>
        /// A function to fetch the intelliframes (aka FastFrames) saved on the device currently.
        /// </summary>
        /// <returns>A computed FastFrameSet.</returns>
        protected FastFrameSet baseFetchFastFrameSetAsync(String dataSource)
        {
            //catch the return value
            FastFrameSet retVal = null;

            _abortFetchFastFrameSet = false;
            _fetchFastFrameSetException = null;

            //actually do all the work from the instrument..
            //fetch all the intelliframes as analogwaveforms in an array
            try
            {
                // Goes through the FastFrameData accessor. If the driver does not implement the
                // interface, the resulting NullReferenceException is stored like any other error.
                retVal = this.FastFrameData.FetchFastFrameSet(dataSource);
            }
            catch (Exception e)
            {
                _fetchFastFrameSetException = e;
            }
            return (retVal);
        }

        #endregion


        /// <summary>
        /// A function to determine if aborting the asyncrhonous operation has succeeded
        /// </summary>
        protected void CheckAbortDigitalWaveform()
        {
            //if the abort event has been sent amidst our protocol, cancel thte CURVE? query
            //by clearing the interface
            if (_abortFetchDigitalWaveforms)
            {
                // The clear ends the pending transfer before the exception, so the session can be
                // used again.
                ClearInterface();
                throw new OperationCanceledException("The operation was canceled.");
            }
        }
        
        /// <summary>
        /// finds the enabled digital sources for all the bits..
        /// </summary>
        /// <returns></returns>

        protected List<string> baseQueryEnabledDigitalSources()
        {
            //aggregate return value
            List<string> retVal = new List<string>(16);
            
            //write the select strings
            _vi.FormattedIO.WriteLine(":SEL:D15?;D14?;D13?;D12?;D11?;D10?;D9?;D8?;D7?;D6?;D5?;D4?;D3?;D2?;D1?;D0?;");

            // One compound query returns 16 values separated by ';', with D15 first.
            string rawBitMaskInformation = _vi.RawIO.ReadString().Trim();

            string[] splits = rawBitMaskInformation.Split(new char[] {';'});
            // Walking the replies backwards yields the bits in ascending order: splits[15] is D0
            // and is added first.
            for (int i = splits.Length - 1; i >= 0; --i)
            {
                if (splits[i] == "1" ||
                    splits[i] == "ON")
                {
                    // 15 - i maps a reply position to its bit. For example, i = 12 gives D3.
                    retVal.Add(String.Format("D{0:d}", 15 - i));
                }
            }
            
            return (retVal);
        }

        /// <summary>
        /// Maps the source to in instance of DigitalDataSourceDescriptor
        /// </summary>
        /// <param name="channel">The probe.. </param>
        /// <param name="bit">The bit number in the source string.</param>
        /// <returns>A filled out instance of DigitalDataSourceDescriptor containing the label, enabled state, and threshold voltage.</returns>
        /// <remarks>Only channel zero is supported at this time on this instrument.</remarks>
        protected DigitalDataSourceDescriptor baseQueryDigitalDataSourceDescriptor(int channel, int bit)
        {
            DigitalDataSourceDescriptor retVal;

            if (channel != 0)
            {
                throw new ArgumentException("Channel must be 0 for this instrument.", "channel");
            }

            //get the threshold and label
            string rawInfo;
            string[] splits;
            try
            {
                _vi.FormattedIO.WriteLine(String.Format("D{0:d}:THRESH?;LABEL?", bit));
                rawInfo = _vi.RawIO.ReadString().Trim();
            }
            catch (Exception)
            {
                int eventStatus;

                // On failure the instrument's event queue decides what is thrown. If the queue is
                // empty, the original exception is rethrown. Otherwise the first queued error
                // becomes an ArgumentException for "bit".
                List<DorteVelError> errs = QueryError(out eventStatus);
                if (errs == null || errs.Count == 0)
                    throw;

                DorteVelError firstErr = errs[0];

                throw new ArgumentException(firstErr.ErrorCode.ToString() + "," + errs[0].Message, "bit");
            }

            // The reply is the threshold, then ';', then the label in quotes.
            splits = rawInfo.Split(new char[] { ';' });

            //assign the members that have to do with digital bit info, like name,
            //and threshold.
            retVal.SourceName = String.Format("D{0:d}", bit);
            // float.Parse throws on an unparsable threshold, unlike the TryParse calls elsewhere.
            retVal.Threshold = float.Parse(splits[0], DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider);
            retVal.Label = splits[1].Trim(new char[] { '"' });

            //get the enabled and disabled staet
            _vi.FormattedIO.WriteLine(String.Format("SEL:D{0:d}?", bit));
            rawInfo = _vi.RawIO.ReadString().Trim();
            // Only "ON" or "1" counts as enabled.
            retVal.Enabled = (rawInfo == "ON" || rawInfo == "1") ? true : false;
            return (retVal);
        }

        /// <summary>
        /// A function to fetch the digital waveforms saved on the device currently.
        /// </summary>
        /// <returns>A List of enabled DigitalWaveforms if the instrument supports them.</returns>
        protected List<DigitalWaveform> baseFetchDigitalWaveformsAsync()
        {
            List<DigitalWaveform> retVal = null;

            _abortFetchDigitalWaveforms = false;
            _fetchDigitalWaveformException = null;
            //actually do all the work from the instrument..
            //fetch all the digital waveforms that are enabled..
            try
            {
                retVal = this.DigitalData.FetchDigitalWaveforms();
            }
            catch (Exception e)
            {
                _fetchDigitalWaveformException = e;
            }
            return (retVal);
        }

        /// <summary>
        /// A member specifing that Immediate - used for the Measu:imm structures, or 
        /// Displayed - used for displayed measurements.
        /// </summary>
        protected MeasurementProcurementMethod MeasProcurementMethod
        {
            get;
           
            set;
        }

        #region FetchMeasurementData
        /// <summary>
        /// Returns null, not an empty collection, when no measurement slot is enabled.
        /// </summary>
        protected ICollection<DorteVelMeasurementData> FetchMeasurementData()
        {
            #region check for enabled measurements
            //raise the data transfer started event
            if (BaseDataTransferStarted != null)
                BaseDataTransferStarted(this, new EventArgs());

            //query the state
            string rawCharResp;
            // Slots are numbered from 1 up to Capabilities.NumMeasurements.
            List<int> enabledIndexes = new List<int>(this.Capabilities.NumMeasurements);
            for (int i = 1; i <= Capabilities.NumMeasurements; ++i)
            {
                _vi.FormattedIO.WriteLine(string.Format("MEASU:MEAS{0:d}:STATE?", i));
                rawCharResp = _vi.RawIO.ReadString().Trim();
                if (rawCharResp.Contains("ON") ||
                    rawCharResp.Contains("1"))
                {
                    enabledIndexes.Add(i);
                }
            }

            //cancel the processing if we've got no enabled indexes
            if (enabledIndexes.Count == 0)
            {
                //raise the base data transfer finished event
                if (BaseDataTransferFinished != null)
                    BaseDataTransferFinished(this, new EventArgs());

                return (null);
            }
           #endregion    

            //cache invarient numeric formattin information
            System.IFormatProvider fp = DorteVelDriverSupport.FormatProvider;
            System.Globalization.NumberStyles ns = DorteVelDriverSupport.NumberStyles;

            //aggregate return value
            List<DorteVelMeasurementData> retVal = new List<DorteVelMeasurementData>(enabledIndexes.Count);

            //turn the verboase header on
            _vi.FormattedIO.WriteLine("VERBOSE 1");

            //set the encoding byte format for iso-8859-1, for full coverage
            //if this code is run on a device with an english alphabet, a faster implementation
            //can be made.

            System.Text.Encoding isoEnc = System.Text.Encoding.GetEncoding("iso-8859-1");

            //determine the procement method
            if (MeasProcurementMethod == MeasurementProcurementMethod.OnScreenValues)
            { 
                // Progress is raised before each slot is queried. With 4 enabled slots it reports
                // 25, 50, 75 and 100.
                int measCount = 1;
                foreach (int i in enabledIndexes)
                {
                    
                    //raise progress update
                    OnDataTransferProgress(new DataTransferProgressEventArgs((measCount * 100)/enabledIndexes.Count));
                    
                    //get all display measurement data
                    _vi.FormattedIO.WriteLine(
                        string.Format("MEASU:MEAS{0:d}:VALUE?;MEAN?;MINI?;MAX?;STDDEV?;COUNT?;UNITS?;TYPE?;SOURCE1?;SOURCE2?",
                        i));

                    //get the information and split it
                    //this way allows multi-byte char strings to work properly
                    rawCharResp = isoEnc.GetString(_vi.RawIO.Read());

                    // ISO-8859-1 maps each byte to one character, so no byte in the reply fails to
                    // decode.
                    rawCharResp = rawCharResp.Trim();

                    //split the results
                    string[] splits = rawCharResp.Split(new char[] { ';' });

                    //pull the date into the DorteVelMeasurementData struct
                    DorteVelMeasurementData measData;

                    //catch the measurement index.
                    measData.Num = i;

                    //try the parse the value correctly..
                    double valueAsDouble;
                    // The fields come back in the order queried: value, mean, min, max, stddev,
                    // count, units, type, source1, source2. A number that fails to parse becomes
                    // NaN.
                    measData.Value = double.TryParse(splits[0], ns, fp, out valueAsDouble) == true ? valueAsDouble : double.NaN;

                    //mean
                    measData.Mean = double.TryParse(splits[1], ns, fp, out valueAsDouble) == true ? valueAsDouble : double.NaN;

                    //min
                    measData.Min = double.TryParse(splits[2], ns, fp, out valueAsDouble) == true ? valueAsDouble : double.NaN;

                    //max
                    measData.Max = double.TryParse(splits[3], ns, fp, out valueAsDouble) == true ? valueAsDouble : double.NaN;

                    //stddev
                    measData.StdDev = double.TryParse(splits[4], ns, fp, out valueAsDouble) == true ? valueAsDouble : double.NaN;

                    //count - we cast here - count is actually an integer value
                    measData.Count = Convert.ToInt32(
                        double.TryParse(splits[5], ns, fp, out valueAsDouble) == true ? valueAsDouble : double.NaN);

                    //copy the strings - this allows us to safely
                    //copy bytes to other arrays and not worry about corruption
                    //because the split array references these locations instead of copying them
                    measData.Units = (string)splits[6].Clone();

                    measData.Type = (string)splits[7].Clone();

                    measData.Source1 = (string)splits[8].Clone();

                    measData.Source2 = (string)splits[9].Clone();

                    //set the procuement method
                    measData.ProcurementMethod = MeasurementProcurementMethod.OnScreenValues;

                    //the second source only applies to delay and phase measurements
                    if (!measData.Type.ToLower().StartsWith("del") && !measData.Type.ToLower().StartsWith("pha"))
                        measData.Source2 = "";

                    //add the measurement to the return array
                    retVal.Add(measData);
                    // measCount drives progress only; slot numbers come from enabledIndexes.
                    ++measCount;
                }
            }
            else //immediate
            {
                throw (new System.NotImplementedException("Immediate measurements not implmented."));
            }

            //set the terminator back to the old state
            _vi.FormattedIO.WriteLine("VERBOSE 0");

            //raise the base data transfer finished event
            if (BaseDataTransferFinished != null)
                BaseDataTransferFinished(this, new EventArgs());

            return (retVal);
        }

        /// <summary>
        /// Same stored-exception pattern as the other asynchronous workers.
        /// </summary>
        protected ICollection<DorteVelMeasurementData> FetchMeasurementDataAsync()
        {
            //catch the measurements
            ICollection<DorteVelMeasurementData> retVal = null;

            _abortFetchMeasurementData = false;
            _fetchMeasurementDataException = null;
            //actually do all the work from the instrument..
            //fetch data
            try
            {
                // Goes through the MeasurementData accessor, so a driver without that interface
                // stores a NullReferenceException.
                retVal = this.MeasurementData.FetchMeasurementData();
            }
            catch (Exception e)
            {
                _fetchMeasurementDataException = e;
            }
            return (retVal);
        }

        /// <summary>
        /// baseAbortAsyncOperation does not accept this delegate and throws ArgumentException for
        /// it.
        /// </summary>
        protected IAsyncResult BeginFetchMeasurementData(AsyncCallback cb, object state)
        {
            //create an instance of this delegate if we havn't moved yet
            if (_fetchMeasurementDataCaller == null)
            {
                _fetchMeasurementDataCaller = new FetchMeasurementDataCaller(FetchMeasurementDataAsync);
            }
            //begin the invokation
            return (_fetchMeasurementDataCaller.BeginInvoke(cb, state));
        }

        protected ICollection<DorteVelMeasurementData> EndFetchMeasurementData(IAsyncResult ar)
        { 

            //get an ref to the end result
            ICollection<DorteVelMeasurementData> retVal = _fetchMeasurementDataCaller.EndInvoke(ar);

            //close the handle
            ar.AsyncWaitHandle.Close();

            //if we were passed an exception, raise it here.
            if (_fetchMeasurementDataException != null)
            {
                // The worker's exception is thrown here, on the caller's thread.
                throw (_fetchMeasurementDataException);
            }
            
            return (retVal);
        }
        #endregion  
        /// <summary>
        /// Provides a human readable string with additional member variables
        /// </summary>
        /// <returns>A string representing extended object information.</returns>
        public override string ToString()
        {
            // After Dispose, _vi is null, so this throws.
            return ("Model: " + Identification.Model
                + ", Series: " + Identification.Series.ToString()
                + ", VISA Addr: " + _vi.ResourceName);
        }



        #region IDisposable

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    if (_vi != null)
                    {
                        _vi.Dispose();
                        // Cleared so a second Dispose skips the session.
                        _vi = null;
                    }
                }

            }
            // Set even when disposing is false, so the session is disposed at most once.
            this.disposedValue = true;
        }

        /// <summary>
        /// The driver owns the VISA session passed to OpenSession, and disposing the driver
        /// disposes that session.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

    
        #endregion
    }
}
