using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using DRAMEVAN.Utils.CE.Graphic;
using DRAMEVAN.Utils.CE.Location;
using DRAMEVAN.Utils.CE.Misc;

namespace DRAMEVAN.Utils.CE.Web
{
    public delegate void WRCImageReceivedEventHandler(object sender, WRCImageReceivedEventArgs e);
    public delegate void WRImageReceivedEventHandler(object sender, WRImageReceivedEventArgs e);

    /// <summary>
    /// Gets a radar frame (map and overlay merged) on a worker thread. The result is raised on the
    /// thread that created this object when it has a message loop, else on the worker.
    /// </summary>
    public class ImageDownloadAsync
    {
        /// <summary>
        /// Reflectivity colours of the radar overlay, 5 dBZ apart from 5 dBZ up.
        /// </summary>
        private static Color[] _legendColors = {
            Color.FromArgb(4, 233, 231), Color.FromArgb(1, 159, 244), Color.FromArgb(3, 0, 244),
            Color.FromArgb(2, 253, 2), Color.FromArgb(1, 197, 1), Color.FromArgb(0, 142, 0),
            Color.FromArgb(253, 248, 2), Color.FromArgb(229, 188, 0), Color.FromArgb(253, 149, 0),
            Color.FromArgb(253, 0, 0), Color.FromArgb(212, 0, 0), Color.FromArgb(188, 0, 0),
            Color.FromArgb(248, 0, 253), Color.FromArgb(152, 84, 198) };

        private int _timeout;
        private bool _done;
        private Timer _timer;
        private SynchronizationContext _context;

        public event WRCImageReceivedEventHandler WRCImageReceived;
        public event WRImageReceivedEventHandler WRImageReceived;

        /// <summary>
        /// A call that runs longer than timeout milliseconds ends with an error message.
        /// </summary>
        public ImageDownloadAsync(int timeout)
        {
            _timeout = timeout;
            _context = SynchronizationContext.Current;
        }

        public void GetWRImageFromWRWS(double lat, double lon, int zoom, int width, int height, string deviceId, DateTime time, bool getMap, int index, string version, string sensor, DateTime loopStartTime, int loopInterval, bool legend, int alpha)
        {
            _timer = new Timer(delegate { Finish(new WRCImageReceivedEventArgs(null, "Radar image download timed out.", false, 0, DateTime.MinValue, false)); }, null, _timeout, Timeout.Infinite);
            Thread worker = new Thread(delegate()
            {
                WRCImageReceivedEventArgs e;
                try
                {
                    e = GetImage(lat, lon, zoom, width, height, deviceId, time, getMap, index, version, sensor, loopStartTime, legend, alpha);
                }
                catch (Exception ex)
                {
                    Log.WriteExceptionLog(ex.Message, ex.StackTrace);
                    e = new WRCImageReceivedEventArgs(null, "Error getting radar image:\n" + ex.Message, false, 0, DateTime.MinValue, false);
                }
                Finish(e);
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Ends a running call: its result is dropped and nothing is raised for it.
        /// </summary>
        public void CancelCall()
        {
            lock (this)
            {
                _done = true;
            }
        }

        private WRCImageReceivedEventArgs GetImage(double lat, double lon, int zoom, int width, int height, string deviceId, DateTime time, bool getMap, int index, string version, string sensor, DateTime loopStartTime, bool legend, int alpha)
        {
            // The overlay box is the map's extent: the pixel box centred on the position at this
            // zoom, ordered west, south, east, north.
            MercatorCS m = new MercatorCS(zoom);
            int x = m.lonToX(lon);
            int y = m.latToY(lat);
            string bbox = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                m.xToLon(x - width / 2), m.yToLat(y + height / 2), m.xToLon(x + width / 2), m.yToLat(y - height / 2));

            string error;
            bool exists;
            int newLoopInterval;
            using (Bitmap map = getMap ? ImageDownload.GetMapFromWRWS(lat, lon, zoom, width, height, deviceId, time) : new Bitmap(Paths.RadarImageMap))
            {
                using (AlphaImage overlay = ImageDownload.GetOverlayFromWRWS(bbox, width, height, zoom, true, time, index, deviceId, version, sensor, out error, out exists, out newLoopInterval))
                {
                    overlay.Alpha = (uint)alpha;
                    Bitmap merged = (Bitmap)ImageUtils.MergeImages(map, overlay, new Rectangle(0, 0, width, height));
                    if (legend)
                    {
                        DrawLegend(merged);
                    }
                    // A reported interval moves the loop start to the next step of it.
                    DateTime newStartTime = newLoopInterval != 0 ?
                        TimeHelper.RoundDateTime(loopStartTime, newLoopInterval, TimeHelper.eRoundingDirection.Ceiling) : DateTime.MinValue;
                    return new WRCImageReceivedEventArgs(merged, error, exists, newLoopInterval, newStartTime, false);
                }
            }
        }

        /// <summary>
        /// A row of the reflectivity colours along the bottom edge, with the dBZ range at its ends.
        /// </summary>
        private static void DrawLegend(Bitmap image)
        {
            using (Graphics g = Graphics.FromImage(image))
            {
                using (Font font = new Font("Tahoma", 5f, FontStyle.Regular))
                {
                    using (SolidBrush black = new SolidBrush(Color.Black))
                    {
                        float h = g.MeasureString("dBZ", font).Height;
                        float y = image.Height - h - 2;
                        float left = 2 + g.MeasureString("5", font).Width;
                        g.DrawString("5", font, black, 2, y);
                        for (int i = 0; i < _legendColors.Length; i++)
                        {
                            using (SolidBrush b = new SolidBrush(_legendColors[i]))
                            {
                                g.FillRectangle(b, left + i * 8, y + 2, 8, h - 4);
                            }
                        }
                        g.DrawString("70 dBZ", font, black, left + _legendColors.Length * 8 + 1, y);
                    }
                }
            }
        }

        /// <summary>
        /// Only the first of the result, a timeout or a cancel counts.
        /// </summary>
        private void Finish(WRCImageReceivedEventArgs e)
        {
            lock (this)
            {
                if (_done)
                {
                    return;
                }
                _done = true;
                _timer.Dispose();
            }
            if (_context != null)
            {
                _context.Post(delegate { OnWRCImageReceived(e); }, null);
            }
            else
            {
                OnWRCImageReceived(e);
            }
        }

        private void OnWRCImageReceived(WRCImageReceivedEventArgs e)
        {
            if (WRCImageReceived != null)
            {
                WRCImageReceived(this, e);
            }
        }
    }

    public class WRCImageReceivedEventArgs : EventArgs
    {
        private Bitmap _imgBase;
        private string _message1;
        private bool _loop;
        private int _loopInt;
        private DateTime _newStartTime;
        private bool _canceled;

        public WRCImageReceivedEventArgs(Bitmap imgBase, string message1, bool loop, int loopInt, DateTime newStartTime, bool canceled)
        {
            _imgBase = imgBase;
            _message1 = message1;
            _loop = loop;
            _loopInt = loopInt;
            _newStartTime = newStartTime;
            _canceled = canceled;
        }

        /// <summary>
        /// The merged frame.
        /// </summary>
        public Bitmap ImgBase { get { return _imgBase; } }
        public string Message1 { get { return _message1; } }
        /// <summary>
        /// True when the radar had a frame for the time, so a loop can be built.
        /// </summary>
        public bool Loop { get { return _loop; } }
        public int LoopInt { get { return _loopInt; } }
        public DateTime NewStartTime { get { return _newStartTime; } }
        public bool Canceled { get { return _canceled; } }
    }

    /// <summary>
    /// Map and overlay apart; nothing raises WRImageReceived.
    /// </summary>
    public class WRImageReceivedEventArgs : WRCImageReceivedEventArgs
    {
        private AlphaImage _imgOverlay;
        private string _message2;

        public WRImageReceivedEventArgs(Bitmap imgBase, AlphaImage imgOverlay, string message1, string message2, bool loop, int loopInt, DateTime newStartTime, bool canceled)
            : base(imgBase, message1, loop, loopInt, newStartTime, canceled)
        {
            _imgOverlay = imgOverlay;
            _message2 = message2;
        }

        public AlphaImage ImgOverlay { get { return _imgOverlay; } }
        public string Message2 { get { return _message2; } }
    }
}
