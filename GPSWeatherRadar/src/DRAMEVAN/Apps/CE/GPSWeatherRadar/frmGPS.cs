/*
 * Shows a GPS status dialog that starts a LocationProvider, draws its satellites, signal strengths
 * and fix details, and can hand back an accepted position. The provider's PositionReceived event
 * is marshalled onto the UI thread to enable or disable the first menu item, depending on whether
 * a good HDOP has been received. While GPS runs, a 500 ms timer advances an animation counter and
 * calls Refresh. OnPaint then redraws everything into a cached bitmap and copies it to the screen.
 * Outside Status mode the dialog starts GPS at once and, when auto-accept is on, accepts the first
 * good fix by itself; closing stops GPS and disposes the provider.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DRAMEVAN.Utils.CE.Location;

namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
	/// <summary>
	/// Two menu items drive it: the first is Start/Stop in Status mode and Accept otherwise, and
	/// the second closes the form.
	/// </summary>
	public class frmGPS : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

        private MainMenu mainMenu1;
        private MenuItem mnuOpen;
        private MenuItem mnuClose;
        private System.Windows.Forms.Timer timer1;

		/// <summary>
		/// _mode picks the menu labels, whether GPS starts in the constructor, whether the HDOP/fix
		/// row is drawn, and whether accepting is possible.
		/// </summary>
		private GPSMode _mode;
		private double _minDOPAllowed;
		private bool _autoAccept;
		/// <summary>
		/// Only ever set to true, by GoodHDOPReceived; once set, each later timer tick can
		/// auto-accept.
		/// </summary>
		private bool _goodHDOPReceived;
		private GPSConnect _connType;

		/// <summary>
		/// Both delegates are built once in the constructor so the provider callback can pass them
		/// to Invoke without allocating.
		/// </summary>
		private EventHandler goodHDOPReceivedDataHandler;
		private EventHandler mnuOpenDisableEventHandler;

		/// <summary>
		/// Holds the position copied from the provider when the user accepts or closes, so callers
		/// can read it after the provider is disposed.
		/// </summary>
		private Position _ll = new Position();
		public Position Position { get { return this._ll; } }

        private LocationProvider _locationProvider;

		/// <summary>
		/// InitializeComponent must run first because it creates the menu items whose text and
		/// state are set below.
		/// </summary>
		public frmGPS(string comPort, int baudRate, GPSMode mode, double minHDOP , bool autoAccept, GPSConnect connType)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this._mode = mode;
			this._minDOPAllowed = minHDOP;
			this._autoAccept = autoAccept;
			this._connType = connType;
			if (this._mode == GPSMode.Location )
			{
				this.Text = "Location";
			}

			goodHDOPReceivedDataHandler = new EventHandler(GoodHDOPReceived);
			mnuOpenDisableEventHandler = new EventHandler(this.mnuOpenDisable);

			// Cancel is the default result, so closing by any route other than Accept reports
			// Cancel.
			base.DialogResult = DialogResult.Cancel;

			// Location mode always auto-accepts, whatever the caller passed in.
			if (this._mode == GPSMode.Location )
			{
				this._autoAccept = true;
			}

            _locationProvider = new LocationProvider(comPort, baudRate, this._mode == GPSMode.Location ? LocationMode.Location : LocationMode.StatusBar, minHDOP, connType);
            _locationProvider.PositionReceived += new LocationProvider.PositionReceivedEventHandler(_locationProvider_PositionReceived);

			// Status mode waits for the user to press Start; the other modes start GPS immediately
			// with Accept disabled until a good HDOP arrives.
			if (mode  == GPSMode.Status )
			{
				mnuOpen.Text = "Start";
				mnuClose.Text = "Close";
			}
			else
			{
				mnuOpen.Text = "Accept";
				mnuClose.Text = "Cancel";
				mnuOpen.Enabled = false;
				StartGPS();
			}
        }

        /// <summary>
        /// This may fire on the provider's thread, so Invoke runs the menu update on the form's UI
        /// thread.
        /// </summary>
        void _locationProvider_PositionReceived(object sender, PositionReceivedEventArgs e)
        {
            if (_locationProvider.GoodHDOPReceived)
                this.Invoke(goodHDOPReceivedDataHandler);
            else
                this.Invoke(mnuOpenDisableEventHandler);
        }

		private void GoodHDOPReceived(object sender, EventArgs args)
		{
			try
			{
				mnuOpen.Enabled = true;
				this._goodHDOPReceived = true;
			}
			catch ( Exception ex)
			{
				MessageBox.Show( ex.Message, "Error");
			}
		}

		/// <summary>
		/// Disables Accept again when HDOP is no longer good, but never in Status mode, where the
		/// same item is the Start/Stop toggle.
		/// </summary>
		private void mnuOpenDisable(object sender, EventArgs args)
		{
			try
			{
				if (mnuOpen.Enabled)
				{
					if (this._mode != GPSMode.Status)
						mnuOpen.Enabled = false;
				}
			}
			catch ( Exception ex)
			{
				MessageBox.Show(ex.Message, "Error");
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmGPS));
            this.mainMenu1 = new MainMenu();
            this.mnuOpen = new MenuItem();
            this.mnuClose = new MenuItem();
			this.timer1 = new System.Windows.Forms.Timer();
			this.SuspendLayout();
			this.mainMenu1.MenuItems.Add( mnuOpen );
			this.mainMenu1.MenuItems.Add( mnuClose );
			this.mnuOpen.Text = "Open";
			this.mnuOpen.Click += new System.EventHandler(this.mnuOpen_Click);
			this.mnuClose.Text = "Close";
			this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
			// 
			// timer1
			// 
			this.timer1.Interval = 500;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// frmGPS
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Name = "frmGPS";
			this.Text = "GPS";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.frmGPS_Closing);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// In StatusBar and Location modes this is Accept: it keeps the provider's position, stops
		/// GPS and sets DialogResult to OK. If the form is shown modally, that closes it. In Status
		/// mode it toggles GPS and relabels the item.
		/// </summary>
		private void mnuOpen_Click(object sender, EventArgs e)
		{
			if (this._mode == GPSMode.StatusBar || this._mode == GPSMode.Location)
			{
                this._ll = this._locationProvider.Position;
				this.StopGPS();
				base.DialogResult = DialogResult.OK;
			}
			else
			{
                if (this._locationProvider.IsGpsRunning)
				{
					this.StopGPS();
					mnuOpen.Text = "Start";
				}
				else
				{
					this.StartGPS();
					mnuOpen.Text = "Stop";
				}
			}
		}

		/// <summary>
		/// The position is copied even on Cancel, but DialogResult stays Cancel unless Accept ran
		/// first.
		/// </summary>
		private void mnuClose_Click(object sender, EventArgs e)
		{
            this._ll = this._locationProvider.Position;
			base.Close();
		}

		/// <summary>
		/// The running check makes repeated calls harmless. Enabling the timer is what starts the
		/// periodic repaint.
		/// </summary>
		private void StartGPS()
		{
            if (!this._locationProvider.IsGpsRunning)
			{
				Cursor.Current = Cursors.WaitCursor;

                this._locationProvider.StartGPS();

				timer1.Enabled = true;

				Cursor.Current = Cursors.Default;
            }
        }

		/// <summary>
		/// Dropping the back buffer here makes the next paint allocate a fresh bitmap at the
		/// current size.
		/// </summary>
		private void StopGPS()
		{
            if (this._locationProvider.IsGpsRunning)
			{
				Cursor.Current = Cursors.WaitCursor;

				timer1.Enabled = false;

                this._locationProvider.StopGPS();

				if (this._backBuffer != null)
				{
					this._backBuffer.Dispose();
					this._backBuffer = null;
				}

				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Runs on every close path, so the provider is stopped and disposed exactly here.
		/// </summary>
		private void frmGPS_Closing(object sender, CancelEventArgs e)
		{
			StopGPS();
            this._locationProvider.Dispose();
            this._locationProvider = null;
		}

		/// <summary>
		/// Repaint the SatGrid upon exposure
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
            DrawSatGrid(base.Height, base.Width, e, this._locationProvider.Satellites, this._locationProvider.FixQuality, this._locationProvider.HDOP, _locationProvider.Position, _locationProvider.Altitude, _locationProvider.Speed);
        }

		/// <summary>
		/// Left empty because DrawSatGrid fills the whole back buffer with white before copying it,
		/// so erasing first would only cause flicker.
		/// </summary>
		protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs pevent)
		{
			//NoOp() - this should minimize flicker
		}

		/// <summary>
		/// The cached bitmap has the old size, so it is discarded and DrawSatGrid recreates it to
		/// match the new width and height.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			if (this._backBuffer != null)
			{
				this._backBuffer.Dispose();
				this._backBuffer = null;
			}

			base.OnResize (e);
		}

		/// <summary>
		/// Animation phase from 0 to 3, advanced by timer1_Tick, giving the number of bracket pairs
		/// drawn around the dot.
		/// </summary>
		private int _loopCnt = 0;
		private Bitmap _backBuffer = null;
		
		/// <summary>
		/// Draws onto _backBuffer through g and blits the result to the screen in one DrawImage.
		/// Any exception skips the blit and leaves the last frame until the next tick.
		/// </summary>
		private void DrawSatGrid(int myHeight, int myWidth, PaintEventArgs e, System.Collections.Generic.Dictionary<int, Satellite> satellites, string fixQuality, double hdop, Position position, double altitude, double speed )
		{
			// The polar plot is a square of side cGridHeight, and the SNR bars go below it. For a
			// height of 268 and width of 240: cGridHeight=201, margin=10, ring step=22, radius=90,
			// dot size=16, span=181, and xInitOffset=(240-201)/2=19 centres the square.
			int cGridHeight = Convert.ToInt32(myHeight * 0.75f);
			if (this._backBuffer == null)
				this._backBuffer = new Bitmap(myWidth, myHeight);
			Graphics g = Graphics.FromImage(this._backBuffer);
			Graphics gr = e.Graphics;

			try
			{
				//draw the background
				SolidBrush b0 = new SolidBrush(Color.White);
				g.FillRectangle(b0, 0, 0, myWidth, myHeight);
				b0.Dispose();

				//draw the graticule
				Pen graticule = new Pen(Color.DarkGray);
				int ellipseInc = ((cGridHeight-cGridHeight/10)/8);
				int ellipseRadius = ((cGridHeight-cGridHeight/10)/2);
				int ellipseMargin = cGridHeight/20;
				int satelliteDotSize = cGridHeight/12;
				int ellipseSpan = cGridHeight - ellipseMargin*2;
				int xInitOffset = (myWidth-cGridHeight)/2;

				//center vertical line
				g.DrawLine(graticule, cGridHeight / 2 + xInitOffset, ellipseMargin, cGridHeight/2 + xInitOffset, cGridHeight - ellipseMargin);
				//center horizontal line
				g.DrawLine(graticule, ellipseMargin + xInitOffset, cGridHeight/2, cGridHeight - ellipseMargin + xInitOffset, cGridHeight/2);
				//large circle
				g.DrawEllipse(graticule, ellipseMargin + xInitOffset, ellipseMargin, ellipseSpan, ellipseSpan);
				//second circle
				g.DrawEllipse(graticule, ellipseMargin + xInitOffset + ellipseInc, ellipseMargin+ ellipseInc, cGridHeight - (ellipseMargin+ellipseInc)*2, cGridHeight - (ellipseMargin+ellipseInc)*2);
				//third circle
				g.DrawEllipse(graticule, ellipseMargin + xInitOffset + ellipseInc*2, ellipseMargin+ ellipseInc*2, cGridHeight - (ellipseMargin+ellipseInc*2)*2, cGridHeight - (ellipseMargin+ellipseInc*2)*2);
				//small circle
				g.DrawEllipse(graticule, ellipseMargin + xInitOffset + ellipseInc*3, ellipseMargin+ ellipseInc*3, cGridHeight - (ellipseMargin+ellipseInc*3)*2, cGridHeight - (ellipseMargin+ellipseInc*3)*2);

				//draw the header info
				Font drawFont = new Font("Tahoma", 8, FontStyle.Regular);
				// The height of one text line is the unit used to stack the header rows and the
				// bottom-left and bottom-right readouts.
				float rowHeight = g.MeasureString("SV", drawFont).Height;
				SolidBrush drawBrush = new SolidBrush(Color.Black);

				//lat and lon
				g.DrawString(("Lat: " + position.LatDMS), drawFont, drawBrush, 2f, 0f);
				string outStr = "Lon: " + position.LonDMS;
				g.DrawString(outStr, drawFont, drawBrush, myWidth-2-g.MeasureString(outStr, drawFont).Width , 0f);

				//hdop and fix quality
				if (this._mode != GPSMode.Location )
				{
					g.DrawString("HDOP: " + hdop.ToString("0.0"), drawFont, drawBrush, 2f, rowHeight+2);
					outStr = "FX: " + fixQuality;
					g.DrawString(outStr, drawFont, drawBrush, myWidth-2-g.MeasureString(outStr, drawFont).Width , rowHeight+2);
				}

				//animated dot
				Font dotFontSmall = new Font("Tahoma", 4, FontStyle.Regular);
				Font dotFontMed = new Font("Tahoma", 6, FontStyle.Regular);
				Font dotFontLarge = new Font("Tahoma", 8, FontStyle.Regular);
				float smDotW = g.MeasureString("(", dotFontSmall).Width;
				float mdDotW = g.MeasureString("(", dotFontMed).Width;
				float lrDotW = g.MeasureString("(", dotFontLarge).Width;
				float smCloseW = g.MeasureString(")", dotFontSmall).Width;
				float mdCloseW = g.MeasureString(")", dotFontMed).Width;
        
				float smDotT = g.MeasureString("()", dotFontSmall).Height;
				float mdDotT = g.MeasureString("()", dotFontMed).Height;
				float lrDotT = g.MeasureString("()", dotFontLarge).Height;
        
				// With _loopCnt at 1, only the small brackets appear, at 2 the medium ones are
				// added and at 3 the large ones. This makes rings grow outward around the fixed
				// 6-pixel dot.
				if (this._loopCnt > 2)
					g.DrawString("(", dotFontLarge, drawBrush, 5f, (rowHeight+5)*2);
				if (this._loopCnt > 1)
					g.DrawString("(", dotFontMed, drawBrush, 5f + lrDotW, (rowHeight+5)*2 + (lrDotT/2-mdDotT/2));
				if (this._loopCnt > 0)
					g.DrawString("(", dotFontSmall, drawBrush, 5f + mdDotW + lrDotW, (rowHeight+5)*2 + (lrDotT/2-smDotT/2));
				int cX = Convert.ToInt32(5f + smDotW + mdDotW + lrDotW + 1);
				int cY = Convert.ToInt32((rowHeight+5)*2 + lrDotT/2 - 3);
				g.FillEllipse(drawBrush, cX, cY, 6, 6);
				if (this._loopCnt > 0)
					g.DrawString(")", dotFontSmall, drawBrush, 15f + smDotW + mdDotW + lrDotW, (rowHeight+5)*2 + (lrDotT/2-smDotT/2));
				if (this._loopCnt > 1)
					g.DrawString(")", dotFontMed, drawBrush, 15f + smDotW + mdDotW + lrDotW + smCloseW, (rowHeight+5)*2 + (lrDotT/2-mdDotT/2));
				if (this._loopCnt > 2)
					g.DrawString(")", dotFontLarge, drawBrush, 15f + smDotW + mdDotW + lrDotW + smCloseW + mdCloseW, (rowHeight+5)*2);
        
				dotFontSmall.Dispose();
				dotFontMed.Dispose();
				dotFontLarge.Dispose();

				//satellite list and their SNR
				if (satellites != null && satellites.Count > 0)
				{
					SolidBrush drawBrushSP = null;
					SolidBrush drawBrushSNR5 = new SolidBrush(Color.DarkGray);
					SolidBrush drawBrushSNR10 = new SolidBrush(Color.Yellow);
					SolidBrush drawBrushSNR25 = new SolidBrush(Color.LimeGreen);

					int iCnt = 0;
					int satsUsed = 0;
					int zeroCnt = 0;

					foreach (int key in satellites.Keys)
					{
						if (satellites[key] != null)
						{
							Satellite sat = (Satellite) satellites[key];
							// sat.X and sat.Y are scaled so 90 reaches the outer radius, and Y is
							// negated because screen y grows downward. With radius 90 and the
							// example sizes, X=45 gives loX=45+100+19=164.
							int loX = Convert.ToInt32(((sat.X * ellipseRadius / 90f) + cGridHeight / 2 + xInitOffset));
							int loY = Convert.ToInt32((0f - ((sat.Y * ellipseRadius / 90f))) + cGridHeight / 2);

							// Satellites below SNR 5 are still drawn, but they are subtracted from
							// the SV count shown later.
							if (sat.SignalToNoiseRatio < 5)
								zeroCnt++;

							// Dot colour by SNR: below 10 dark grey, 10 to 24 yellow, 25 and above
							// lime green.
							if (sat.SignalToNoiseRatio < 10)
								drawBrushSP = drawBrushSNR5;
							else if (sat.SignalToNoiseRatio < 25)
								drawBrushSP = drawBrushSNR10;
							else
								drawBrushSP = drawBrushSNR25;
					
							g.FillEllipse(drawBrushSP, loX - satelliteDotSize/2, loY - satelliteDotSize/2, satelliteDotSize, satelliteDotSize);

							SizeF labelSize = g.MeasureString(sat.PseudoRandomCode.ToString(), drawFont);
							g.DrawString(sat.PseudoRandomCode.ToString(), drawFont, drawBrush, loX - labelSize.Width/2, loY - labelSize.Height/2);
					
							SizeF snrSize = g.MeasureString(sat.SignalToNoiseRatio.ToString(), drawFont);
							// Bars share the plot span evenly by index. With 8 satellites and the
							// example sizes, index 1 starts at 1*181/8+10+19=51, and each bar is
							// 0.7*201/8, about 18 pixels wide.
							int snrX = iCnt * (cGridHeight-ellipseMargin*2) / satellites.Count + ellipseMargin + xInitOffset;
							int snrY = Convert.ToInt32(cGridHeight + snrSize.Height);
							int barW = Convert.ToInt32((0.7f*cGridHeight / satellites.Count));
							int barMaxHt = Convert.ToInt32((cGridHeight/4f - labelSize.Height));
							// Bar height is proportional to SNR up to 50 and clipped above that.
							// With barMaxHt 40, an SNR of 25 gives 38*25/50=19.
							int barCurHt = Convert.ToInt32((sat.SignalToNoiseRatio > 50f?  barMaxHt - 2f : (barMaxHt - 2f) * sat.SignalToNoiseRatio / 50f ));

							
							g.DrawString(sat.SignalToNoiseRatio.ToString(), drawFont, drawBrush, snrX + (barW - snrSize.Width)/2, snrY - snrSize.Height);

							g.DrawRectangle(graticule, snrX, snrY, barW, barMaxHt);

							SolidBrush barBrush = null;
							if (sat.UsedInFix)
							{
								barBrush = new SolidBrush(Color.LimeGreen);
								satsUsed++;
							}
							else
							{
								barBrush = new SolidBrush(Color.Red);
							}
							// The bar is bottom-aligned inside its outline, green if the satellite
							// is used in the fix and red otherwise.
							g.FillRectangle(barBrush, snrX, snrY + (barMaxHt-barCurHt) - 1, barW, barCurHt);
							barBrush.Dispose();

							g.DrawString(sat.PseudoRandomCode.ToString(), drawFont, drawBrush, snrX + (barW - labelSize.Width)/2, snrY + barMaxHt);

							iCnt++;
						}
					}
					// SV counts every key in the dictionary except those with SNR below 5, while
					// SF counts only the satellites drawn with UsedInFix.
					g.DrawString("SV: " + (satellites.Count-zeroCnt).ToString(), drawFont, drawBrush, 2f, cGridHeight - rowHeight*4 - 6);
					g.DrawString("SF: " + (satsUsed).ToString(), drawFont, drawBrush, 2f, cGridHeight - rowHeight*3 - 6);
					g.DrawString("Alt (M/ft):", drawFont, drawBrush, 2f, cGridHeight - rowHeight*2 - 6);
					// Metres are converted to feet with 3.2808399, and speed is treated as mph and
					// multiplied by 1.609 for the second line.
					g.DrawString((altitude.ToString("0.0")+ "/" + (altitude*3.2808399).ToString("0.0")), drawFont, drawBrush, 2f, cGridHeight - rowHeight - 6);

					string speedStr = "Speed:";
					string mphStr = (speed.ToString("0.0") + " mph");
					string kphStr = ((speed * 1.609).ToString("0.0") + " kMh");
					g.DrawString(speedStr,  drawFont, drawBrush, myWidth - 2 - g.MeasureString(speedStr, drawFont).Width, cGridHeight - rowHeight * 3 -6);
					g.DrawString(mphStr,  drawFont, drawBrush, myWidth - 2 - g.MeasureString(mphStr, drawFont).Width, cGridHeight - rowHeight * 2 - 6);
					g.DrawString(kphStr,  drawFont, drawBrush, myWidth - 2 - g.MeasureString(kphStr, drawFont).Width, cGridHeight - rowHeight - 6);

					if (drawBrushSP != null)
						drawBrushSP.Dispose();

					drawBrushSNR5.Dispose();
					drawBrushSNR10.Dispose();
					drawBrushSNR25.Dispose();
				}

				drawFont.Dispose();
				graticule.Dispose();
				drawBrush.Dispose();

				//copy the backbuffer to the front
				gr.DrawImage(this._backBuffer, 0, 0);
			}
			catch 
			{
				//pass through any major errors as the grid will/should redraw quickly
			}
			finally
			{
				// The back-buffer Graphics is released even when drawing threw; the bitmap itself
				// stays cached for the next paint.
				g.Dispose();
			}
		}

		/// <summary>
		/// Each tick advances the animation, forces an immediate repaint and may auto-accept.
		/// </summary>
		private void timer1_Tick(object sender, EventArgs e)
		{
			try
			{
				this._loopCnt++;
				// Wraps the counter back to 0 after 3, giving a four-frame cycle of two seconds at
				// 500 ms.
				if (this._loopCnt == 4)
				{
					this._loopCnt = 0;
				}

				this.Refresh();

				// Auto-accept happens on the first tick after a good HDOP, by running the same
				// path as pressing Accept.
				if (this._autoAccept && this._goodHDOPReceived && this._mode != GPSMode.Status)
					mnuOpen_Click(null, new System.EventArgs());
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error updating Sat Grid");
			}
		}
	}
}
