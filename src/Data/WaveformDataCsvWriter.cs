/*
 * Collects oscilloscope waveforms and writes them to comma-separated files. The data is either
 * single analog, reference, RF and digital waveforms or FastFrameSet collections, never both kinds
 * at once. The add methods sort each waveform into a list by its source name and reject any that
 * do not match the first one in that list. WriteCsv checks the lists, raises its start event and
 * hands off to one of three writers. Each writer fills a 33-row string grid of labels and
 * settings, renders it through buildHeaderString, then streams one text line per sample while
 * raising progress events. FastFrame output also produces a trigger-info file, and the lists
 * persist between writes until Clear or Dispose empties them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Microsoft.Win32;
using Zalrotor.Oscilloscope;
using System.Globalization;

namespace Zalrotor.Oscilloscope.Data
{
    /// <summary>
    /// Writer class for creating csv files with waveform data.
    /// </summary>
    public class WaveformDataCsvWriter : IDisposable
    {
        #region Public Members

        /// <summary>
        /// Event raised when writing starts.
        /// </summary>
        public event EventHandler<EventArgs> WriteCsvStarted;

        /// <summary>
        /// Event raised when the percentage complete of the writing progress changes.
        /// </summary>
        public event EventHandler<WriteCsvProgressEventArgs> WriteCsvProgressUpdate;

        /// <summary>
        /// Event raised when writing is finished.
        /// </summary>
        public event EventHandler<EventArgs> WriteCsvFinished;

        /// <summary>
        /// The number of waveform sets currently registered with this writer instance.
        /// </summary>
        public int WaveformCount
        {
            // Sums the four single-waveform lists only. FastFrame sets are counted separately so
            // the add methods and WriteCsv can keep the two kinds of data mutually exclusive.
            get { return _analogWaveforms.Count + _refWaveforms.Count + _rfVsTimeWaveforms.Count + _digitalWaveforms.Count; }
        }

        /// <summary>
        /// The number of FastFrame waveform sets currently registered with this
        /// writer instance.
        /// </summary>
        public int FastFrameSetCount
        {
            get { return _fastFrameSets.Count; }
        }

        /// <summary>
        /// Gets or sets the behavior of the WriteCsv when writing CSVs for FastFrameSets.
        /// </summary>
        public bool WriteFramesToSeparateFiles { get; set; }

        /// <summary>
        /// Gets or sets the format used for csv formatting.
        /// </summary>
        public IFormatProvider FormatProvider { get; set; } = CultureInfo.InvariantCulture;

        #endregion Public Members

        #region Constructors and Destructors

        /// <summary>
        /// Initializes an instance of a writer class.
        /// </summary>
        public WaveformDataCsvWriter() : this(null) { }

        /// <summary>
        /// Initializes an instance of a writer class.
        /// </summary>
        /// <param name="stream">The stream to write to.  Set to filestream, or memory stream.</param>
        protected WaveformDataCsvWriter(Stream stream)
        {
            // The stream may be null here. Every write method replaces this field with a newly
            // created file stream, and Dispose releases whichever stream it holds last.
            this._csvOutStream = stream;

            _analogWaveforms    = new List<AnalogWaveform>();
            _refWaveforms       = new List<AnalogWaveform>();
            _rfVsTimeWaveforms  = new List<AnalogWaveform>();
            _digitalWaveforms   = new List<DigitalWaveform>();
            _fastFrameSets      = new List<FastFrameSet>();
            // Defaults to one CSV per frame for FastFrame data; set it to false before WriteCsv to
            // get all frames in a single file.
            WriteFramesToSeparateFiles = true;
        }

        /// <summary>
        /// Dispose of the WaveformDataCsvWriter.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Follows the standard dispose pattern: cleanup runs through the virtual Dispose(bool)
            // so derived classes can extend it, and finalization is suppressed afterwards.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of resources used by the waveformfile when the file has been closed.
        /// </summary>
        /// <param name="disposing">True if the call is from the dispose() routine, false if the call is from the garbage collector.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the managed path does work: the held stream is disposed and every list emptied,
            // so afterwards WaveformCount and FastFrameSetCount both read zero. Nothing happens
            // when called with false.
            if (disposing)
            {
                if (this._csvOutStream != null)                 { this._csvOutStream.Dispose(); }
                if (this._analogWaveforms != null)              { this._analogWaveforms.Clear(); }
                if (this._refWaveforms != null)                 { this._refWaveforms.Clear(); }
                if (this._rfVsTimeWaveforms != null)            { this._rfVsTimeWaveforms.Clear(); }
                if (this._digitalWaveforms != null)             { this._digitalWaveforms.Clear(); }
                if (this._fastFrameSets != null)                { this._fastFrameSets.Clear();}
            }
        }

        #endregion Constructors and Destructors

        #region Public Methods

        /// <summary>
        /// Adds an analog waveform to be included in the csv.
        /// </summary>
        /// <param name="waveform">The AnalogWaveform to add to the csv writer.</param>
        public void AddAnalogWaveform(AnalogWaveform waveform)
        {
            // Single waveforms and FastFrame sets cannot be mixed, so once any set is registered
            // every single-waveform add throws.
            if (_fastFrameSets.Count > 0)
            {
                throw new ApplicationException("Cannot add waveform to CsvWriter.  CsvWriter already contains FastFrameSet(s).");
            }

            // Routing uses the lower-cased source name, and the order of tests matters. A name
            // containing rf_ goes to the RF list even if it also contains ref, then ref selects
            // the reference list, and anything else is treated as an analog channel. For example
            // RF_1 lands in the RF list, REF2 in the reference list and CH1 in the analog list.
            if (waveform.SourceName.ToLower().Contains("rf_"))
            {
                if (_rfVsTimeWaveforms.Count == 0)
                {
                    _rfVsTimeWaveforms.Add(waveform);
                    return;
                }
                // RF waveforms share one TIME column taken from the first RF waveform, so only the
                // record length is compared with the first one added; sample intervals are not
                // checked.
                if (waveform.Horizontal.RecordLength == _rfVsTimeWaveforms[0].Horizontal.RecordLength)
                {
                    _rfVsTimeWaveforms.Add(waveform);
                    return;
                }
                throw new ApplicationException("The RF vs Time Waveform you are adding is not compatible with the waveform(s) that have already been added.  Record Lengths must match.");
            }
            else if (waveform.SourceName.ToLower().Contains("ref"))
            {
                // Reference waveforms are accepted without a length or interval check, and the
                // writer gives each one its own TIME column.
                _refWaveforms.Add(waveform);
            }
            else
            {
                if (_analogWaveforms.Count == 0)
                {
                    _analogWaveforms.Add(waveform);
                    return;
                }
                // Analog waveforms share the first one's TIME column, so both record length and
                // sample interval must equal those of the first added. The interval is compared
                // with exact floating-point equality.
                if (waveform.Horizontal.RecordLength == _analogWaveforms[0].Horizontal.RecordLength && waveform.Horizontal.XScaling.xinc == _analogWaveforms[0].Horizontal.XScaling.xinc)
                {
                    _analogWaveforms.Add(waveform);
                    return;
                }
                throw new ApplicationException("Waveform incompatibilty error.  Record Lengths and timescales of analog waveforms must match.");
            }
            return;
        }

        /// <summary>
        /// Adds a digital waveform to be included in the csv.
        /// </summary>
        /// <param name="waveform">The DigitalWaveform to add to the csv writer.</param>
        public void AddDigitalWaveform(DigitalWaveform waveform)
        {
            // Same exclusion rule as for analog waveforms: no digital waveform can join once a
            // FastFrame set is registered.
            if (_fastFrameSets.Count > 0)
            {
                throw new ApplicationException("Cannot add waveform to CsvWriter.  CsvWriter already contains FastFrameSet(s).");
            }

            if (_digitalWaveforms.Count == 0)
            {
                _digitalWaveforms.Add(waveform);
                return;
            }
            // All digital waveforms must share the record length and sample interval of the first
            // one added, compared exactly, because the data rows are padded against a single
            // digital length.
            if (waveform.Horizontal.RecordLength == _digitalWaveforms[0].Horizontal.RecordLength && waveform.Horizontal.XScaling.xinc == _digitalWaveforms[0].Horizontal.XScaling.xinc)
            {
                _digitalWaveforms.Add(waveform);
                return;
            }
            throw new ApplicationException("Waveform incompatibilty error.  Record Lengths and timescales of digital waveforms must match.");
        }

        /// <summary>
        /// Adds a fast frame set which to be included in the csv.
        /// </summary>
        /// <param name="frameSet">The frame set to be added.</param>
        public void AddFastFrameSet(FastFrameSet frameSet)
        {
            // Mirror of the check in the waveform add methods: a set is refused once any single
            // waveform is registered.
            if (WaveformCount > 0)
            {
                throw new ApplicationException("Cannot add FastFrameSet to CsvWriter.  CsvWriter already contains single waveform set data.");
            }
            if (_fastFrameSets.Count > 0)
            {
                // Every set must match the first set's frame count and frame size, because the
                // writers loop over all sets using the frame and sample counts of set zero.
                if (frameSet.FrameCount != _fastFrameSets[0].FrameCount || frameSet.FrameSize != _fastFrameSets[0].FrameSize)
                {
                    throw new ApplicationException("The FastFrameSet being added is not compatible with the FastFrameSet(s) already added.");
                }
            }
            _fastFrameSets.Add(frameSet);
        }

        /// <summary>
        /// Clears all waveforms and frameSets from the csv writer.
        /// </summary>
        public void Clear()
        {
            // Empties every list but leaves the stream field, FormatProvider and
            // WriteFramesToSeparateFiles untouched. The same writer can therefore be reloaded,
            // which the per-frame writer relies on between frames.
            _analogWaveforms.Clear();
            _refWaveforms.Clear();
            _rfVsTimeWaveforms.Clear();
            _digitalWaveforms.Clear();
            _fastFrameSets.Clear();
        }

        #region Write CSV Methods

        /// <summary>
        /// Writes all waveforms or frameSets loaded into the writer to a csv file.
        /// </summary>
        /// <param name="filename">The filename to save the waveform csv data to.</param>
        /// <param name="fileTimeStamp">The local timestamp when the file was saved.  Useful if a waveform collection is saved over a long period.  Can specify time when csv is first setup to save all files with same timestamp.</param>
        public void WriteCsv(string filename, DateTime fileTimeStamp)
        {
            // Empty writers are rejected before any file is created. Mixed content, which the add
            // methods already block, is rejected as well so the dispatch below sees only one kind
            // of data.
            if (this.WaveformCount == 0 && this.FastFrameSetCount == 0) { throw new ApplicationException("No data to write."); }
            if (this.WaveformCount > 0 && this.FastFrameSetCount > 0)
            {
                throw new ApplicationException("Error: CsvWriter cannot contain waveform data and FastFrameSet data at the same time.\r\nThis error should never happen.  Please report to the developers how you managed to make this happen.");
            }

            // The started and finished events bracket the whole write, and WriteCsvFinished is not
            // raised if a writer throws. In separate-file mode the nested per-frame writer raises
            // its own events, which are not passed on to this instance's subscribers.
            WriteCsvStarted?.Invoke(this, new EventArgs());

            if (_fastFrameSets.Count > 0)
            {
                DateTime dateSaved = fileTimeStamp;
                // The same timestamp is handed to every output file, so all per-frame files and
                // the trigger-info file show one save date and time.
                if (this.WriteFramesToSeparateFiles)
                {
                    writeFastFrameSetsToMultipleCSV(filename, dateSaved);
                }
                else
                {
                    writeFastFrameSetsToSingleCSV(_fastFrameSets, filename, dateSaved);
                }
            }
            else
            {
                writeWaveformsCSV(filename, fileTimeStamp);
            }

            WriteCsvFinished?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Writes all the waveforms that have been loaded to a csv file if not FastFrame.
        /// </summary>
        /// <param name="filename">The filename to save the waveform csv data to.</param>
        /// <param name="fileTimeStamp">The local timestamp when the file was saved.  Useful if
        /// a waveform collection is saved over a long period.  To make file save time uniform, set this when your
        /// CSV writer is init.</param>
        private void writeWaveformsCSV(string filename, DateTime fileTimeStamp)
        {
            // Buffer size of 128 KiB for File.Create, which truncates any existing file of the
            // same name.
            int granularity = 128 * 1024;

            // The new stream replaces the field. The StreamWriter below closes it when its using
            // block ends.
            _csvOutStream = File.Create(filename, granularity);

            using (StreamWriter outStream = new StreamWriter(_csvOutStream))
            {

                //======================  Header  ====================================
                #region building header

                int progress = 0;
                int lastProgress = 0;
                int analogCount = 0;
                int refCount = 0;
                int rfVsTimeCount = 0;
                int digitalCount = 0;
                int total = 0;
                int waveformCount = 0;

                // Column counts per group size the header grid. Analog and RF groups share one
                // TIME column, so each needs count + 1 columns. Every reference waveform needs its
                // own TIME and value pair plus a blank column between neighbours. Every digital
                // waveform needs a TIME column plus one column per signal, again with blanks
                // between waveforms.
                if (_analogWaveforms.Count > 0)
                {
                    analogCount = _analogWaveforms.Count + 1;
                }
                if (_refWaveforms.Count > 0)
                {
                    refCount += (_refWaveforms.Count * 2);
                    refCount += _refWaveforms.Count - 1;
                }
                if (_rfVsTimeWaveforms.Count > 0)
                {
                    rfVsTimeCount = _rfVsTimeWaveforms.Count + 1;
                }
                if (_digitalWaveforms.Count > 0)
                {
                    foreach (DigitalWaveform waveform in _digitalWaveforms)
                    {
                        digitalCount++;
                        digitalCount += waveform.SignalCount;
                    }
                    digitalCount += _digitalWaveforms.Count - 1;
                }
                total = analogCount + refCount + rfVsTimeCount + digitalCount;

                // Each group that is present adds one blank separator column after the first
                // group. For example, 2 analog, 1 reference and 1 digital waveform with 4 signals
                // give 3 + 2 + 5 = 10 columns, and three groups add 2 separators for a total of
                // 12.
                waveformCount += analogCount > 0 ? 1 : 0;
                waveformCount += refCount > 0 ? 1 : 0;
                waveformCount += rfVsTimeCount > 0 ? 1 : 0;
                waveformCount += digitalCount > 0 ? 1 : 0;
                if (waveformCount > 1)
                {
                    total += waveformCount - 1;
                }

                // The identification rows come from the first waveform of the first non-empty
                // group, taken in the order analog, reference, RF, digital. A default
                // identification is used only when every list is empty.
                DorteVelIdentification id;
                if (_analogWaveforms.Count > 0)
                {
                    id = _analogWaveforms[0].ScopeIdentification;
                }
                else if (_refWaveforms.Count > 0)
                {
                    id = _refWaveforms[0].ScopeIdentification;
                }
                else if (_rfVsTimeWaveforms.Count > 0)
                {
                    id = _rfVsTimeWaveforms[0].ScopeIdentification;
                }
                else if (_digitalWaveforms.Count > 0)
                {
                    id = _digitalWaveforms[0].ScopeIdentification;
                }
                else
                {
                    id = new DorteVelIdentification();
                }

                #endregion building header

                int row = 0;

                // Header grid of 33 rows by total columns. Rows 0 to 7 hold identification and
                // save time in columns 0 and 1, row 8 stays blank, and rows 9 to 32 hold
                // per-column settings ending with the Labels and TIME rows. Every block below
                // restarts at firstLabelRow and skips rows with row++ so all columns stay aligned.
                string[,] header = new string[33, total];
                header[row, 0] = "Manufacturer";
                header[row++, 1] = id.Manufacturer;
                // Only the three listed series put their reported model in the Model row, and
                // every other series gets the fixed literal. Model of Origin below always carries
                // the reported model.
                if (new[] 
                {
                    DorteVelSeries.TKMSO2,
                    DorteVelSeries.TKMSO4,
                    DorteVelSeries.TKMSO6
                }.Contains(id.Series))
                {
                    header[row, 0] = "Model";
                    header[row++, 1] = id.Model;
                }
                else
                {
                    header[row, 0] = "Model";
                    header[row++, 1] = "DORTEVEL";
                }
                header[row, 0] = "Model of Origin";
                header[row++, 1] = id.Model;
                header[row, 0] = "Serial Number";
                header[row++, 1] = id.SerialNumber;
                header[row, 0] = "Firmware Version";
                header[row++, 1] = id.FirmwareRevision;
                header[row, 0] = "Date Saved";
                // Both formats go through the current culture, not FormatProvider: d is the short
                // date pattern and T the long time pattern.
                header[row++, 1] = fileTimeStamp.ToString(@"d");
                header[row, 0] = "Time Saved";
                header[row++, 1] = fileTimeStamp.ToString(@"T");
                header[row, 0] = "Data Start Row";
                header[row++, 1] = (33 + 1).ToString();
                // Row 8 is left empty, so the settings block starts at row 9.
                row++; // DatDataStartRow spot


                int firstLabelRow   = row;
                int index           = 0;
                // Column 0 is the analog label column. Its skipped rows line it up with the value
                // columns, ending with Labels on row 31 and TIME on row 32. Whether the frame
                // labels appear depends on the first analog waveform alone.
                if (_analogWaveforms.Count > 0)
                {
                    header[row++, index] = "Waveform Type";
                    header[row++, index] = "Point Format";
                    header[row++, index] = "Horizontal Units";
                    header[row++, index] = "Horizontal Scale";
                    header[row++, index] = "Horizontal Delay";
                    header[row++, index] = "Sample Interval";
                    header[row++, index] = "Record Length";
                    header[row++, index] = "Zero Index";
                    header[row++, index] = "Timestamp";
                    row++;
                    header[row++, index] = "Gating";
                    header[row++, index] = "Probe Attenuation";
                    header[row++, index] = "Vertical Units";
                    header[row++, index] = "Vertical Offset";
                    header[row++, index] = "Vertical Scale";
                    header[row++, index] = "Vertical Position";
                    row++;

                    if (_analogWaveforms[0].IsFastFrame)
                    {
                        header[row++, index] = "Frame Number";
                        header[row++, index] = "Frames Total";
                        header[row++, index] = "Frame is Summary";
                        if (_analogWaveforms[0].IsSummaryFrame)
                        {
                            header[row++, index] = "Summary Frame";
                        }
                        else
                        {
                            row++;
                        }
                    }
                    else
                    {
                        row += 4;
                    }
                    row++;
                    header[row++, index] = "Labels";
                    header[row++, index] = "TIME";
                }

                // Each analog waveform fills the next column, starting at 1, on the same rows as
                // the labels in column 0. Numbers pass through FormatProvider so decimal
                // separators follow one format.
                int ai = 0;
                for (; ai < _analogWaveforms.Count; ai++)
                {
                    row = firstLabelRow;
                    index++;
                    header[row++, index] = "ANALOG";
                    header[row++, index] = _analogWaveforms[ai].Vertical.PointFormat;
                    header[row++, index] = _analogWaveforms[ai].Horizontal.XUnits;
                    header[row++, index] = _analogWaveforms[ai].Horizontal.Scale.ToString(FormatProvider);
                    header[row++, index] = _analogWaveforms[ai].Horizontal.DelayTime.ToString(FormatProvider);
                    header[row++, index] = _analogWaveforms[ai].Horizontal.XScaling.xinc.ToString(FormatProvider);
                    header[row++, index] = _analogWaveforms[ai].Horizontal.RecordLength.ToString(FormatProvider);
                    header[row++, index] = _analogWaveforms[ai].Horizontal.ZeroIndex.ToString(FormatProvider);
                    header[row++, index] = _analogWaveforms[ai].Timestamp;
                    row++;
                    header[row++, index] = "0.0% to 100.0%";
                    // Probe attenuation is shown only for sources whose lower-cased name contains
                    // ch, and is left blank when it is NaN. The 0.## format trims trailing zeros,
                    // so 10 prints as 10X and 2.5 as 2.5X.
                    if (_analogWaveforms[ai].SourceName.ToLower().Contains("ch"))
                    {
                        header[row++, index] = float.IsNaN(_analogWaveforms[ai].ProbeAttenuation) ? "" : string.Format(FormatProvider, "{0:0.##}X", _analogWaveforms[ai].ProbeAttenuation);
                    }
                    else
                    {
                        header[row++, index] = "";
                    }
                    header[row++, index] = _analogWaveforms[ai].Vertical.YUnits;
                    header[row++, index] = _analogWaveforms[ai].Vertical.Offset.ToString(FormatProvider);
                    header[row++, index] = _analogWaveforms[ai].Vertical.Scale.ToString(FormatProvider);
                    header[row++, index] = _analogWaveforms[ai].Vertical.Position.ToString(FormatProvider);
                    row++;
                    // Four rows are consumed here whether or not the waveform is a frame, so the
                    // label and source name land on rows 31 and 32 in every column.
                    if (_analogWaveforms[ai].IsFastFrame)
                    {
                        header[row++, index] = _analogWaveforms[ai].FrameNumber.ToString(FormatProvider);
                        header[row++, index] = _analogWaveforms[ai].FrameCount.ToString(FormatProvider);
                        if (_analogWaveforms[ai].IsSummaryFrame)
                        {
                            header[row++, index] = "Yes";
                            header[row++, index] = _analogWaveforms[ai].SummaryFrameMode.ToString();
                        }
                        else
                        {
                            header[row++, index] = "No";
                            row++;
                        }
                    }
                    else
                    {
                        row += 4;
                    }
                    row++;
                    header[row++, index] = _analogWaveforms[ai].Label;
                    header[row++, index] = _analogWaveforms[ai].SourceName;
                }

                if (_refWaveforms.Count > 0)
                {
                    row = firstLabelRow;
                    // The reference block starts one blank column after the analog block. With 2
                    // analog waveforms, index is 2 here, so the first reference label column is 4
                    // and column 3 stays empty.
                    index += analogCount > 0 ? 2 : 0;
                    for (int i = 0; i < _refWaveforms.Count; i++)
                    {
                        // Each later reference waveform moves two columns: one past its value
                        // column and one blank separator. Label and value pairs therefore sit at 4
                        // and 5, 7 and 8, and so on.
                        if (i > 0)
                        {
                            index = index + 2;
                        }
                        header[row++, index] = "Waveform Type";
                        header[row++, index] = "Point Format";
                        header[row++, index] = "Horizontal Units";
                        header[row++, index] = "Horizontal Scale";
                        header[row++, index] = "Horizontal Delay";
                        header[row++, index] = "Sample Interval";
                        header[row++, index] = "Record Length";
                        header[row++, index] = "Zero Index";
                        header[row++, index] = "Timestamp";
                        row++;
                        header[row++, index] = "Gating";
                        header[row++, index] = "Probe Attenuation";
                        header[row++, index] = "Vertical Units";
                        header[row++, index] = "Vertical Offset";
                        header[row++, index] = "Vertical Scale";
                        header[row++, index] = "Vertical Position";
                        row++;
                        // The frame label rows in every reference label column follow the first
                        // reference waveform's flags, while each value column uses its own
                        // waveform's flags.
                        if (_refWaveforms[0].IsFastFrame)
                        {
                            header[row++, index] = "Frame Number";
                            header[row++, index] = "Frames Total";
                            header[row++, index] = "Frame is Summary";
                            if (_refWaveforms[0].IsSummaryFrame)
                            {
                                header[row++, index] = "Summary Frame Mode";
                            }
                            else
                            {
                                row++;
                            }
                        }
                        else
                        {
                            row += 4;
                        }
                        row++;
                        header[row++, index] = "Labels";
                        header[row++, index] = "TIME";

                        row = firstLabelRow;
                        index++;
                        header[row++, index] = "ANALOG";
                        header[row++, index] = _refWaveforms[i].Vertical.PointFormat;
                        header[row++, index] = _refWaveforms[i].Horizontal.XUnits;
                        header[row++, index] = _refWaveforms[i].Horizontal.Scale.ToString(FormatProvider);
                        header[row++, index] = _refWaveforms[i].Horizontal.DelayTime.ToString(FormatProvider);
                        header[row++, index] = _refWaveforms[i].Horizontal.XScaling.xinc.ToString(FormatProvider);
                        header[row++, index] = _refWaveforms[i].Horizontal.RecordLength.ToString(FormatProvider);
                        header[row++, index] = _refWaveforms[i].Horizontal.ZeroIndex.ToString(FormatProvider);
                        header[row++, index] = _refWaveforms[i].Timestamp.ToString();
                        row++;
                        header[row++, index] = "0.0% to 100.0%";
                        // Reference columns never show a probe attenuation.
                        header[row++, index] = "";
                        header[row++, index] = _refWaveforms[i].Vertical.YUnits;
                        header[row++, index] = _refWaveforms[i].Vertical.Offset.ToString(FormatProvider);
                        header[row++, index] = _refWaveforms[i].Vertical.Scale.ToString(FormatProvider);
                        header[row++, index] = _refWaveforms[i].Vertical.Position.ToString(FormatProvider);
                        row++;
                        if (_refWaveforms[i].IsFastFrame)
                        {
                            header[row++, index] = _refWaveforms[i].FrameNumber.ToString(FormatProvider);
                            header[row++, index] = _refWaveforms[i].FrameCount.ToString(FormatProvider);
                            if (_refWaveforms[i].IsSummaryFrame)
                            {
                                header[row++, index] = "Yes";
                                header[row++, index] = _refWaveforms[i].SummaryFrameMode.ToString();
                            }
                            else
                            {
                                header[row++, index] = "No";
                                row++;
                            }
                        }
                        else
                        {
                            row += 4;
                        }
                        row++;
                        header[row++, index] = _refWaveforms[i].Label;
                        header[row++, index] = _refWaveforms[i].SourceName;
                    }
                }

                if (_rfVsTimeWaveforms.Count > 0)
                {
                    row = firstLabelRow;
                    // The RF block starts after a blank column when any analog or reference group
                    // comes before it. Its single label column, filled once before the loop, also
                    // serves as the shared TIME column.
                    index += analogCount > 0 || refCount > 0 ? 2 : 0;
                    header[row++, index] = "Waveform Type";
                    header[row++, index] = "Point Format";
                    header[row++, index] = "Horizontal Units";
                    header[row++, index] = "Horizontal Scale";
                    header[row++, index] = "Horizontal Delay";
                    header[row++, index] = "Sample Interval";
                    header[row++, index] = "Record Length";
                    header[row++, index] = "Zero Index";
                    header[row++, index] = "Timestamp";
                    row++;
                    header[row++, index] = "Gating";
                    header[row++, index] = "Probe Attenuation";
                    header[row++, index] = "Vertical Units";
                    header[row++, index] = "Vertical Offset";
                    header[row++, index] = "Vertical Scale";
                    header[row++, index] = "Vertical Position";
                    row++;
                    if (_rfVsTimeWaveforms[0].IsFastFrame)
                    {
                        header[row++, index] = "Frame Number";
                        header[row++, index] = "Frames Total";
                        header[row++, index] = "Frame is Summary";
                        if (_rfVsTimeWaveforms[0].IsSummaryFrame)
                        {
                            header[row++, index] = "Summary Frame Mode";
                        }
                        else
                        {
                            row++;
                        }
                    }
                    else
                    {
                        row += 4;
                    }
                    row++;
                    header[row++, index] = "Labels";
                    header[row++, index] = "TIME";

                    // Each RF waveform takes the next column to the right, so all RF values line
                    // up under the TIME values of the first RF waveform.
                    for (int i = 0; i < _rfVsTimeWaveforms.Count; i++)
                    {
                        row = firstLabelRow;
                        index++;
                        header[row++, index] = "RF_TD";
                        header[row++, index] = _rfVsTimeWaveforms[i].Vertical.PointFormat;
                        header[row++, index] = _rfVsTimeWaveforms[i].Horizontal.XUnits;
                        header[row++, index] = _rfVsTimeWaveforms[i].Horizontal.Scale.ToString(FormatProvider);
                        header[row++, index] = _rfVsTimeWaveforms[i].Horizontal.DelayTime.ToString(FormatProvider);
                        header[row++, index] = _rfVsTimeWaveforms[i].Horizontal.XScaling.xinc.ToString(FormatProvider);
                        header[row++, index] = _rfVsTimeWaveforms[i].Horizontal.RecordLength.ToString(FormatProvider);
                        header[row++, index] = _rfVsTimeWaveforms[i].Horizontal.ZeroIndex.ToString(FormatProvider);
                        header[row++, index] = _rfVsTimeWaveforms[i].Timestamp.ToString();
                        row++;
                        header[row++, index] = "0.0499750124938% to 100.0%";
                        // RF columns show attenuation without the ch name test used for analog
                        // channels, and use the general G format instead of 0.##.
                        header[row++, index] = float.IsNaN(_rfVsTimeWaveforms[i].ProbeAttenuation) ? "" : string.Format(FormatProvider, "{0:G}X", _rfVsTimeWaveforms[i].ProbeAttenuation);
                        header[row++, index] = _rfVsTimeWaveforms[i].Vertical.YUnits;
                        header[row++, index] = _rfVsTimeWaveforms[i].Vertical.Offset.ToString(FormatProvider);
                        header[row++, index] = _rfVsTimeWaveforms[i].Vertical.Scale.ToString(FormatProvider);
                        header[row++, index] = _rfVsTimeWaveforms[i].Vertical.Position.ToString(FormatProvider);
                        row++;
                        if (_rfVsTimeWaveforms[i].IsFastFrame)
                        {
                            header[row++, index] = _rfVsTimeWaveforms[i].FrameNumber.ToString(FormatProvider);
                            header[row++, index] = _rfVsTimeWaveforms[i].FrameCount.ToString(FormatProvider);
                            if (_rfVsTimeWaveforms[i].IsSummaryFrame)
                            {
                                header[row++, index] = "Yes";
                                header[row++, index] = _rfVsTimeWaveforms[i].SummaryFrameMode.ToString();
                            }
                            else
                            {
                                header[row++, index] = "No";
                                row++;
                            }
                        }
                        else
                        {
                            row += 4;
                        }
                        row++;
                        header[row++, index] = _rfVsTimeWaveforms[i].Label;
                        header[row++, index] = _rfVsTimeWaveforms[i].SourceName;
                    }

                }

                if (_digitalWaveforms.Count > 0)
                {
                    row = firstLabelRow;
                    // The digital block starts one blank column after any earlier group.
                    index += analogCount > 0 || refCount > 0 || rfVsTimeCount > 0 ? 2 : 0;

                    for (int i = 0; i < _digitalWaveforms.Count; i++)
                    {
                        // Each digital waveform writes its own label column. Rows that analog
                        // columns use for delay and probe attenuation are left empty, and row += 8
                        // jumps from row 23 to 31 so Labels and TIME still fall on rows 31 and 32.
                        row = firstLabelRow;
                        header[row++, index] = "Waveform Type";
                        header[row++, index] = "Point Format";
                        header[row++, index] = "Horizontal Units";
                        header[row++, index] = "Horizontal Scale";
                        header[row++, index] = "";
                        header[row++, index] = "Sample Interval";
                        header[row++, index] = "Record Length";
                        header[row++, index] = "Zero Index";
                        header[row++, index] = "Timestamp";
                        row++;
                        header[row++, index] = "Gating";
                        header[row++, index] = "";
                        header[row++, index] = "Vertical Units";
                        header[row++, index] = "Threshold Used";
                        row += 4 + 4;
                        header[row++, index] = "Labels";
                        header[row++, index] = "TIME";

                        // The column right of the label column gets the waveform-wide rows 9 to
                        // 20. The first signal then fills rows 21 and below in that same column,
                        // so the waveform needs no column of its own.
                        row = firstLabelRow;
                        index++;
                        header[row++, index] = "DIGITAL";
                        header[row++, index] = "Y";
                        header[row++, index] = _digitalWaveforms[i].Horizontal.XUnits;
                        header[row++, index] = _digitalWaveforms[i].Horizontal.Scale.ToString(FormatProvider);
                        header[row++, index] = "";
                        header[row++, index] = _digitalWaveforms[i].Horizontal.XScaling.xinc.ToString(FormatProvider);
                        header[row++, index] = _digitalWaveforms[i].Horizontal.RecordLength.ToString(FormatProvider);
                        header[row++, index] = _digitalWaveforms[i].Horizontal.ZeroIndex.ToString(FormatProvider);
                        header[row++, index] = _digitalWaveforms[i].Timestamp;
                        row++;
                        header[row++, index] = "0.0% to 100.0%";
                        header[row++, index] = "";
                        // Each signal takes one column: units V on row 21, threshold on row 22,
                        // then row += 8 moves from 23 to 31 for its label and source name. For
                        // example, 4 signals starting at column 8 fill columns 8 to 11.
                        int SignalRow = row;
                        foreach (DigitalSignal signal in _digitalWaveforms[i].Signals)
                        {
                            row = SignalRow;
                            header[row++, index] = "V";
                            header[row++, index] = signal.SignalDescription.Threshold.ToString(FormatProvider);
                            row += 8;
                            header[row++, index] = signal.SignalDescription.Label;
                            header[row++, index] = signal.SignalDescription.SourceName;
                            index++;
                        }
                        // Leaves one blank column before the next digital waveform's label column,
                        // matching the count - 1 separators added when sizing the grid.
                        index++;
                    }
                }

                // All 33 header lines are written before any data row.
                outStream.Write(buildHeaderString(ref header));

                //======================  Writing Values   ==============================

                long count_for_analog = 0;
                long count_for_ref = 0;
                long count_for_rf_vs_time = 0;
                long count_for_digital = 0;
                long max = 0;

                foreach (AnalogWaveform waveform in _analogWaveforms)
                {
                    count_for_analog = Math.Max(waveform.Horizontal.RecordLength, count_for_analog);
                }

                foreach (AnalogWaveform waveform in _refWaveforms)
                {
                    count_for_ref = Math.Max(waveform.Horizontal.RecordLength, count_for_ref);
                }

                foreach (AnalogWaveform waveform in _rfVsTimeWaveforms)
                {
                    count_for_rf_vs_time = Math.Max(waveform.Horizontal.RecordLength, count_for_rf_vs_time);
                }

                foreach (DigitalWaveform waveform in _digitalWaveforms)
                {
                    count_for_digital = Math.Max(waveform.Horizontal.RecordLength, count_for_digital);
                }

                max = Math.Max(count_for_analog, max);
                max = Math.Max(count_for_ref, max);
                max = Math.Max(count_for_rf_vs_time, max);
                max = Math.Max(count_for_digital, max);

                // One builder is cleared and reused for every data line.
                StringBuilder sb = new StringBuilder(1024);
                for (long count = 0; count < max; count++)
                {
                    sb.Clear();
                    if (_analogWaveforms.Count > 0)
                    {
                        if (count < count_for_analog)
                        {
                            // The TIME field uses only the first analog waveform's horizontal
                            // axis, which every analog waveform was checked to match in record
                            // length and sample interval. Values use e9 formatting.
                            sb.Append(_analogWaveforms[0].Horizontal[count].ToString(floatPtFormat, FormatProvider));
                            foreach (AnalogWaveform waveform in _analogWaveforms)
                            {
                                sb.Append(",");
                                sb.Append(waveform[count].ToString(floatPtFormat, FormatProvider));
                            }
                        }
                        else
                        {
                            // Past the analog length the group is padded with one comma per
                            // waveform, which keeps later groups in their columns.
                            foreach (AnalogWaveform waveform in _analogWaveforms)
                            {
                                sb.Append(",");
                            }
                        }
                    }
                    if (_refWaveforms.Count > 0)
                    {
                        if (_analogWaveforms.Count > 0)
                        {
                            // The double comma leaves the blank separator column between groups.
                            sb.Append(",,");
                        }
                        // Each reference waveform writes its own time and value, or a single comma
                        // once the line is past its own record length, so references of different
                        // lengths stay aligned. A double comma separates it from the next
                        // reference unless it is the last in the list.
                        foreach (AnalogWaveform waveform in _refWaveforms)
                        {
                            if (count < waveform.Horizontal.RecordLength)
                            {
                                sb.Append(waveform.Horizontal[count].ToString(floatPtFormat, FormatProvider));
                                sb.Append(",");
                                sb.Append(waveform[count].ToString(floatPtFormat, FormatProvider));
                            }
                            else
                            {
                                sb.Append(",");
                            }
                            if (waveform != _refWaveforms.Last())
                            {
                                sb.Append(",,");
                            }
                        }
                    }
                    if (_rfVsTimeWaveforms.Count > 0)
                    {
                        if (_analogWaveforms.Count > 0 || _refWaveforms.Count > 0)
                        {
                            sb.Append(",,");
                        }
                        if (count < count_for_rf_vs_time)
                        {
                            // RF values share the TIME field of the first RF waveform, matching
                            // the single RF label column in the header.
                            sb.Append(_rfVsTimeWaveforms[0].Horizontal[count].ToString(floatPtFormat, FormatProvider));
                            foreach (AnalogWaveform waveform in _rfVsTimeWaveforms)
                            {
                                sb.Append(",");
                                sb.Append(waveform[count].ToString(floatPtFormat, FormatProvider));
                            }
                        }
                        else
                        {
                            foreach (AnalogWaveform waveform in _rfVsTimeWaveforms)
                            {
                                sb.Append(",");
                            }
                        }
                    }
                    if (_digitalWaveforms.Count > 0)
                    {
                        if (_analogWaveforms.Count > 0 || _refWaveforms.Count > 0 || _rfVsTimeWaveforms.Count > 0)
                        {
                            sb.Append(",,");
                        }
                        // Padding follows the longest digital record rather than each waveform's
                        // own length; the add checks keep all digital record lengths equal.
                        if (count < count_for_digital)
                        {
                            foreach (DigitalWaveform waveform in _digitalWaveforms)
                            {
                                // Each digital waveform writes its own time, then one field per
                                // signal. Signal samples are appended with StringBuilder's default
                                // formatting rather than FormatProvider.
                                sb.Append(waveform.Horizontal[count].ToString(floatPtFormat, FormatProvider));
                                for (int i = 0; i < waveform.SignalCount; i++)
                                {
                                    sb.Append(",");
                                    sb.Append(waveform.Signals[i][count]);
                                }
                                if (waveform != _digitalWaveforms.Last())
                                {
                                    sb.Append(",,");
                                }
                            }
                        }
                        else
                        {
                            foreach (DigitalWaveform waveform in _digitalWaveforms)
                            {
                                // Writes one comma per signal as padding; the loop direction has
                                // no effect on the output.
                                for (int i = waveform.SignalCount - 1; i >= 0; i--)
                                {
                                    sb.Append(",");
                                }
                                if (waveform != _digitalWaveforms.Last())
                                {
                                    sb.Append(",,");
                                }
                            }
                        }
                    }
                    outStream.WriteLine(sb.ToString());

                    // Percent of lines written, which stays between 0 and 99 because count never
                    // reaches max. An event fires whenever the percent rises and also every 10,000
                    // lines, including the very first. With max at 250,000, for example, the
                    // percent rises every 2,500 lines.
                    progress = (int)((count * 100) / max);
                    if (progress > lastProgress || (count % 10000) == 0)
                    {
                        WriteCsvProgressUpdate?.Invoke(this, new WriteCsvProgressEventArgs(progress));
                        lastProgress = progress;
                    }
                }
            }
        }

        /// <summary>
        /// Writes all the frames of a Zalrotor FastFrame waveform to CSV, one file per frame.
        /// </summary>
        /// <param name="filename">The filename to save the waveform csv data to.</param>
        /// <param name="fileTimeStamp">The local timestamp when the file was saved.  Useful if a waveform collection is saved over a long period.  To make file save uniform, set this when your
        /// CSV writer is init.</param>
        private void writeFastFrameSetsToMultipleCSV(string filename, DateTime fileTimeStamp)
        {
            // Splits the target name so each frame file keeps the directory and extension. For
            // example, frame 7 of out/scope.csv becomes out/scope_frame_00007.csv, with d5 padding
            // the frame number to five digits.
            string dir = Path.GetDirectoryName(filename);
            string filenameNoExtension = Path.GetFileNameWithoutExtension(filename);
            string ext = Path.GetExtension(filename);
            // A nested writer formats each frame with this writer's FormatProvider. Its FastFrame
            // list stays empty, so every one of its WriteCsv calls goes through writeWaveformsCSV.
            WaveformDataCsvWriter writer = new WaveformDataCsvWriter();
            writer.FormatProvider = this.FormatProvider;
            
            for (int i = 0; i < _fastFrameSets[0].FrameCount; i++)
            {
                for (int j = 0; j < _fastFrameSets.Count; j++)
                {
                    // Frame i of every set is added as an ordinary analog waveform, so
                    // AddAnalogWaveform's source-name routing and matching rules apply. Sets from
                    // reference or RF sources land in those groups, and a mismatch throws partway
                    // through the frames.
                    writer.AddAnalogWaveform(_fastFrameSets[j][i]);
                }
                string newFilename = Path.Combine(dir, string.Format("{0}_frame_{1:d5}{2}",
                                                    filenameNoExtension,
                                                    i, ext));
                writer.WriteCsv(newFilename, fileTimeStamp);
                // Empties the nested writer before the next frame, otherwise frames would pile up
                // as extra columns.
                writer.Clear();
                // Progress is reported after each frame file as frame index times 100 over the
                // frame count, so 4 frames report 0, 25, 50 and 75.
                WriteCsvProgressUpdate?.Invoke(this, new WriteCsvProgressEventArgs(i*100 / _fastFrameSets[0].FrameCount));
            }
            // The trigger-info file takes its name from the original filename, not a frame file,
            // so it sits beside the frame files.
            writeFastFrameTriggerInfoToCSV(_fastFrameSets, filename, fileTimeStamp);
            return;
        }

        /// <summary>
        /// Writes all the frames of Zalrotor FastFrame waveforms to CSV, one file total.
        /// </summary>
        /// <param name="ffsets">
        /// The FastFrameSets to  save to a single CSV file.  Each FastFrameSet
        /// is considered to be a single waveform.  All FastFrameSets must have the
        /// same number of frames.
        /// </param>
        /// <param name="filename">The filename to save the waveform csv data to.</param>
        /// <param name="fileTimeStamp">The local timestamp when the file was saved.</param>
        private void writeFastFrameSetsToSingleCSV(List<FastFrameSet> ffsets, string filename, DateTime fileTimeStamp)
        {
            int granularity = 128 * 1024;

            // Creates or truncates the single output file for all frames. The StreamWriter below
            // closes it.
            _csvOutStream = File.Create(filename, granularity);

            StringBuilder sb = new StringBuilder(4096);

            using (StreamWriter outStream = new StreamWriter(_csvOutStream))
            {
                //======================  Header  ====================================
                #region building header

                int progress = 0;
                int lastProgress = 0;

                // One TIME column plus one value column per set. All sets share the TIME values of
                // set zero.
                int total = 1 + ffsets.Count;
                int headerSize = 33;    // fixed header width.

                int row, index;
                row = 0;
                index = 0;
                string[,] header = new string[headerSize, total];
                header[row, 0] = "Manufacturer";
                header[row++, 1] = ffsets[0].ScopeIdentification.Manufacturer;
                if (new[] 
                {
                    DorteVelSeries.TKMSO2,
                    DorteVelSeries.TKMSO4,
                    DorteVelSeries.TKMSO6
                }.Contains(ffsets[0].ScopeIdentification.Series))
                {
                    header[row, 0] = "Model";
                    header[row++, 1] = ffsets[0].ScopeIdentification.Model;
                }
                else
                {
                    header[row, 0] = "Model";
                    header[row++, 1] = "DORTEVEL";
                }
                header[row, 0] = "Model of Origin";
                header[row++, 1] = ffsets[0].ScopeIdentification.Model;
                header[row, 0] = "Serial Number";
                header[row++, 1] = ffsets[0].ScopeIdentification.SerialNumber;
                header[row, 0] = "Firmware Version";
                header[row++, 1] = ffsets[0].ScopeIdentification.FirmwareRevision;
                header[row, 0] = "Date Saved";
                header[row++, 1] = fileTimeStamp.ToString(@"d");
                header[row, 0] = "Time Saved";
                header[row++, 1] = fileTimeStamp.ToString(@"T");
                header[row, 0] = "Data Start Row";
                header[row++, 1] = (headerSize + 1).ToString();
                // Rows 0 to 7 follow the same identification layout as writeWaveformsCSV and row 8
                // stays empty.
                row++; // DatDataStartRow spot

                int firstLabelRow   = row;
                index               = 0;
                header[row++, index] = "Waveform Type";
                header[row++, index] = "Point Format";
                header[row++, index] = "Horizontal Units";
                header[row++, index] = "Horizontal Scale";
                header[row++, index] = "Horizontal Delay";
                header[row++, index] = "Sample Interval";
                header[row++, index] = "Record Length";
                header[row++, index] = "Zero Index";
                header[row++, index] = "Timestamp";
                row++;
                header[row++, index] = "Gating";
                header[row++, index] = "Probe Attenuation";
                header[row++, index] = "Vertical Units";
                header[row++, index] = "Vertical Offset";
                header[row++, index] = "Vertical Scale";
                header[row++, index] = "Vertical Position";
                // Unlike the per-waveform layout, rows 25, 26, 28 and 30 are left empty and rows
                // 27 and 29 carry frame count and summary mode, so Labels and TIME still land on
                // rows 31 and 32.
                row++;
                row++; // FrameNumber is header for 2nd set
                header[row++, index] = "FastFrame Count";
                row++; // Frames total is header for 2nd set
                header[row++, index] = "Summary Frame";
                row++; // "Frame is Summary" is header for 2nd set
                header[row++, index] = "Labels";
                header[row++, index] = "TIME";

                for (int i = 0; i < ffsets.Count; i++)
                {
                    row = firstLabelRow;
                    index++;
                    header[row++, index] = "ANALOG";
                    header[row++, index] = ffsets[i].Vertical.PointFormat;
                    header[row++, index] = ffsets[i].Horizontal.XUnits;
                    header[row++, index] = ffsets[i].Horizontal.Scale.ToString(FormatProvider);
                    header[row++, index] = ffsets[i].Horizontal.DelayTime.ToString(FormatProvider);
                    header[row++, index] = ffsets[i].Horizontal.XScaling.xinc.ToString(FormatProvider);
                    header[row++, index] = ffsets[i].Horizontal.RecordLength.ToString(FormatProvider);
                    header[row++, index] = ffsets[i].Horizontal.ZeroIndex.ToString(FormatProvider);
                    // The timestamp comes from frame 0 of each set; per-frame timestamps go to the
                    // trigger-info file.
                    header[row++, index] = ffsets[i][0].Timestamp;

                    row++;
                    header[row++, index] = "0.0% to 100.0%";

                    if (ffsets[i].SourceName.ToLower().Contains("ch"))
                    {
                        header[row++, index] = float.IsNaN(ffsets[i].ProbeAttenuation) ? "" : string.Format(FormatProvider, "{0:0.##}X", ffsets[i].ProbeAttenuation);
                    }
                    else
                    {
                        header[row++, index] = "";
                    }
                    header[row++, index] = ffsets[i].Vertical.YUnits;
                    // Vertical Offset here reads the yoff scaling value, whereas the
                    // single-waveform writer reads the Offset property.
                    header[row++, index] = ffsets[i].Vertical.YScaling.yoff.ToString(FormatProvider);
                    header[row++, index] = ffsets[i].Vertical.Scale.ToString(FormatProvider);
                    header[row++, index] = ffsets[i].Vertical.Position.ToString(FormatProvider);
                    row++;
                    row++; // FrameNumber is header for 2nd set
                    header[row++, index] = ffsets[i].FrameCount.ToString(FormatProvider);
                    row++; // Frames total is header for 2nd set
                    header[row++, index] = ffsets[i].SummaryFrameMode.ToString();
                    row++; // "Frame is Summary" is header for 2nd set
                    header[row++, index] = ffsets[i].Label;
                    header[row++, index] = ffsets[i].SourceName;
                }

                outStream.Write(buildHeaderString(ref header));

                #endregion building header

                //======================  Writing Values   ==============================

                progress = 1;
                lastProgress = 1;
                WriteCsvProgressUpdate?.Invoke(this, new WriteCsvProgressEventArgs(progress));

                long waveformSize = ffsets[0].FrameSize;

                // Frames are written one after another as blocks of FrameSize lines, so 10 frames
                // of 1,000 samples give 10,000 data lines. The TIME field repeats set zero's
                // horizontal values for every frame, and numbers use FormatProvider without the e9
                // format.
                for (int frameNum = 0; frameNum < ffsets[0].FrameCount; frameNum++)
                {
                    for (long valueNum = 0; valueNum < waveformSize; valueNum++)
                    {
                        sb.Clear();
                        sb.Append(ffsets[0].Horizontal[valueNum].ToString(FormatProvider));
                        foreach (FastFrameSet ffset in ffsets)
                        {
                            sb.Append(",");
                            sb.Append(ffset.GetFrameData(frameNum).Samples[valueNum].ToString(FormatProvider));
                        }
                        outStream.WriteLine(sb.ToString());
                    }
                    // Progress is checked once per frame; frame 2 of 8 gives 25. An event fires
                    // only when the percent rises.
                    progress = (frameNum * 100) / ffsets[0].FrameCount;
                    if (progress > lastProgress)
                    {
                        WriteCsvProgressUpdate?.Invoke(this, new WriteCsvProgressEventArgs(progress));
                        lastProgress = progress;
                    }
                }
            }
            // Runs after the using block has closed the data file.
            writeFastFrameTriggerInfoToCSV(ffsets, filename, fileTimeStamp);
        }

        /// <summary>
        /// Writes a trigger info file for a FastFrameSet.
        /// </summary>
        /// <param name="ffsets">The entire set of waveforms.</param>
        /// <param name="filename">The filename that will be where the <code>ffsets</code> get saved to.</param>
        /// <param name="fileTimeStamp">The current time.</param>
        private void writeFastFrameTriggerInfoToCSV(List<FastFrameSet> ffsets, string filename, DateTime fileTimeStamp)
        {
            // For example, scope.csv becomes scope_trigger_info.csv, while data.txt becomes
            // data.txt_trigger_info.csv. EndsWith is case-sensitive here, so SCOPE.CSV keeps its
            // extension inside the new name.
            string newFilename = filename.EndsWith(".csv") ? filename.Substring(0, filename.Length - 4) + "_trigger_info.csv" : filename + "_trigger_info.csv";
            int granularity = 16 * 1024;
            // 16 KiB buffer; the StreamWriter below disposes this stream.
            FileStream triggerInfoStream = File.Create(newFilename, granularity);
            StringBuilder sb = new StringBuilder(4096);
            sb.Clear();

            using (StreamWriter outStream = new StreamWriter(triggerInfoStream))
            {
                // Every settings row ends with a trailing comma and is read from set zero only, so
                // all sets are taken to share identification, frame count and summary mode.
                sb.AppendLine("Manufacturer," + ffsets[0].ScopeIdentification.Manufacturer + ",");
                sb.AppendLine("Model," + ffsets[0].ScopeIdentification.Model + ",");
                sb.AppendLine("Serial Number," + ffsets[0].ScopeIdentification.SerialNumber + ",");
                sb.AppendLine("Firmware Version," + ffsets[0].ScopeIdentification.FirmwareRevision + ",");
                sb.AppendLine("Date Saved," + fileTimeStamp.ToString("d") + ",");
                sb.AppendLine("Time Saved," + fileTimeStamp.ToString("T") + ",");
                sb.AppendLine("Frame Count," + ffsets[0].FrameCount.ToString(FormatProvider) + ",");
                sb.AppendLine("Summary Frame," + ffsets[0].SummaryFrameMode.ToString() + ",");
                sb.AppendLine();
                // The Label and Source rows give each set two columns after the first. These match
                // the Zero Index and Timestamp pair written per set in the Frame rows.
                sb.Append("Label,");
                for (int i = 0; i < ffsets.Count; i++)
                {
                    sb.Append(ffsets[i].Label + ",,");
                }
                sb.AppendLine();
                sb.Append("Source,");
                for (int i = 0; i < ffsets.Count; i++)
                {
                    sb.Append(ffsets[i].SourceName + ",,");
                }
                sb.AppendLine();
                sb.Append("Frame");
                for (int i = 0; i < ffsets.Count; i++)
                {
                    sb.Append(",Zero Index,Timestamp");
                }
                sb.AppendLine();
                outStream.Write(sb);

                // One line per frame: the frame index, then the zero index and timestamp of frame
                // i from each set in set order.
                for (int i = 0; i < ffsets[0].FrameCount; i++)
                {
                    sb.Clear();
                    sb.Append(string.Format(@"{0}", i));
                    for (int j = 0; j < ffsets.Count; j++)
                    {
                        sb.Append(@"," + ffsets[j][i].Horizontal.ZeroIndex.ToString(FormatProvider) + @"," + ffsets[j][i].Timestamp);
                    }
                    sb.AppendLine();
                    outStream.Write(sb);
                }
            }
        }

        /// <summary>
        /// Renders the grid row by row: fields are joined with commas, null cells become empty
        /// fields, and each row ends with the platform line break. A 33 by 12 grid yields 33 lines
        /// of 11 commas each.
        /// </summary>
        private string buildHeaderString(ref string[,] header)
        {
            StringBuilder sb = new StringBuilder(4096);
            int rows = header.GetLength(0);
            int cols = header.GetLength(1);

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    if (col != 0) { sb.Append(@","); }
                    if (header[row, col] != null) { sb.Append(header[row, col]); }
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
        /// <summary>
        /// A standalone single-waveform format with its own fixed layout. Numbers use the
        /// parameterless ToString and so the current culture, and blank lines stand in for the
        /// frame rows when the waveform is not a frame.
        /// </summary>
        private static void WriteAnalogWaveformToCSV(string filename, AnalogWaveform waveform)
        {
            using (StreamWriter outStream = File.CreateText(filename))
            {
                // The save time is taken at the moment of the call, not from a caller-supplied
                // timestamp.
                DateTime timeStamp = DateTime.Now;

                outStream.WriteLine(@"Manufacturer," + waveform.ScopeIdentification.Manufacturer);
                outStream.WriteLine(@"Model," + waveform.ScopeIdentification.Model);
                outStream.WriteLine(@"Firmware Version," + waveform.ScopeIdentification.FirmwareRevision);
                outStream.WriteLine(@"Date Saved," + timeStamp.ToString(@"d"));
                outStream.WriteLine(@"Time Saved," + timeStamp.ToString(@"T"));
                outStream.WriteLine();
                outStream.WriteLine();
                outStream.WriteLine(@"Waveform Type,ANALOG");
                outStream.WriteLine(@"Point Format,Y");
                outStream.WriteLine(@"Horizontal Units," + waveform.Horizontal.XUnits);
                outStream.WriteLine(@"Horizontal Delay," + waveform.Horizontal.XScaling.xzero.ToString());
                outStream.WriteLine(@"Sample Interval," + waveform.Horizontal.XScaling.xinc.ToString());
                outStream.WriteLine(@"Record Length," + waveform.Horizontal.RecordLength);
                if (waveform.IsFastFrame)
                {
                    outStream.WriteLine(@"FastFrame Count," + waveform.FrameCount);
                    outStream.WriteLine(@"FastFrame Number," + waveform.FrameNumber);
                }
                else
                {
                    outStream.WriteLine();
                    outStream.WriteLine();
                }
                outStream.WriteLine(@"Gating,0.1% to 100.0%");
                outStream.WriteLine(@"Vertical Units," + waveform.Vertical.YUnits);
                outStream.WriteLine(@"Vertical Offset," + waveform.Vertical.Offset.ToString());
                outStream.WriteLine(@"Vertical Scale," + waveform.Vertical.Scale.ToString());
                outStream.WriteLine(@"Vertical Position," + waveform.Vertical.Position.ToString());
                outStream.WriteLine();
                outStream.WriteLine();
                outStream.WriteLine();
                outStream.WriteLine("Label");
                outStream.WriteLine("TIME," + waveform.SourceName);
                // One line per sample: the x value from XValues, a comma and the sample value.
                for (long count = 0; count < waveform.Horizontal.RecordLength; count++)
                {
                    outStream.WriteLine(waveform.XValues(count).ToString() + @"," + waveform[count].ToString());
                }
            }
        }

        /// <summary>
        /// Digital counterpart of the single-waveform format: one column per signal, with units V
        /// repeated per signal, thresholds written with the f format, then label and source rows
        /// and one line per sample.
        /// </summary>
        private static void WriteDigitalWaveformToCSV(string filename, DigitalWaveform waveform)
        {
            using (StreamWriter outStream = File.CreateText(filename))
            {
                outStream.WriteLine(@"Model," + waveform.ScopeIdentification.Model);
                // This row reads SoftwareRevision, while the other writers fill Firmware Version
                // from FirmwareRevision.
                outStream.WriteLine(@"Firmware Version," + waveform.ScopeIdentification.SoftwareRevision);
                outStream.WriteLine();
                outStream.WriteLine(@"Waveform Type,DIGITAL");
                outStream.WriteLine(@"Point Format,Y");
                outStream.WriteLine(@"Horizontal Units," + waveform.Horizontal.XUnits);
                outStream.WriteLine(@"Horizontal Delay," + waveform.Horizontal.XScaling.xzero.ToString());
                outStream.WriteLine(@"Sample Interval," + waveform.Horizontal.XScaling.xinc.ToString());
                outStream.WriteLine(@"Record Length," + waveform.Horizontal.RecordLength);
                outStream.WriteLine(@"Gating,0.1% to 100.0%");
                outStream.WriteLine();
                outStream.Write(@"Vertical Units");
                for (int i = 0; i < waveform.SignalCount; i++)
                {
                    outStream.Write(@",V");
                }
                outStream.WriteLine();

                outStream.Write(@"Threshold Used");
                foreach (DigitalSignal signal in waveform.Signals)
                {
                    outStream.Write(string.Format(@",{0:f}", signal.SignalDescription.Threshold));
                }
                outStream.WriteLine();
                // Five blank lines separate the threshold row from the Label row.
                outStream.WriteLine();
                outStream.WriteLine();
                outStream.WriteLine();
                outStream.WriteLine();
                outStream.WriteLine();
                outStream.Write(@"Label");
                foreach (DigitalSignal signal in waveform.Signals)
                {
                    outStream.Write(string.Format(@",{0:s}", signal.SignalDescription.Label));
                }
                outStream.WriteLine();
                outStream.Write(@"TIME,");
                foreach (DigitalSignal signal in waveform.Signals)
                {
                    outStream.Write(string.Format(@",{0:s}", signal.SignalDescription.SourceName));
                }
                outStream.WriteLine();

                for (long count = 0; count < waveform.Horizontal.RecordLength; count++)
                {
                    // Each sample line starts with the x value, followed by one field per signal
                    // in Signals order.
                    outStream.Write(waveform.XValues(count).ToString());
                    foreach (DigitalSignal signal in waveform.Signals)
                    {
                        outStream.Write(string.Format(@",{0:d}", signal[count]));
                    }
                    outStream.WriteLine();
                }
            }
        }

        #endregion Write CSV Methods

        #endregion Public Methods

        #region Private Fields

        /// <summary>
        /// These are the single-waveform groups, kept in add order. That order sets the column
        /// order in the CSV, and element 0 of each list fixes the record length and interval that
        /// later adds must match.
        /// </summary>
        private List<AnalogWaveform>    _analogWaveforms;
        private List<AnalogWaveform>    _refWaveforms;
        private List<AnalogWaveform>    _rfVsTimeWaveforms;
        private List<DigitalWaveform>   _digitalWaveforms;
        /// <summary>
        /// FastFrame sets; this list can be non-empty only while all four waveform lists are empty.
        /// </summary>
        private List<FastFrameSet>      _fastFrameSets;
        /// <summary>
        /// Holds the stream most recently created by a write method; Dispose releases it.
        /// </summary>
        private Stream                  _csvOutStream;

        #endregion Private Fields

        #region Private Consts

        /// <summary>
        /// Standard numeric format for scientific notation with nine digits after the decimal
        /// point; for example, 0.0015 prints as 1.500000000e-003.
        /// </summary>
        private const string floatPtFormat = @"e9";

        #endregion Private Consts
    }
}
