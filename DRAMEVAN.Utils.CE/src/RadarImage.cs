/*
 * Produces weather radar images for a position, either by downloading a finished radar picture
 * from a URL built by urls, or by laying a translucent radar overlay over a base map and drawing a
 * timestamp, a scale in miles, a centre marker and an optional city label on top. The constructor
 * can scrape the weather page for the radar image address and keep its query parameters, which
 * supply the token and default coordinates for the URL-based overloads. For composed images, a
 * Mercator projection at the zoom chosen for the requested geographic width turns the position
 * into a pixel box and a latitude/longitude box. The frame index and loop interval step the
 * request time back from the loop start set by InitializeLoopStartTime. The synchronous path
 * returns the finished image, while the asynchronous path keeps its inputs in fields, waits for
 * the download event, draws in CreateFinalImage and passes the result on through ImageCreated.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

using DRAMEVAN.Utils.CE.Web;
using DRAMEVAN.Utils.CE.Web.HTMLParser;
using DRAMEVAN.Utils.CE.Graphic;
using DRAMEVAN.Utils.CE.Location;
using DRAMEVAN.Utils.CE;


namespace DRAMEVAN.Utils.CE.Misc
{
    public class RadarImage
    {        
        /// <summary>
        /// _radarUrl is the weather page address built in the constructor; _radarUrlParams is the
        /// query of the radar image found on that page, and stays null unless the constructor was
        /// asked to fetch it.
        /// </summary>
        private string _radarUrl;        
        private NameValueCollection _radarUrlParams;        
        private string _location;        
        private string _culture;

        /// <summary>
        /// Start of the current loop: frame n is requested and stamped loopInterval*n minutes
        /// before it. The UTC value goes to the server and the local value is only drawn. Until
        /// InitializeLoopStartTime runs, both are DateTime.MinValue.
        /// </summary>
        private DateTime _loopStartTime;
        private DateTime _loopStartTimeUTC;

        /// <summary>
        /// Request in flight for the asynchronous path; CreateFinalImage clears it, so CancelUpdate
        /// only reaches a pending call.
        /// </summary>
        private ImageDownloadAsync ida;
        private Bitmap _imgMap;
        private AlphaImage _imgOverlay;
        
        /// <summary>
        /// Inputs of the last getRadarImageAsync call, kept for CreateFinalImage. _loop and
        /// _loopInt come from the last received result and keep their old values when a result
        /// brings no image.
        /// </summary>
        private int _width;
        private int _height;
        private int _alpha;
        private int _index;
        private int _loopInterval;
        private Position _curPos;
        private Position _cityPos;
        private MercatorCS _m;
        private bool _drawCity;        
        private int _loopInt;
        private bool _loop;
        private string _cityName;

        /// <summary>
        /// Pixel box of the image in projected coordinates and the same box in degrees; _left and
        /// _top turn a projected city pixel into an image pixel.
        /// </summary>
        private int _top;
        private int _bottom;
        private int _left;
        private int _right;
        private double _bby2;
        private double _bby1;
        private double _bbx1;
        private double _bbx2;

        /// <summary>
        /// Changing this after construction does not rebuild _radarUrl or refetch the radar
        /// parameters.
        /// </summary>
        public string Location
        {
            get { return _location; }
            set
            {                
                _location = value;
            }
        }

        public string Culture
        {
            get { return _culture; }
            set
            {                
                _culture = value;
            }
        }
        /// <summary>
        /// Throws when the parameters were never fetched, because the collection is then null;
        /// gives null when the image address had no token key.
        /// </summary>
        private string _token
        {
            get { return _radarUrlParams["token"]; }            
        }

        /// <summary>
        /// Gives 0 when the "my" value is missing or unparseable, or when the parameters were never
        /// fetched. The address writes the value with a '.', whatever the current culture.
        /// </summary>
        private double _lat
        {            
            get
            {
                try
                {
                    return double.Parse(_radarUrlParams["my"], System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
                catch
                {
                    return 0d;
                }
                
            }
           
        }

        /// <summary>
        /// Same rules as _lat, read from "mx".
        /// </summary>
        private double _lon
        {            
            get
            {
                try
                {
                    return double.Parse(_radarUrlParams["mx"], System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
                catch
                {
                    return 0d;
                }
            }
           
        }

        /// <summary>
        /// With getRadarParams set, the weather page is downloaded and parsed right here, so the
        /// constructor waits on the network; otherwise _token cannot be read and _lat and _lon give
        /// 0.
        /// </summary>
        public RadarImage(string culture, string location, bool getRadarParams)
        {
            _location = location;
            _culture = culture;
            _radarUrl = urls.WeatherURL(culture, location);

            if (getRadarParams)
            {
                _radarUrlParams = getRadarUrlParams();
            }
        }

        /// <summary>
        /// Walks the page's tags in order, takes the first src that contains the radar image base
        /// URL, then splits its query into name/value pairs.
        /// </summary>
        private NameValueCollection getRadarUrlParams()
        {
            string fullurl = string.Empty;
            string urlCondition = urls.RadarImageBaseUrl();
            
            string html = GetPageHTML.GetPage(_radarUrl);

            ParseHTML parser = new ParseHTML();
            parser.Source = html;

            while (!parser.Eof())
            {                
                char ch = parser.Parse();
                // HT_NULL marks a tag rather than text, so only tags are inspected.
                if (ch == HTMLChar.HT_NULL)
                {                    
                    AttributeList tag= parser.GetTag();
                    if (tag["src"] != null)
                    {
                        if (tag["src"].Value.IndexOf(urlCondition) > -1)
                        {
                            fullurl = tag["src"].Value;
                            break;
                        }
                    }
                }
            }            
            
            // When no matching src was found, fullurl is empty, IndexOf returns -1 and
            // Substring(0) keeps the whole empty string, so the result is an empty collection. A
            // URL without '?' is likewise taken whole. Example: "img?mx=1.5&amp;my=2" gives
            // "mx=1.5&my=2".
            string urlparams = fullurl.Substring(fullurl.IndexOf("?") + 1).Replace("&amp;", "&");            
            
            char[] separatingParams = { '&' };            
            char[] separatingValues = { '=' };
                        
            string[] strparams = urlparams.Split(separatingParams);
            NameValueCollection nvParams = new NameValueCollection();           

            // A pair without '=' is dropped, and for "a=b=c" only "b" is kept as the value of "a".
            foreach (string s in strparams)
            {
                string[] res = s.Split(separatingValues);
                if (res.Length > 1)
                    nvParams.Add(res[0], res[1]);
            }            

            return nvParams;
        }

        /// <summary>
        /// Reads the current UTC time from RadarServer rather than from the device clock and keeps
        /// a local copy for drawing. Call this before the frame methods: from the default
        /// DateTime.MinValue, stepping back by a positive offset throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void InitializeLoopStartTime()
        {
            _loopStartTimeUTC = RadarServer.GetCurrentUTCTime();
            _loopStartTime = _loopStartTimeUTC.ToLocalTime();
        }

        /// <summary>
        /// Uses the coordinates scraped from the page.
        /// </summary>
        public Bitmap getRadarImage(string ulabel, string geounit, string geowidth, string imagewidth, string imageheight, bool animate, string framecount, string interval)
        {
            return getRadarImage(ulabel, geounit, geowidth, imagewidth, imageheight, animate, _lat, _lon, framecount, interval);
        }

        /// <summary>
        /// Builds the URL from the scraped token and the given values, then downloads it in one
        /// call.
        /// </summary>
        public Bitmap getRadarImage(string ulabel, string geounit, string geowidth, string imagewidth, string imageheight, bool animate, double lat, double lon, string framecount, string interval)
        {
            return ImageDownload.GetImage(urls.RadarImageURL(_token, lat, lon, ulabel, geounit, geowidth, imagewidth, imageheight, framecount, interval));
        }        

        /// <summary>
        /// Same as the next overload, with latitude and longitude 0.
        /// </summary>
        public Bitmap getRadarImage(string city, string state, string type, string geowidth, string imagewidth, string imageheight, string animate_flag, string framecount)
        {
            return getRadarImage(city, state, type, geowidth, imagewidth, imageheight, animate_flag, framecount, 0d, 0d);
        }

        public Bitmap getRadarImage(string city, string state, string type, string geowidth, string imagewidth, string imageheight, string animate_flag, string framecount, double lat, double lon)
        {
            return ImageDownload.GetImage(urls.RadarImageURL(lat, lon, city, state, type, geowidth, imagewidth, imageheight, framecount, animate_flag));
        }

        /// <summary>
        /// Composes one frame synchronously. Example: width 240, height 320 and a projected centre
        /// of (1000, 2000) give left 880, right 1120, top 1840 and bottom 2160; an odd size loses a
        /// pixel, since 241/2 is 120. The returned image belongs to the caller. noLoop is true when
        /// the overlay call reports no overlay, and newLoopInterval is whatever that call returns.
        /// </summary>
        public Image getRadarImage(Position curPos, string geowidth, int width, int height, string sensor, string type, int alpha, int index, int loopInterval, bool updateMap, bool drawCity, Position cityPos, string cityName, string deviceId, string version, out bool noLoop, out int newLoopInterval)
        {
            int zoomLevel = MapHelpers.GetMapZoomLevel(geowidth);
            MercatorCS m = new MercatorCS(zoomLevel);
            int x = m.lonToX(curPos.Longitude);
            int y = m.latToY(curPos.Latitude);

            int top = y - height / 2;
            int bottom = y + height / 2;
            int left = x - width / 2;
            int right = x + width / 2;

            // Box corners in degrees. The bbox string lists the left edge, the bottom edge, the
            // right edge and the top edge, written with '.' decimals whatever the culture.
            double bby2 = m.yToLat(top);
            double bby1 = m.yToLat(bottom);
            double bbx1 = m.xToLon(left);
            double bbx2 = m.xToLon(right);

            string bboxfromLatLon = "{0},{1},{2},{3}";
            string bbox = string.Format(bboxfromLatLon, bbx1.ToString(System.Globalization.NumberFormatInfo.InvariantInfo),
                                                 bby1.ToString(System.Globalization.NumberFormatInfo.InvariantInfo),
                                                 bbx2.ToString(System.Globalization.NumberFormatInfo.InvariantInfo),
                                                 bby2.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));

            bool ovExists;
            string ovError;
            // The base map is downloaded only when no cached file exists, or for frame 0 when
            // updateMap is set; otherwise the file on disk is loaded. A downloaded map is saved at
            // once so that later frames can load it.
            bool getMap = !File.Exists(Paths.RadarImageMap) || (index == 0 && updateMap);
            AlphaImage ovImage;
            Bitmap mapImage = getMap ? ImageDownload.GetMapFromWRWS(curPos.Latitude, curPos.Longitude, zoomLevel, width, height, deviceId, _loopStartTimeUTC) : new Bitmap(Paths.RadarImageMap);
            // The map is disposed when this block ends, whether the frame succeeds or throws.
            using (mapImage)
            {
                if (getMap) ImageUtils.SaveImage(mapImage, Paths.RadarImageMap, ImageFormat.Png);
                
                // The overlay is requested for loopInterval*index minutes before the loop start:
                // with an interval of 10 and index 3, that is 30 minutes earlier. Index 0 is the
                // loop start itself.
                ovImage = ImageDownload.GetOverlayFromWRWS(bbox, width, height, zoomLevel, true, _loopStartTimeUTC.AddMinutes(loopInterval * index * -1), index, deviceId, version, sensor, out ovError, out ovExists, out newLoopInterval);
                try
                {
                    // A nonzero interval from the server rounds the loop start up to that interval
                    // with TimeHelper.RoundDateTime. The stamp drawn below and later requests then
                    // use the adjusted time.
                    if (newLoopInterval != 0)
                    {
                        _loopStartTimeUTC = TimeHelper.RoundDateTime(_loopStartTimeUTC, newLoopInterval, TimeHelper.eRoundingDirection.Ceiling);
                        _loopStartTime = _loopStartTimeUTC.ToLocalTime();
                    }
                    noLoop = !ovExists;

                    // The cast means the alpha is set on the overlay before it is merged over the
                    // map at full image size.
                    ovImage.Alpha = (uint)alpha;
                    Image resultImg = ImageUtils.MergeImages(mapImage, ovImage, new System.Drawing.Rectangle(0, 0, width, height));
                         
                    using (Graphics g = Graphics.FromImage(resultImg))
                    {
                        using (Font aFont = new Font("Tahoma", 5f, FontStyle.Bold))
                        {
                            using (SolidBrush aBlackSolidBrush = new SolidBrush(System.Drawing.Color.Black))
                            {
                                // Local timestamp of this frame at the top left, 2 px in.
                                g.DrawString(_loopStartTime.AddMinutes(loopInterval * index * -1).ToShortDateString() + " " + _loopStartTime.AddMinutes(loopInterval * index * -1).ToShortTimeString(), aFont, aBlackSolidBrush, 2f, 2f);

                                // Horizontal span of the image is the Haversine distance between
                                // the left and right edge longitudes, both taken at the current
                                // latitude. It is printed with no decimals, so 24.6 becomes "25
                                // mi", right-aligned 2 px from the right edge.
                                double distance = PositionConvert.DistHaversine(curPos.Latitude, bbx1, curPos.Latitude, bbx2, "mi");
                                float miWidth = g.MeasureString(distance.ToString("0") + " mi", aFont).Width;
                                g.DrawString(distance.ToString("0") + " mi", aFont, aBlackSolidBrush, width - 2 - miWidth, 2f);

                                using (SolidBrush aWhiteSolidBrush = new SolidBrush(System.Drawing.Color.White))
                                {
                                    // Centre marker is a 2x2 white dot inside a 4x4 black ring;
                                    // the box was built around the current position, so that
                                    // position is the image centre.
                                    g.FillEllipse(aWhiteSolidBrush, width / 2 - 1, height / 2 - 1, 2, 2); 
                                }

                                using (Pen aPen = new Pen(System.Drawing.Color.Black, 1))
                                {
                                    g.DrawEllipse(aPen, width / 2 - 2, height / 2 - 2, 4, 4);
                                }

                                if (drawCity)
                                {
                                    // The city goes through the same projection. Subtracting left
                                    // and top turns its projected pixel into an image pixel, and
                                    // the label is placed 6 px to its right, centred vertically on
                                    // the dot.
                                    int cityX = m.lonToX(cityPos.Longitude);
                                    int cityY = m.latToY(cityPos.Latitude);
                                    g.FillEllipse(aBlackSolidBrush, cityX - left - 2, cityY - top - 2, 4, 4);

                                    using (Font cityFont = new Font("Arial", 4f, FontStyle.Regular))
                                    {
                                        float strHeight = g.MeasureString(cityName, cityFont).Height;
                                        g.DrawString(cityName, cityFont, aBlackSolidBrush, cityX - left + 6, cityY - top - strHeight / 2f);
                                    }
                                }
                            }
                        }
                    }

                    // A server error is shown only after the frame is drawn, and the image is
                    // still returned.
                    if (!string.IsNullOrEmpty(ovError))
                    {
                        System.Windows.Forms.MessageBox.Show(ovError, "Error");
                    }
                    
                    return resultImg;
                }
                finally
                {
                    // The overlay is released even when drawing throws.
                    if (ovImage != null) ovImage.Dispose();
                }
            }
        }

        /// <summary>
        /// Starts a download and returns at once; the finished frame arrives through ImageCreated.
        /// The inputs are stored in fields because CreateFinalImage reads them when the result
        /// arrives, so a second call before then replaces both ida and the values the first result
        /// is drawn with.
        /// </summary>
        public void getRadarImageAsync(Position curPos, string geowidth, int width, int height, string sensor, string type, int alpha, int index, int loopInterval, bool updateMap, bool drawCity, Position cityPos, string cityName, string deviceId, string version, int timeout, bool legend)
        {
            _width = width;
            _height = height;
            _alpha = alpha;
            _index = index;
            _loopInterval = loopInterval;
            _curPos = curPos;
            _cityPos = cityPos;
            _drawCity = drawCity;
            _cityName = cityName;

            int zoomLevel = MapHelpers.GetMapZoomLevel(geowidth);
            _m = new MercatorCS(zoomLevel);
            int x = _m.lonToX(curPos.Longitude);
            int y = _m.latToY(curPos.Latitude);

            _top = y - height / 2;
            _bottom = y + height / 2;
            _left = x - width / 2;
            _right = x + width / 2;

            _bby2 = _m.yToLat(_top);
            _bby1 = _m.yToLat(_bottom);
            _bbx1 = _m.xToLon(_left);
            _bbx2 = _m.xToLon(_right);

            // Here the base map is always requested along with the overlay; the cached map file is
            // not read.
            bool getMap = true;

            ida = new ImageDownloadAsync(timeout);
            // The handler removes itself when called, so later events from this ida are not
            // handled.
            ida.WRCImageReceived += new WRCImageReceivedEventHandler(ida_WRCImageReceived);
            ida.GetWRImageFromWRWS(curPos.Latitude, curPos.Longitude, zoomLevel, width, height, deviceId, _loopStartTimeUTC.AddMinutes(_loopInterval * _index * -1), getMap, index, version, sensor, _loopStartTimeUTC, loopInterval, legend, alpha);
            
        }

        /// <summary>
        /// Takes the combined image only from a successful, uncancelled result. On error, on cancel
        /// or when no image comes, _loop and _loopInt keep the values of the previous result.
        /// </summary>
        void ida_WRCImageReceived(object sender, WRCImageReceivedEventArgs e)
        {
            ida.WRCImageReceived -= new WRCImageReceivedEventHandler(ida_WRCImageReceived);
            // The previous frame has gone to the caller, who has disposed of it by now, so a
            // result without an image gives none.
            _imgMap = null;
            if (string.IsNullOrEmpty(e.Message1) && !e.Canceled)
            {
                if (e.ImgBase != null)
                {
                    _imgMap = e.ImgBase;
                    _loop = e.Loop;
                    _loopInt = e.LoopInt;                    
                }
            }
            
            CreateFinalImage(e.Message1, string.Empty, e.Canceled, e.NewStartTime); 
        }

        /// <summary>
        /// Handles results that carry map and overlay separately. A received map is written to the
        /// cache file as JPEG, and the loop data is kept only when the second message is empty too.
        /// </summary>
        void ida_WRImageReceived(object sender, WRImageReceivedEventArgs e)
        {
            ida.WRImageReceived -= new WRImageReceivedEventHandler(ida_WRImageReceived);
            _imgMap = null;
            if (string.IsNullOrEmpty(e.Message1) && !e.Canceled)
            {
                if (e.ImgBase != null)
                {                    
                    _imgMap = e.ImgBase;
                    ImageUtils.SaveImage(_imgMap, Paths.RadarImageMap, ImageFormat.Jpeg);
                }

                if (e.ImgOverlay != null)
                    _imgOverlay = e.ImgOverlay;

                if (string.IsNullOrEmpty(e.Message2) && !e.Canceled)
                {
                    _loop = e.Loop;
                    _loopInt = e.LoopInt;
                }
                
            }
            
            CreateFinalImage(e.Message1, e.Message2, e.Canceled, e.NewStartTime); 
        }

        /// <summary>
        /// Draws the annotations straight onto the received image and then raises ImageCreated. The
        /// drawing follows the synchronous path, but with a larger red centre marker and an italic
        /// city label.
        /// </summary>
        private void CreateFinalImage(string message1, string message2, bool canceled, DateTime newStartTime)
        {
            // Clearing ida first means CancelUpdate does nothing once a result is in.
            ida = null;
            if (string.IsNullOrEmpty(message1) && !canceled && _imgMap != null)
            {                
                // Only frame 0 may move the loop start, and only when the server sent a loop
                // interval and a start time. Later frames keep the base that frame 0 set, so the
                // whole loop steps back from one time.
                if (_loopInt != 0 && _index == 0 && newStartTime != DateTime.MinValue)
                {
                    _loopStartTimeUTC = newStartTime;
                    _loopStartTime = _loopStartTimeUTC.ToLocalTime();
                }

                using (Graphics g = Graphics.FromImage(_imgMap))
                {
                    using (Font aFont = new Font("Tahoma", 5f, FontStyle.Bold))
                    {
                        using (SolidBrush aBlackSolidBrush = new SolidBrush(System.Drawing.Color.Black))
                        {
                            // Uses the start time as updated above, so frame 0 shows the server's
                            // start.
                            g.DrawString(_loopStartTime.AddMinutes(_loopInterval * _index * -1).ToShortDateString() + " " + _loopStartTime.AddMinutes(_loopInterval * _index * -1).ToShortTimeString(), aFont, aBlackSolidBrush, 2f, 2f);

                            double distance = PositionConvert.DistHaversine(_curPos.Latitude, _bbx1, _curPos.Latitude, _bbx2, "mi");
                            float miWidth = g.MeasureString(distance.ToString("0") + " mi", aFont).Width;
                            g.DrawString(distance.ToString("0") + " mi", aFont, aBlackSolidBrush, _width - 2 - miWidth, 2f);

                            using (SolidBrush aRedSolidBrush = new SolidBrush(System.Drawing.Color.Red))
                            {
                                // Red 6x6 dot inside a 7x7 ring drawn with a 2 px black pen,
                                // around the image centre.
                                g.FillEllipse(aRedSolidBrush, _width / 2 - 2, _height / 2 - 2, 6, 6);
                            }

                            using (Pen aPen = new Pen(System.Drawing.Color.Black, 2f))
                            {
                                g.DrawEllipse(aPen, _width / 2 - 3, _height / 2 - 3, 7, 7);
                            }

                            if (_drawCity)
                            {
                                int cityX = _m.lonToX(_cityPos.Longitude);
                                int cityY = _m.latToY(_cityPos.Latitude);
                                // Same pixel mapping as the synchronous path, using the box stored
                                // by getRadarImageAsync.
                                g.FillEllipse(aBlackSolidBrush, cityX - _left - 2, cityY - _top - 2, 4, 4);

                                using (Font cityFont = new Font("Arial", 4f, FontStyle.Italic))
                                {
                                    float strHeight = g.MeasureString(_cityName, cityFont).Height;
                                    g.DrawString(_cityName, cityFont, aBlackSolidBrush, cityX - _left + 6, cityY - _top - strHeight / 2f);
                                }
                            }
                            aBlackSolidBrush.Dispose();
                            aFont.Dispose();
                        }

                    }
                }
            }

            // The event is raised on error and cancel too, and when no image came. Img is then null.
            this.OnImageCreated(new ImageCreatedEventArgs(_imgMap, message1, !_loop, _loopInt, message2));
        }

        public void CancelUpdate()
        {
            if (ida != null)
                ida.CancelCall();
        }

        /// <summary>
        /// Raised by CreateFinalImage with the annotated image, the first message, NoLoop as the
        /// negation of the last loop flag, the loop interval and the second message.
        /// </summary>
        public event ImageCreatedEventHandler ImageCreated;
        protected void OnImageCreated(ImageCreatedEventArgs e)
        {
            // With no subscriber the event is skipped and the image is not handed anywhere.
            if (ImageCreated != null)
            {
                ImageCreated(this, e);
            }
        }
    }

    /// <summary>
    /// Result of an asynchronous frame. Message holds the first error text and Message2 the second,
    /// if there is one.
    /// </summary>
    public class ImageCreatedEventArgs : EventArgs
    {
        private System.Drawing.Image _image;
        private string _message;
        private string _message2;
        private bool _noLoop;
        private int _loopInt;
       
        /// <summary>
        /// Without a second message, Message2 is empty rather than null.
        /// </summary>
        public ImageCreatedEventArgs(Image image, string message, bool noLoop, int loopInt)
        {
            _image = image;
            _message = message;
            _noLoop = noLoop;
            _loopInt = loopInt;
            _message2 = string.Empty;
        }

        public ImageCreatedEventArgs(Image image, string message, bool noLoop, int loopInt, string message2)
        {
            _image = image;
            _message = message;
            _noLoop = noLoop;
            _loopInt = loopInt;
            _message2 = message2;
        }

        public Image Img
        {
            get { return _image; }
        }

        public string Message
        {
            get { return _message; }
        }   
     
        public bool NoLoop
        {
            get
            {
                return _noLoop;
            }
        }

        public int LoopInt
        {
            get
            {
                return _loopInt;
            }
        }

        public string Message2
        {
            get { return _message2; }
        }

    }
}
