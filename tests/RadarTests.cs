/*
 * Exercises RadarImage against the local web server that ProgramFiles sets as the default proxy.
 * It covers frames requested asynchronously and delivered through ImageCreated, the synchronous
 * call, weather-site images and the weather-page path. It also tests the image merge, time
 * rounding and the HTML parser. Storm searches the server's radar field for a spot with strong
 * echo now and weak echo an hour before, and the pixel checks then read just east of the position
 * dot. Frame subscribes, starts one request, polls up to ten seconds and unsubscribes, returning
 * null if no event came.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Threading;
using DRAMEVAN.Utils.CE.Graphic;
using DRAMEVAN.Utils.CE.Location;
using DRAMEVAN.Utils.CE.Misc;
using DRAMEVAN.Utils.CE.Web.HTMLParser;
using StandIns;
using Xunit;

namespace Tests
{
    public class RadarTests : ProgramFiles
    {
        /// <summary>
        /// The map's background colour; a pixel that differs from it has something drawn over the
        /// map.
        /// </summary>
        private static readonly Color MapColor = Color.FromArgb(236, 232, 220);

        /// <summary>
        /// A position whose point 10 px east (at zoom 8) has a storm on it now (the stub radar's
        /// field) and had a weak echo at most an hour ago.
        /// </summary>
        private static Position Storm()
        {
            // Scans latitudes 30 to 46 and longitudes −110 to −80 in steps of 0.05 degrees and
            // returns the first spot that fits, or throws if none does.
            for (double lat = 30; lat < 46; lat += 0.05)
            {
                for (double lon = -110; lon < -80; lon += 0.05)
                {
                    // At zoom 8 the world is 256 · 2^8 = 65536 px wide, so 10 px is 10 · 360 /
                    // 65536 ≈ 0.055 degrees of longitude.
                    double east = lon + 10 * 360 / 65536.0;
                    if (Pictures.Field(lat, east, DateTime.UtcNow) > 45 && Pictures.Field(lat, east, DateTime.UtcNow.AddHours(-1)) < 20)
                    {
                        return new Position(lat, lon);
                    }
                }
            }
            throw new Exception("no storm");
        }

        /// <summary>
        /// As frmRadar's OSM update and loop ask for a frame.
        /// </summary>
        private static ImageCreatedEventArgs Frame(RadarImage ri, Position pos, int index, int timeout)
        {
            ImageCreatedEventArgs got = null;
            ImageCreatedEventHandler handler = delegate(object sender, ImageCreatedEventArgs e) { got = e; };
            ri.ImageCreated += handler;
            // 240 × 268 is the image size asserted by the callers; index picks the loop frame,
            // with six frames of 10 minutes going back an hour, and the first-frame flag is true
            // only for index 0.
            ri.getRadarImageAsync(pos, "100", 240, 268, "false", GMapType.Roadmap, 255, index, 10, index == 0, false,
                new Position(), "", "id", "v. 1.0.00.0 PRO", timeout, true);
            Stopwatch sw = Stopwatch.StartNew();
            // got is set from the event, which the loop polls for; after 10 seconds without it,
            // null is returned.
            while (got == null && sw.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(20);
            }
            ri.ImageCreated -= handler;
            return got;
        }

        [Fact]
        public void OsmFramesShowTheRadarWhereItIsAndMoveAlongTheLoop()
        {
            Position storm = Storm();
            RadarImage ri = new RadarImage("en-US", "NAM|US|KANSAS CITY|MO|64106", false);
            ri.InitializeLoopStartTime();
            ImageCreatedEventArgs now = Frame(ri, storm, 0, 120000);
            Assert.Equal("", now.Message);
            Assert.False(now.NoLoop);
            Bitmap img = (Bitmap)now.Img;
            Assert.Equal(new Size(240, 268), img.Size);
            // Beside the position dot the storm is drawn over the map.
            Assert.NotEqual(MapColor.ToArgb(), img.GetPixel(130, 134).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), img.GetPixel(120, 131).ToArgb());
            ImageUtils.SaveImage(img, Paths.RadarImage, ImageFormat.Jpeg);
            Assert.Equal(new Size(240, 268), new Bitmap(Paths.RadarImage).Size);

            // An hour earlier (six frames of 10 minutes) the storm was weaker there.
            Bitmap before = (Bitmap)Frame(ri, storm, 6, 120000).Img;
            Assert.NotEqual(img.GetPixel(130, 134).ToArgb(), before.GetPixel(130, 134).ToArgb());
        }

        [Fact]
        public void DownloadPastTheTimeoutEndsWithAnErrorAndCancelEndsSilently()
        {
            RadarImage ri = new RadarImage("en-US", "NAM|US|KANSAS CITY|MO|64106", false);
            ri.InitializeLoopStartTime();
            // The frame before goes to the form, which disposes of it; a failed frame has none.
            Frame(ri, new Position(39.0997, -94.5786), 0, 120000).Img.Dispose();
            // A 1 ms download limit ends the request with a message containing "timed out" and no
            // image.
            ImageCreatedEventArgs late = Frame(ri, new Position(39.0997, -94.5786), 0, 1);
            Assert.Contains("timed out", late.Message);
            Assert.Null(late.Img);

            bool raised = false;
            ri.ImageCreated += delegate { raised = true; };
            // Starts a request as the form's update does, with a position and city. CancelUpdate
            // straight afterwards must keep the event from being raised at all within the 3
            // seconds below.
            ri.getRadarImageAsync(new Position(39.0997, -94.5786), "100", 240, 268, "false", GMapType.Roadmap, 255, 0, 10,
                true, true, new Position(39.0997, -94.5786), "KANSAS CITY", "id", "v", 120000, true);
            ri.CancelUpdate();
            Thread.Sleep(3000);
            Assert.False(raised);
        }

        [Fact]
        public void SyncFrameIsMergedAndLabelled()
        {
            RadarImage ri = new RadarImage("en-US", "NAM|US|KANSAS CITY|MO|64106", false);
            ri.InitializeLoopStartTime();
            Position storm = Storm();
            bool noLoop;
            int loopInterval;
            // The synchronous call returns the image and, through out parameters, the no-loop flag
            // and the loop interval, which here are false and 0.
            Bitmap img = (Bitmap)ri.getRadarImage(storm, "100", 240, 268, "false", GMapType.Roadmap, 255, 0, 10, true, false,
                storm, "", "id", "v", out noLoop, out loopInterval);
            Assert.False(noLoop);
            Assert.Equal(0, loopInterval);
            Assert.NotEqual(MapColor.ToArgb(), img.GetPixel(130, 134).ToArgb());
            // The synchronous path also writes the map image file, which ProgramFiles deleted
            // before the test.
            Assert.True(System.IO.File.Exists(Paths.RadarImageMap));
        }

        [Fact]
        public void WeatherSiteImageHasTheSizeAndFrames()
        {
            RadarImage ri = new RadarImage("en-US", "NAM|US|KANSAS CITY|MO|64106", false);
            // The still image must come back at the 200 × 150 asked for, and the loop request as
            // an animated image with four time frames.
            Bitmap still = ri.getRadarImage("KANSAS CITY", "MO", RadarType.IR, "100", "200", "150", "0", "4", 39.0997, -94.5786);
            Assert.Equal(new Size(200, 150), still.Size);
            Bitmap loop = ri.getRadarImage("KANSAS CITY", "MO", RadarType.Radar, "100", "240", "268", "1", "4");
            Assert.Equal(4, loop.GetFrameCount(FrameDimension.Time));
        }

        /// <summary>
        /// The weather page's radar image address gives the token and the position, also where
        /// the device's culture writes numbers with a decimal comma.
        /// </summary>
        [Fact]
        public void RadarParamsComeFromTheWeatherPage()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Changed for this thread only, and restored in finally so later tests keep their
            // culture; de-DE writes 39,0997 with a comma.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                RadarImage ri = new RadarImage("en-US", "NAM|US|KANSAS CITY|MO|64106", true);
                Bitmap img = ri.getRadarImage("KC", "mi", "100", "240", "268", false, "3", "10");
                Assert.Equal(3, img.GetFrameCount(FrameDimension.Time));
                // The page's position is Kansas City's: the image is the one asked for there, but
                // for the time in its label.
                Bitmap here = ri.getRadarImage("KC", "mi", "100", "240", "268", false, 39.0997, -94.5786, "3", "10");
                // Samples every fourth pixel both ways, 60 × 67 = 4020 points; at most 40 may
                // differ, which leaves room for the time label.
                int differ = 0;
                for (int x = 0; x < 240; x += 4)
                {
                    for (int y = 0; y < 268; y += 4)
                    {
                        differ += img.GetPixel(x, y) == here.GetPixel(x, y) ? 0 : 1;
                    }
                }
                Assert.InRange(differ, 0, 40);
                // For this location, the request ends in a WebException that getRadarImage lets
                // through instead of returning an image.
                Assert.Throws<System.Net.WebException>(() => new RadarImage("en-US", "NAM|US|NOWHERE|XX|00000", true)
                    .getRadarImage("KC", "mi", "100", "240", "268", false, "1", "10"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MergeBlendsTheOverlayAtItsAlpha()
        {
            // A new Bitmap starts fully transparent, so only pixel (1, 1) of the overlay has
            // colour.
            Bitmap map = new Bitmap(4, 4);
            Bitmap overlay = new Bitmap(4, 4);
            using (Graphics g = Graphics.FromImage(map)) g.Clear(Color.White);
            overlay.SetPixel(1, 1, Color.Red);
            AlphaImage ai = new AlphaImage(overlay);
            // Alpha 128 of 255 blends red over white at about half: R stays 255, and G and B come
            // out near 255 − 128 = 127.
            ai.Alpha = 128;
            Bitmap merged = (Bitmap)ImageUtils.MergeImages(map, ai, new Rectangle(0, 0, 4, 4));
            Color c = merged.GetPixel(1, 1);
            Assert.Equal(255, c.R);
            Assert.InRange(c.G, 125, 129);
            // A transparent overlay pixel leaves the map white.
            Assert.Equal(Color.White.ToArgb(), merged.GetPixel(2, 2).ToArgb());
        }

        [Fact]
        public void RoundDateTimeGoesUpToTheStep()
        {
            DateTime t = new DateTime(2026, 12, 14, 10, 7, 30, DateTimeKind.Utc);
            // 7 min 30 s past the hour rounds up to the next 5-minute mark, 10 past. A time
            // already on a mark stays as it is, and the UTC kind is kept.
            Assert.Equal(new DateTime(2026, 12, 14, 10, 10, 0), TimeHelper.RoundDateTime(t, 5, TimeHelper.eRoundingDirection.Ceiling));
            Assert.Equal(new DateTime(2026, 12, 14, 10, 10, 0), TimeHelper.RoundDateTime(new DateTime(2026, 12, 14, 10, 10, 0), 5, TimeHelper.eRoundingDirection.Ceiling));
            Assert.Equal(DateTimeKind.Utc, TimeHelper.RoundDateTime(t, 10, TimeHelper.eRoundingDirection.Ceiling).Kind);
        }

        [Fact]
        public void ParserFindsTheTagsAndTheirAttributes()
        {
            ParseHTML parser = new ParseHTML();
            // The comment holds an img tag that must not be found. The real IMG has mixed-case
            // names, single-quoted, double-quoted and unquoted values, and a closing slash.
            parser.Source = "<p>a<!-- <img src=x> --><IMG alt='r a' SRC=\"http://h/i.aspx?token=t&amp;mx=1\" border=0 />b</p>";
            string text = "";
            AttributeList img = null;
            while (!parser.Eof())
            {
                char ch = parser.Parse();
                // Parse returns HT_NULL where it has read a tag, whose attributes GetTag then
                // gives; any other char is text outside tags and comments.
                if (ch == HTMLChar.HT_NULL)
                {
                    AttributeList tag = parser.GetTag();
                    // The indexer gives null for a missing attribute and matches names without
                    // regard to case, as SRC is found by src.
                    if (tag["src"] != null)
                    {
                        img = tag;
                    }
                }
                else
                {
                    text += ch;
                }
            }
            Assert.Equal("ab", text);
            // &amp; stays as written, so attribute values are not entity-decoded.
            Assert.Equal("http://h/i.aspx?token=t&amp;mx=1", img["src"].Value);
            Assert.Equal("r a", img["alt"].Value);
            Assert.Equal("0", img["border"].Value);
            Assert.Null(img["width"]);
        }
    }
}
