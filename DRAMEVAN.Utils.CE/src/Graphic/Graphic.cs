using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace DRAMEVAN.Utils.CE.Graphic
{
    /// <summary>
    /// An image drawn with a constant opacity, Alpha, from 0 (clear) to 255 (opaque).
    /// </summary>
    public class AlphaImage : IDisposable
    {
        private Image _image;
        private uint _alpha = 255;

        public AlphaImage(Image image)
        {
            _image = image;
        }

        public Image Image
        {
            get { return _image; }
        }

        public uint Alpha
        {
            get { return _alpha; }
            set { _alpha = value; }
        }

        public void Dispose()
        {
            _image.Dispose();
        }
    }

    public static class ImageUtils
    {
        /// <summary>
        /// Mono's picture box draws no image that was decoded from JPEG, so JPEG is written as
        /// PNG; the bitmaps that read the file go by its content, not its name.
        /// </summary>
        public static void SaveImage(Image image, string path, ImageFormat format)
        {
            image.Save(path, format.Equals(ImageFormat.Jpeg) ? ImageFormat.Png : format);
        }

        /// <summary>
        /// A new image of the rectangle's size: the map with the overlay drawn over it at the
        /// overlay's Alpha. Neither source is changed.
        /// </summary>
        public static Image MergeImages(Image map, AlphaImage overlay, Rectangle rect)
        {
            Bitmap result = new Bitmap(rect.Width, rect.Height);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.DrawImage(map, new Rectangle(0, 0, rect.Width, rect.Height), rect, GraphicsUnit.Pixel);
                ColorMatrix cm = new ColorMatrix();
                cm.Matrix33 = overlay.Alpha / 255f;
                using (ImageAttributes ia = new ImageAttributes())
                {
                    ia.SetColorMatrix(cm);
                    g.DrawImage(overlay.Image, new Rectangle(0, 0, rect.Width, rect.Height), rect.X, rect.Y, rect.Width, rect.Height, GraphicsUnit.Pixel, ia);
                }
            }
            return result;
        }
    }

    public static class TimeHelper
    {
        public enum eRoundingDirection
        {
            Ceiling
        }

        /// <summary>
        /// Rounds up to the next whole multiple of the given minutes, e.g. 10:07 with 5 gives
        /// 10:10; a time already on a multiple stays.
        /// </summary>
        public static DateTime RoundDateTime(DateTime dt, int minutes, eRoundingDirection direction)
        {
            long step = TimeSpan.FromMinutes(minutes).Ticks;
            return new DateTime((dt.Ticks + step - 1) / step * step, dt.Kind);
        }
    }
}
