// ScopeStandIn: the instrument side of the stand-in oscilloscope - its settings, its SCPI parser and
// the answers to the queries the Zalrotor drivers send. Every answer is computed from the stored
// settings and the signals in ScopeSignals.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Zalrotor.Oscilloscope;

namespace ScopeStandIn
{
    public partial class Scope : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>SCPI mnemonics in long form; the upper-case part is the short form that keys the settings.</summary>
        private static readonly string[] Mnemonics = (
            "HORizontal RECOrdlength DATa SOUrce ENCdg WIDth STARt STOP WFMOutpre WFMPre XINcr XZEro XUNit PT_Off PT_Fmt " +
            "NR_Pt NR_FR YMUlt YZEro YOFf YUNit ASC_Fmt BYT_Or CURVe MEASUrement VALue MEAN MINImum MAXimum STDdev COUNt " +
            "UNIts TYPe STATE LIST RESUlts ALLAcqs POPUlation SELect LABel NAMe THReshold ACQuire MODe STOPAfter FASTAcq " +
            "NUMFRAMESACQuired TRIGger MAIn DELay TIMe POSition SCAle OFFSet PRObe GAIN PROBEFunc EXTAtten VERTical " +
            "HARDCopy INKSaver PORT FORMat LAYout PALEtte FILEName FILESystem HOMEDir READFile DELEte CWD DIR MKDir SAVe " +
            "IMAGe FILEFormat EXPort HEADer VERBose ALLEv DISplay WAVEView SHOWREmote CONFIGuration ANALOg DIGITAl " +
            "NUMCHANnels NUMREFS NUMMEAS FASTframe LENgth SUMFrame SIXteenbit TIMEStamp ALL FRAMESTARt FRAMESTOP " +
            "RESOlution COMPosition AVAILable LICENSE APPID").Split(' ');

        private static readonly string[] ShortForms = Mnemonics.Select(m => new string(m.TakeWhile(c => !char.IsLower(c)).ToArray())).ToArray();

        private readonly object _sync = new object();
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private readonly List<string> _events = new List<string>();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly HashSet<string> _directories = new HashSet<string>();
        private readonly Timer _sequenceTimer;
        private int _esr;
        private long _acquisitions = 1;
        private DateTime _acquired = DateTime.Now;

        public string Model { get; private set; }
        public DorteVelSeries Series { get; private set; }
        public int Channels { get; private set; }
        public int DigitalBits { get; private set; }
        /// <summary>
        /// Every model reports the same serial and firmware fields in this stub, where a real
        /// instrument reports its own.
        /// </summary>
        public string Identification { get { return "ZALROTOR," + Model + ",C010001,FV:1.0.0"; } }

        /// <summary>The settings key of a message left unanswered, as by a scope that hangs on it; tests set it.</summary>
        public string Unanswered { get; set; }

        public Scope(string model)
        {
            Model = model;
            Series = DorteVelDriverSupport.GetModelSeries(model);
            Channels = CountChannels();
            DigitalBits = CountDigitalBits();
            _sequenceTimer = new Timer(_ => { lock (_sync) Acquire(); });
        }

        public void Dispose()
        {
            _sequenceTimer.Dispose();
        }

        #region model

        /// <summary>The analog channel count, read from the model string the way each series' driver reads it.</summary>
        private int CountChannels()
        {
            switch (Series)
            {
                case DorteVelSeries.TK2XX1K2K:
                    return Model == "TDS 210" || Model == "TDS 220" ? 2 : Model == "TDS 224" ? 4 : Model[7] - '0';
                case DorteVelSeries.TKTDS3K:
                    return Model[7] - '0';
                case DorteVelSeries.TKTBS2K:
                case DorteVelSeries.TKDPOMSO2K:
                case DorteVelSeries.TKTDS5K:
                    return Model[6] - '0';
                case DorteVelSeries.TKDPOMSOMDO3K4K:
                    return Regex.Match(Model, @"\d+").Value.Last() - '0';
                case DorteVelSeries.TKDPO70KSXATI:
                    return 3;
                case DorteVelSeries.TKMSO2:
                case DorteVelSeries.TKMSO4:
                case DorteVelSeries.TKMSO5:
                case DorteVelSeries.TKMSO6:
                    return Model[4] - '0';
                default:
                    return 4;
            }
        }

        /// <summary>Digital bits: MSO and MDO models; an MSO2 has none without a licensed application.</summary>
        private int CountDigitalBits()
        {
            switch (Series)
            {
                case DorteVelSeries.TKMSO4:
                case DorteVelSeries.TKMSO5:
                case DorteVelSeries.TKMSO6:
                    return Channels * 8;
                case DorteVelSeries.TKDPOMSO2K:
                case DorteVelSeries.TKDPOMSOMDO3K4K:
                case DorteVelSeries.TKDPOMSO5K:
                case DorteVelSeries.TKDPO7K:
                case DorteVelSeries.TKDPODSAMSO70KAB:
                case DorteVelSeries.TKDPODSAMSO70KCDDX:
                case DorteVelSeries.TKDPO70KSX:
                    return Model.StartsWith("MSO") || Model.StartsWith("MDO") ? 16 : 0;
                default:
                    return 0;
            }
        }

        private bool IsMso456 { get { return Series >= DorteVelSeries.TKMSO2; } }

        private bool Is5k7k70k
        {
            get { return Series >= DorteVelSeries.TKTDS5K && Series <= DorteVelSeries.TKDPO70KSXATI && Series != DorteVelSeries.TKDPOMSO2K && Series != DorteVelSeries.TKDPOMSOMDO3K4K; }
        }

        private int MathCount { get { return Is5k7k70k ? 4 : 1; } }

        private int RefCount
        {
            get
            {
                if (Series == DorteVelSeries.TK2XX1K2K) return Channels;
                if (Series == DorteVelSeries.TKTBS2K || Series == DorteVelSeries.TKDPOMSO2K) return 2;
                return IsMso456 ? 1 : 4;
            }
        }

        /// <summary>Whether the model has this analog source (CHn, MATH, MATHn, REFn or REFA.., RF_ traces).</summary>
        private bool HasAnalogSource(string source)
        {
            Match m = Regex.Match(source, @"^(CH|MATH|REF)(\d*|[A-D])$");
            if (!m.Success)
                return Model.StartsWith("MDO") && (source == "RF_AMP" || source == "RF_FREQ" || source == "RF_PHAS");
            int n = SourceNumber(m.Groups[2].Value);
            bool lettered = m.Groups[2].Value.Length == 1 && char.IsLetter(m.Groups[2].Value[0]);
            switch (m.Groups[1].Value)
            {
                case "CH": return m.Groups[2].Value != "" && !lettered && n >= 1 && n <= Channels;
                case "MATH": return !lettered && n >= 1 && n <= MathCount;
                default: return m.Groups[2].Value != "" && lettered == (Series == DorteVelSeries.TK2XX1K2K) && n >= 1 && n <= RefCount;
            }
        }

        /// <summary>The number of a source from its suffix: none is 1, REFA..REFD are 1..4.</summary>
        private static int SourceNumber(string suffix)
        {
            return suffix == "" ? 1 : char.IsLetter(suffix[0]) ? suffix[0] - 'A' + 1 : int.Parse(suffix);
        }

        private bool IsDigitalSource(string source)
        {
            Match m = Regex.Match(source, @"^(DIG|DIGITALALL|DCH1_DALL|CH(\d)_DALL)$");
            return DigitalBits > 0 && m.Success && (!m.Groups[2].Success || m.Groups[2].Value[0] - '0' <= Channels);
        }

        #endregion

        #region parsing

        /// <summary>Executes one whole program message and returns its reply, or null when it has none.</summary>
        public byte[] Execute(byte[] message)
        {
            lock (_sync)
            {
                List<byte[]> replies = new List<byte[]>();
                bool raw = false;
                string path = "";
                foreach (string unit in SplitOutsideQuotes(Latin1.GetString(message), ';'))
                {
                    string text = unit.Trim();
                    if (text == "")
                        continue;
                    int space = text.IndexOfAny(new[] { ' ', '\t' });
                    string header = space < 0 ? text : text.Substring(0, space);
                    string args = space < 0 ? "" : text.Substring(space + 1).Trim();
                    if (!header.StartsWith("*"))
                    {
                        header = header.StartsWith(":") ? header.Substring(1) : path + header;
                        path = header.Substring(0, header.LastIndexOf(':') + 1);
                    }
                    bool query = header.EndsWith("?");
                    string key = Canonical(header.TrimEnd('?'));
                    if (key == Unanswered)
                        continue;
                    byte[] reply;
                    if (query)
                    {
                        reply = Query(key, args);
                        if (reply == null)
                            AddEvent(32, -113, "Undefined header; " + header);
                        else
                            raw = false;
                    }
                    else
                    {
                        reply = Set(key, args);
                        raw |= reply != null;
                    }
                    if (reply != null)
                        replies.Add(reply);
                }
                if (replies.Count == 0)
                    return null;
                List<byte> joined = new List<byte>();
                for (int i = 0; i < replies.Count; i++)
                {
                    if (i > 0)
                        joined.Add((byte)';');
                    joined.AddRange(replies[i]);
                }
                if (!raw)
                    joined.Add((byte)'\n');
                return joined.ToArray();
            }
        }

        private static IEnumerable<string> SplitOutsideQuotes(string text, char separator)
        {
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '"')
                    quoted = !quoted;
                else if (text[i] == separator && !quoted)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return text.Substring(start);
        }

        /// <summary>The settings key of a header: each mnemonic in its short form, numeric suffixes kept.</summary>
        private static string Canonical(string header)
        {
            string[] tokens = header.ToUpperInvariant().Split(':');
            for (int i = 0; i < tokens.Length; i++)
            {
                Match m = Regex.Match(tokens[i], @"^(.*?)(\d*)$");
                string name = m.Groups[1].Value;
                for (int j = 0; j < Mnemonics.Length; j++)
                {
                    string shortForm = ShortForms[j];
                    // Any length from the short form up to the long form matches, so HORIZ keys as
                    // HOR; SCPI accepts only the short or the long form.
                    if (name.StartsWith(shortForm) && Mnemonics[j].ToUpperInvariant().StartsWith(name))
                    {
                        tokens[i] = (shortForm == "WFMP" ? "WFMO" : shortForm) + m.Groups[2].Value;
                        break;
                    }
                }
            }
            string key = string.Join(":", tokens);
            return Regex.IsMatch(key, @"^MEASU:MEAS\d+:SOU$") ? key + "1" : key;
        }

        private static string Normalize(string args)
        {
            return args.StartsWith("\"") ? args : args.ToUpperInvariant();
        }

        private static string Number(double value)
        {
            return value.ToString("0.0#########E+00", Inv);
        }

        private static double ToDouble(string text)
        {
            double value;
            string t = text.Trim().Trim('"');
            if (t == "MAX")
                return double.MaxValue;
            return double.TryParse(t, NumberStyles.Float, Inv, out value) ? value : 0;
        }

        private static byte[] Text(string text)
        {
            return text == null ? null : Latin1.GetBytes(text);
        }

        private void AddEvent(int esrBit, int code, string message)
        {
            _esr |= esrBit;
            _events.Add(code + ",\"" + message.Replace(",", " ") + "\"");
        }

        #endregion

        #region settings

        /// <summary>The value a setting has when nothing has set it.</summary>
        private string Default(string key)
        {
            Match m;
            if (key == "HOR:FAST:LEN")
                return Get("HOR:RECO");
            if (key == "HOR:RECO")
                return Series == DorteVelSeries.TK2XX1K2K ? "2500" : "10000";
            if (Regex.IsMatch(key, @"^HOR:(MAI:)?SCA$"))
                return "1.0E-03";
            if (Regex.IsMatch(key, @"^HOR:(TRIG:)?POS$"))
                return "50";
            if ((m = Regex.Match(key, @"^SEL:CH(\d+)$")).Success)
                return int.Parse(m.Groups[1].Value) <= 2 ? "1" : "0";
            if (key.StartsWith("SEL:"))
                return "0";
            if ((m = Regex.Match(key, @"^MEASU:MEAS(\d+):(STATE|TYP|SOU1|SOU2)$")).Success)
            {
                bool on = int.Parse(m.Groups[1].Value) <= 2;
                switch (m.Groups[2].Value)
                {
                    case "STATE": return on ? "1" : "0";
                    case "TYP": return m.Groups[1].Value == "1" ? "FREQUENCY" : on ? "AMPLITUDE" : "NONE";
                    case "SOU1": return "CH1";
                    default: return "CH2";
                }
            }
            if (Regex.IsMatch(key, @":VERT:SCA$"))
                return "1.0E+00";
            if (Regex.IsMatch(key, @":SCA$"))
                return "5.0E-01";
            if (Regex.IsMatch(key, @":(POS|OFFS)$") || Regex.IsMatch(key, @"^HOR:DEL(:TIM)?$"))
                return "0.0E+00";
            if (Regex.IsMatch(key, @":(LAB|NAM)$"))
                return "\"\"";
            if (Regex.IsMatch(key, @":(PRO|PROBEF:EXTA)$"))
                return "1.0E+01";
            if (Regex.IsMatch(key, @":PRO:GAIN$"))
                return "1.0E-01";
            if (Regex.IsMatch(key, @":THR$"))
                return "1.4E+00";
            if (Regex.IsMatch(key, @"^(MATH:MATH\d|REF:REF\d|DIS:WAVEV\d:CH\d_D\d+):STATE$"))
                return "1";
            switch (key)
            {
                case "ACQ:MOD": return "SAM";
                case "ACQ:STATE": return "1";
                case "ACQ:STOPA": return "RUNSTOP";
                case "TRIG:A:MOD":
                case "TRIG:MAI:MOD": return "AUTO";
                case "ACQ:FASTA:STATE":
                case "FASTA:STATE":
                case "HOR:FAST:STATE":
                case "HOR:FAST:SIX":
                case "DIS:SHOWRE":
                case "HEAD":
                case "VERB": return "0";
                case "HOR:FAST:COUN": return "4";
                case "HOR:FAST:SUMF": return "NONE";
                case "DAT:SOU": return "CH1";
                case "DAT:ENC": return "RIB";
                case "DAT:WID": return "1";
                case "DAT:STAR":
                case "DAT:FRAMESTAR": return "1";
                case "DAT:STOP": return Get("HOR:RECO");
                case "DAT:FRAMESTOP": return "MAX";
                case "WFMO:BYT_O": return "MSB";
                case "HARDC:INKS":
                case "SAV:IMAG:INKS": return "OFF";
                case "HARDC:PORT": return "USB";
                case "HARDC:FORM": return "BMP";
                case "HARDC:LAY": return "PORTRAIT";
                case "HARDC:PALE": return "COLOR";
                case "SAV:IMAG:FILEF":
                case "EXP:FORM": return "PNG";
                case "HARDC:FILEN": return "\"C:/TekScope/Images/hardcopy.png\"";
                case "FILES:CWD": return "\"C:/\"";
                case "FILES:HOMED": return "\"C:/Users/Public/Tektronix/TekScope\"";
                case "MATH:MATH1:TYP": return "BASIC";
                case "DAT:RESO": return "FULL";
                default: return null;
            }
        }

        private string Get(string key)
        {
            string value;
            return _settings.TryGetValue(key, out value) ? value : Default(key);
        }

        private double GetNumber(string key)
        {
            return ToDouble(Get(key) ?? "0");
        }

        /// <summary>A command: stored, except those that act on the instrument.</summary>
        private byte[] Set(string key, string args)
        {
            string value = Normalize(args);
            switch (key)
            {
                case "*CLS":
                    _esr = 0;
                    _events.Clear();
                    return null;
                case "*RST":
                    _settings.Clear();
                    return null;
                case "DAT:SOU":
                    if (!HasAnalogSource(value) && !IsDigitalSource(value))
                    {
                        AddEvent(16, -224, "Illegal parameter value; this instrument has no source " + value);
                        return null;
                    }
                    break;
                case "DAT:ENC":
                    _settings["WFMO:BYT_O"] = value.StartsWith("S") ? "LSB" : "MSB";
                    break;
                case "ACQ:STATE":
                    value = value == "1" || value == "ON" || value == "RUN" ? "1" : "0";
                    if (value == "1")
                    {
                        if (Get("ACQ:STOPA").StartsWith("SEQ"))
                            _sequenceTimer.Change(100, Timeout.Infinite);
                        else
                            Acquire();
                    }
                    break;
                case "TRIG":
                    if (value.StartsWith("FORC") && Get("ACQ:STATE") == "1")
                        Acquire();
                    return null;
                case "HARDC":
                    if (!value.StartsWith("STAR"))
                        return null;
                    byte[] image = HardCopyImage(HardCopyFormat());
                    if (Get("HARDC:PORT") != "FILE")
                        return image;
                    _files[FilePath(Get("HARDC:FILEN"))] = image;
                    return null;
                case "SAV:IMAG":
                    _files[FilePath(args)] = HardCopyImage(Get("SAV:IMAG:FILEF"));
                    return null;
                case "FILES:READF":
                    byte[] file;
                    if (_files.TryGetValue(FilePath(args), out file))
                        return file;
                    AddEvent(16, -256, "File name not found; " + args);
                    return null;
                case "FILES:DELE":
                    _files.Remove(FilePath(args));
                    return null;
                case "FILES:MKD":
                    _directories.Add(FilePath(args));
                    return null;
                // *WAI does nothing here and *OPC? answers 1 at once, even while a SEQUENCE
                // acquisition waits on its timer; IEEE 488.2 ties both to the completion of
                // pending operations.
                case "*WAI":
                    return null;
            }
            // Any other command is stored as sent, even under a header this stub has no mnemonic
            // for and with an unchecked value; a SCPI instrument reports an unknown header as
            // error -113.
            _settings[key] = value;
            return null;
        }

        /// <summary>One acquisition: with stop-after SEQUENCE the acquisition then stops, as after a trigger.</summary>
        private void Acquire()
        {
            _acquisitions++;
            _acquired = DateTime.Now;
            if (Get("ACQ:STOPA").StartsWith("SEQ"))
                _settings["ACQ:STATE"] = "0";
        }

        private string HardCopyFormat()
        {
            if (Get("HARDC:PORT") == "FILE")
                return Get("EXP:FORM");
            return Series == DorteVelSeries.TK2XX1K2K || Series == DorteVelSeries.TKTDS3K ? Get("HARDC:FORM") : Get("SAV:IMAG:FILEF");
        }

        private string FilePath(string path)
        {
            string p = path.Trim().Trim('"').Replace('\\', '/').ToUpperInvariant();
            if (!p.Contains(":"))
                p = FilePath(Get("FILES:CWD")).TrimEnd('/') + "/" + p;
            return p.TrimEnd('/');
        }

        #endregion

        #region queries

        private byte[] Query(string key, string args)
        {
            Match m;
            switch (key)
            {
                case "*IDN": return Text(Identification);
                case "*OPC": return Text("1");
                case "*ESR":
                    int esr = _esr;
                    _esr = 0;
                    return Text(esr.ToString(Inv));
                case "ALLE":
                    string events = _events.Count == 0 ? "0,\"No events to report - queue empty\"" : string.Join(",", _events);
                    _events.Clear();
                    return Text(events);
                case "*LRN": return Text(Learn());
                case "CURV": return Curve();
                case "DAT:COMP:AVAIL": return Text("SINGULAR_YT");
                case "LICENSE:APPID": return Text("\"\"");
                case "MATH:LIST": return Text("MATH1");
                case "REF:LIST": return Text("REF1");
                case "CONFIG:ANALO:NUMCHAN": return Text(Channels.ToString(Inv));
                case "CONFIG:REFS:NUMREFS": return Text(RefCount.ToString(Inv));
                case "CONFIG:NUMMEAS": return Text("4");
                case "CONFIG:DIGITA:NUMCHAN": return Text(DigitalBits.ToString(Inv));
                case "CONFIG:RF:NUMCHAN": return Text(Model.StartsWith("MDO") ? "1" : "0");
                case "ACQ:NUMFRAMESACQ": return Text(FastFrameOn ? Get("HOR:FAST:COUN") : "0");
                case "FILES:DIR": return Text(Directory());
                case "MEASU:LIST":
                    IEnumerable<string> on = Enumerable.Range(1, 8).Where(i => Get("MEASU:MEAS" + i + ":STATE") == "1").Select(i => "MEAS" + i);
                    return Text(on.Any() ? string.Join(",", on) : "NONE");
            }
            if (key.StartsWith("WFMO:") && key != "WFMO:BYT_O")
                return Text(Preamble(key.Substring(5)));
            if ((m = Regex.Match(key, @"^HOR:TIMES:(\w+)$")).Success)
                return Text("\"" + Timestamp(_acquired) + "\"");
            if ((m = Regex.Match(key, @"^HOR:FAST:(TIMES|XZE):ALL(:\w+)?$")).Success)
                return Text(FrameList(m.Groups[1].Value == "TIMES", args));
            if ((m = Regex.Match(key, @"^MEASU:(MEAS\d+):(VAL|MEAN|MINI|MAX|STD|COUN|UNI|YUN|RESU:ALLA:(MEAN|MINI|MAX|STD|POPU))$")).Success)
                return Text(Measurement(m.Groups[1].Value, m.Groups[2].Value));
            return Text(Get(key));
        }

        /// <summary>*LRN?: the settings as commands that can be sent back.</summary>
        private string Learn()
        {
            List<string> keys = new List<string> { "ACQ:MOD", "ACQ:STOPA", "HOR:RECO", "HOR:SCA", "TRIG:A:MOD" };
            for (int i = 1; i <= Channels; i++)
                keys.AddRange(new[] { "SEL:CH" + i, "CH" + i + ":SCA", "CH" + i + ":POS" });
            keys.AddRange(_settings.Keys.Where(k => !keys.Contains(k)));
            return string.Join(";", keys.Select(k => ":" + k + " " + Get(k)));
        }

        private string Directory()
        {
            string cwd = FilePath(Get("FILES:CWD"));
            IEnumerable<string> entries = _directories.Concat(_files.Keys)
                .Where(p => p.StartsWith(cwd + "/") && p.IndexOf('/', cwd.Length + 1) < 0)
                .Select(p => "\"" + p.Substring(cwd.Length + 1) + "\"");
            return string.Join(",", entries);
        }

        private static string Timestamp(DateTime time)
        {
            return time.ToString("dd MMM yyyy HH:mm:ss.fff", Inv);
        }

        #endregion
    }
}
