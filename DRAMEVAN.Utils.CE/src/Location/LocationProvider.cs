using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using DRAMEVAN.Utils.CE.Misc;
using DRAMEVAN.Utils.CE.Web;

namespace DRAMEVAN.Utils.CE.Location
{
    /// <summary>
    /// Where a position comes from: the GPS receiver or the cell tower.
    /// </summary>
    public enum LocationMode
    {
        StatusBar,
        Location,
        GPS = StatusBar,
        Tower = Location
    }

    /// <summary>
    /// How the GPS screen is used: Status shows the receiver, StatusBar and Location pick a
    /// position from the receiver or the cell tower.
    /// </summary>
    public enum GPSMode
    {
        Status,
        StatusBar,
        Location,
        Database = Status,
        GPS = StatusBar,
        Tower = Location
    }

    /// <summary>
    /// RAW reads the receiver's own serial port; MSFT reads the port that the GPS Intermediate
    /// Driver shares.
    /// </summary>
    public enum GPSConnect
    {
        RAW,
        MSFT
    }

    public class Satellite
    {
        public int PseudoRandomCode;
        public int SignalToNoiseRatio;
        public bool UsedInFix;
        /// <summary>
        /// Sky plot position, +-90: the distance from the centre is 90 less the elevation, east
        /// is +X and north +Y.
        /// </summary>
        public double X;
        public double Y;
    }

    public class PositionReceivedEventArgs : EventArgs
    {
        private Position _position;

        public PositionReceivedEventArgs(Position position)
        {
            _position = position;
        }

        public Position Position
        {
            get { return _position; }
        }
    }

    /// <summary>
    /// Gives the position from NMEA sentences of the GPS receiver, or from the cell tower that
    /// the phone is on, looked up in the cell location service.
    /// </summary>
    public class LocationProvider : IDisposable
    {
        public delegate void PositionReceivedEventHandler(object sender, PositionReceivedEventArgs e);
        /// <summary>
        /// Raised on a pool thread for every position report, fix or not.
        /// </summary>
        public event PositionReceivedEventHandler PositionReceived;

        private const string GpsIdKey = @"System\CurrentControlSet\GPS Intermediate Driver\Multiplexer";

        private string _port;
        private int _baudRate;
        private LocationMode _mode;
        private double _minHDOP;
        private GPSConnect _connType;
        private SPReader _reader;
        private object _lock = new object();
        private volatile bool _running;
        private volatile bool _stopping;
        private bool _fix;
        private bool _towerDone;
        private Dictionary<int, Satellite> _satsInView;
        private List<int> _satsUsed = new List<int>();

        private Position _position = new Position();
        private Dictionary<int, Satellite> _satellites = new Dictionary<int, Satellite>();
        private string _fixQuality = String.Empty;
        private double _hdop;
        private double _altitude;
        private double _speed;

        public LocationProvider(string port, int baudRate, LocationMode mode, double minHDOP, GPSConnect connType)
        {
            _port = port;
            _baudRate = baudRate;
            _mode = mode;
            _minHDOP = minHDOP;
            _connType = connType;
        }

        /// <summary>
        /// Last fix; 0,0 until there is one.
        /// </summary>
        public Position Position { get { return _position; } }
        public Dictionary<int, Satellite> Satellites { get { return _satellites; } }
        public string FixQuality { get { return _fixQuality; } }
        public double HDOP { get { return _hdop; } }
        /// <summary>
        /// Metres above sea level.
        /// </summary>
        public double Altitude { get { return _altitude; } }
        /// <summary>
        /// Miles per hour.
        /// </summary>
        public double Speed { get { return _speed; } }
        public bool IsGpsRunning { get { return _running; } }

        /// <summary>
        /// GPS: there is a fix with HDOP at most the minimum given. Tower: the lookup has ended.
        /// </summary>
        public bool GoodHDOPReceived
        {
            get
            {
                if (_mode == LocationMode.Tower)
                {
                    return _towerDone;
                }
                return _fix && _hdop > 0 && _hdop <= _minHDOP;
            }
        }

        public void StartGPS()
        {
            lock (_lock)
            {
                if (_running)
                {
                    return;
                }
                _running = true;
                _stopping = false;
                if (_mode == LocationMode.Tower)
                {
                    _towerDone = false;
                    ThreadPool.QueueUserWorkItem(delegate { LookupTower(); });
                }
                else
                {
                    string port = _port;
                    if (_connType == GPSConnect.MSFT)
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GpsIdKey))
                        {
                            port = (string)key.GetValue("DriverInterface");
                        }
                    }
                    _reader = new SPReader(port, _baudRate);
                    _reader.dataReceived += new SPReader.DataReceivedEventHandler(_reader_dataReceived);
                    _reader.start(false);
                }
            }
        }

        public void StopGPS()
        {
            _stopping = true;
            lock (_lock)
            {
                if (_reader != null)
                {
                    _reader.stop();
                    _reader = null;
                }
                _running = false;
            }
        }

        public void Dispose()
        {
            StopGPS();
        }

        /// <summary>
        /// Gets the lines of the receiver's output, one sentence each.
        /// </summary>
        private void _reader_dataReceived(string sentence)
        {
            if (_stopping)
            {
                return;
            }
            int star = sentence.LastIndexOf('*');
            if (star < 0 || star != sentence.Length - 3)
            {
                return;
            }

            int checksum = 0;
            for (int i = 1; i < star; i++)
            {
                checksum ^= sentence[i];
            }
            if (checksum.ToString("X2") != sentence.Substring(star + 1).ToUpper())
            {
                return;
            }
            string[] f = sentence.Substring(1, star - 1).Split(',');
            if (f[0].Length < 5)
            {
                return;
            }
            try
            {
                switch (f[0].Substring(f[0].Length - 3))
                {
                    case "GGA":
                        // Fix quality 0 is no fix.
                        _fix = f[6] != "0" && f[6] != "";
                        if (_fix)
                        {
                            _position = new Position(ParseDegrees(f[2], f[3]), ParseDegrees(f[4], f[5]));
                            _hdop = ParseDouble(f[8]);
                            _altitude = ParseDouble(f[9]);
                        }
                        OnPositionReceived();
                        break;
                    case "RMC":
                        // Status A is a valid fix, V is none. Speed is in knots.
                        if (f[2] == "A")
                        {
                            _position = new Position(ParseDegrees(f[3], f[4]), ParseDegrees(f[5], f[6]));
                            _speed = ParseDouble(f[7]) * 1.150779;
                        }
                        OnPositionReceived();
                        break;
                    case "GSA":
                        _fixQuality = f[2] == "3" ? "3D" : f[2] == "2" ? "2D" : "None";
                        _satsUsed = new List<int>();
                        for (int i = 3; i <= 14; i++)
                        {
                            if (f[i] != "")
                            {
                                _satsUsed.Add(int.Parse(f[i], CultureInfo.InvariantCulture));
                            }
                        }
                        _hdop = ParseDouble(f[16]);
                        foreach (Satellite sat in _satellites.Values)
                        {
                            sat.UsedInFix = _satsUsed.Contains(sat.PseudoRandomCode);
                        }
                        break;
                    case "GSV":
                        // The satellites in view come in several sentences; the set is shown once
                        // its last sentence has come.
                        int count = int.Parse(f[1], CultureInfo.InvariantCulture);
                        int number = int.Parse(f[2], CultureInfo.InvariantCulture);
                        if (number == 1)
                        {
                            _satsInView = new Dictionary<int, Satellite>();
                        }
                        if (_satsInView == null)
                        {
                            return;
                        }
                        for (int i = 4; i + 3 < f.Length; i += 4)
                        {
                            if (f[i] == "")
                            {
                                continue;
                            }
                            Satellite sat = new Satellite();
                            sat.PseudoRandomCode = int.Parse(f[i], CultureInfo.InvariantCulture);
                            sat.SignalToNoiseRatio = f[i + 3] == "" ? 0 : int.Parse(f[i + 3], CultureInfo.InvariantCulture);
                            sat.UsedInFix = _satsUsed.Contains(sat.PseudoRandomCode);
                            double r = 90 - ParseDouble(f[i + 1]);
                            double azimuth = ParseDouble(f[i + 2]) * Math.PI / 180;
                            sat.X = r * Math.Sin(azimuth);
                            sat.Y = r * Math.Cos(azimuth);
                            _satsInView[sat.PseudoRandomCode] = sat;
                        }
                        if (number == count)
                        {
                            _satellites = _satsInView;
                            _satsInView = null;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // A sentence with a bad field is dropped.
                Log.WriteExceptionLog(e.Message + "\n" + sentence, e.StackTrace);
            }
        }

        /// <summary>
        /// ddmm.mmmm (or dddmm.mmmm) and a hemisphere letter to signed degrees.
        /// </summary>
        private static double ParseDegrees(string value, string hemisphere)
        {
            double v = ParseDouble(value);
            int degrees = (int)(v / 100);
            // NMEA gives minutes to four places, so eight places of degrees keep every digit.
            double result = Math.Round(degrees + (v - degrees * 100) / 60, 8);
            return hemisphere == "S" || hemisphere == "W" ? -result : result;
        }

        private static double ParseDouble(string value)
        {
            return value == "" ? 0 : double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Raised from the pool, not from the reader's thread, so a handler may stop the GPS.
        /// </summary>
        private void OnPositionReceived()
        {
            PositionReceivedEventArgs e = new PositionReceivedEventArgs(_position);
            ThreadPool.QueueUserWorkItem(delegate { RaisePositionReceived(e); });
        }

        private void RaisePositionReceived(PositionReceivedEventArgs e)
        {
            try
            {
                PositionReceivedEventHandler handler = PositionReceived;
                if (handler != null && !_stopping)
                {
                    handler(this, e);
                }
            }
            catch (Exception ex)
            {
                Log.WriteExceptionLog(ex.Message, ex.StackTrace);
            }
        }

        #region Cell tower
        private delegate void RilResultCallback(uint dwCode, IntPtr hrCmdID, IntPtr lpData, uint cbData, uint dwParam);
        private delegate void RilNotifyCallback(uint dwCode, IntPtr lpData, uint cbData, uint dwParam);

        [DllImport("ril.dll")]
        private static extern int RIL_Initialize(uint dwIndex, RilResultCallback pfnResult, RilNotifyCallback pfnNotify, uint dwNotificationClasses, uint dwParam, out IntPtr lphRil);
        [DllImport("ril.dll")]
        private static extern IntPtr RIL_GetCellTowerInfo(IntPtr hRil);
        [DllImport("ril.dll")]
        private static extern int RIL_Deinitialize(IntPtr hRil);

        private const uint RIL_RESULT_OK = 1;

        /// <summary>
        /// Asks the radio for the serving cell, then the cell location service for its position.
        /// A position of 0,0 stays when either has no answer. Either way GoodHDOPReceived is then
        /// set.
        /// </summary>
        private void LookupTower()
        {
            try
            {
                int[] cell = null;
                AutoResetEvent answered = new AutoResetEvent(false);
                // The callbacks are kept in locals that live until the radio is released.
                RilResultCallback result = delegate(uint dwCode, IntPtr hrCmdID, IntPtr lpData, uint cbData, uint dwParam)
                {
                    // RILCELLTOWERINFO: cbSize, dwParams, then country, network, area and cell.
                    if (dwCode == RIL_RESULT_OK && lpData != IntPtr.Zero)
                    {
                        cell = new int[] { Marshal.ReadInt32(lpData, 8), Marshal.ReadInt32(lpData, 12), Marshal.ReadInt32(lpData, 16), Marshal.ReadInt32(lpData, 20) };
                    }
                    answered.Set();
                };
                RilNotifyCallback notify = delegate(uint dwCode, IntPtr lpData, uint cbData, uint dwParam) { };
                IntPtr ril;
                if (RIL_Initialize(1, result, notify, 0, 0, out ril) != 0)
                {
                    throw new Exception("Could not open the radio");
                }
                try
                {
                    RIL_GetCellTowerInfo(ril);
                    answered.WaitOne(10000, false);
                }
                finally
                {
                    RIL_Deinitialize(ril);
                    GC.KeepAlive(result);
                    GC.KeepAlive(notify);
                }
                if (cell != null)
                {
                    XmlDocument doc = XMLDownload.GetXML(urls.CellLocation(cell[0], cell[1], cell[2], cell[3]));
                    XmlElement found = (XmlElement)doc.GetElementsByTagName("cell")[0];
                    if (found != null)
                    {
                        _position = new Position(ParseDouble(found.GetAttribute("lat")), ParseDouble(found.GetAttribute("lon")));
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteExceptionLog(e.Message, e.StackTrace);
            }
            // Like the receiver, the provider reports once a second until it is stopped.
            _towerDone = true;
            while (!_stopping)
            {
                RaisePositionReceived(new PositionReceivedEventArgs(_position));
                Thread.Sleep(1000);
            }
        }
        #endregion
    }
}
