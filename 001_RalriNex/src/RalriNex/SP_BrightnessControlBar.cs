/*
 * Builds a WPF brightness slider for the system panel and keeps it in step with the display
 * brightness that WMI reports. The constructor reads the monitor's supported levels and current
 * value once into static fields, then lays out a background, a fill strip, a draggable button and
 * a bubble that shows the current level index. Clicking the track, dragging the button or a hop
 * timer tick each turn the button's left edge into an index and write the matching level through
 * WMI. OnUpdate polls WMI and moves the controls when the value has changed, but skips this while
 * a drag is in progress.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Management;
using RalriNex;

namespace RalriNex
{   /// <summary>
    /// Brightness slider bar of the system panel
    /// </summary>
    public class SP_BrightnessControlBar : SystemPanelBar
    {
        /// <summary>
        /// All layout and the WMI range read happen in Init, so the controls exist and show the
        /// current level as soon as construction returns.
        /// </summary>
        public SP_BrightnessControlBar()
        {
            Init();
        }

        #region constant properties
        //slide button
        static private readonly double SCROLL_RANGE_LEFT = 214.0;
        /// <summary>
        /// Rightmost left edge the button may take; the extra 17 lets the button's right edge reach
        /// 17 pixels past the 730 end of the track.
        /// </summary>
        static private readonly double SCROLL_RANGE_RIGHT = 730.0 - SLIDE_BUTTON_WIDTH + 17;
        /// <summary>
        /// Pixel span that maps linearly onto indexes 0 to BrightnessLevels - 1; every
        /// position-to-index and index-to-position conversion below divides or multiplies by it.
        /// </summary>
        static private readonly double SCROLL_RANGE = (SCROLL_RANGE_RIGHT - SCROLL_RANGE_LEFT);
        static private readonly double SCROLL_TRACK_TOP = 100.0;
        /// <summary>
        /// Together with the left and right values these form the hit rectangle for track clicks; a
        /// click outside it leaves the brightness unchanged.
        /// </summary>
        static private readonly double SCROLL_TRACK_BOTTOM = 115.0;
        static private readonly double SCROLL_TRACK_LEFT = 230.0;
        static private readonly double SCROLL_TRACK_RIGHT = 730.0;
        /// <summary>
        /// The divisor 15 is only a default; Init replaces it with SCROLL_RANGE / (BrightnessLevels
        /// - 1) once the real level count is known, so one hop moves exactly one level.
        /// </summary>
        static private double SCROLL_HOP_LENGTH = SCROLL_RANGE / 15.0;
        //bubble
        static private readonly double BUBBLE_WIDTH = 70.0;
        static private readonly double BUBBLE_HEIGHT = 55.0;
        /// <summary>
        /// Left offset of the bubble label for a two-digit index; the larger offset below is used
        /// for one-digit indexes so the number stays centered in the bubble.
        /// </summary>
        static private readonly double BUBBLE_TEXT_LEFT_SPACE_1 = 16.0;
        static private readonly double BUBBLE_TEXT_LEFT_SPACE_2 = 22.0;
        //slide
        static private readonly double SLIDE_LEFT_WIDTH = 240.0;
        static private readonly double SLIDE_HEIGHT = 172.0;
        static private readonly double SLIDE_REPEAT_WIDTH = 1.0;
        //images path
        private static readonly string IMAGE_PATH = "./images/Brightness/";
        private static readonly string SLIDE_LEFT = "Brightness_slide_left.png";
        private static readonly string SLIDE_REPEAT = "Brightness_slide_repeat.png";
        //global data
        static private bool IsBrightnessAvailable = true;
        /// <summary>
        /// Index into BrightnessLevel, not a brightness value; it is also the number shown in the
        /// bubble. These statics are shared by every instance and are reset each time
        /// GetBrightnessRange runs.
        /// </summary>
        static private int BrightnessCurrentIndex = 0;
        static private byte BrightnessCurrentValue;
        /// <summary>
        /// Level count from the WMI "levels" property; the "level" byte array holds the brightness
        /// value for each index.
        /// </summary>
        static private UInt32 BrightnessLevels;
        static private byte[] BrightnessLevel;
        /// <summary>
        /// Reverse map from a brightness value to its index, used to turn a WMI CurrentBrightness
        /// reading into a slider position; a repeated value makes Dictionary.Add throw, which
        /// GetBrightnessRange catches.
        /// </summary>
        static private Dictionary<byte, int> BrightnessValueAndIndex;
    #endregion
        #region DLL APIs
        /// <summary>
        /// Native cleanup entry point, called only from OnQuit.
        /// </summary>
        [DllImport("Brightness.dll")]
        public static extern void BrightnessControlFree();

    #endregion
        #region SystemPanelBar Override Methods
        /// <summary>
        /// The bubble and title are shown only while the bar has focus; every mouse handler below
        /// also checks BarFocus and does nothing without it.
        /// </summary>
        public override void FocusChanged()
        {
            if (BarFocus)
            {
                BubbleCanvas.Visibility = System.Windows.Visibility.Visible;
                BarTitleLabel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                BubbleCanvas.Visibility = System.Windows.Visibility.Collapsed;
                BarTitleLabel.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    #endregion

        #region component
        private Canvas BrightnessCanvas;
        private Canvas BubbleCanvas;
        private Canvas SlideCanvas;
        private Image BackgroundBar;
        private Image SlideButton;
        private Image Bubble;
        private Image SlideLeft;
        private Image SlideRepeat;
        private BitmapImage ButtonBitmap;
        private BitmapImage ButtonHoverBitmap;
        private TextBlock BubbleText;
        private Label BubbleLabel;
    #endregion
        #region behavior properties
        /// <summary>
        /// True between a press and a release on the button; OnUpdate reads it so polling does not
        /// move the button under the user's cursor.
        /// </summary>
        private bool IsDragging;
        /// <summary>
        /// Cursor and button positions saved at the press; MouseMove adds the cursor's movement
        /// since then to the button's start position.
        /// </summary>
        private Point PtMouseStart;
        private Point PtButtonStart;
        private double SlideButtonPosX = SCROLL_RANGE_LEFT;
        private bool MoveLeft = false;
        /// <summary>
        /// Hop state read by TimeTick: HopDirection scales each step, and MousePositionWhenHop with
        /// MoveLeft decides when stepping stops.
        /// </summary>
        private DispatcherTimer HopTimer;
        private double HopDirection = 0.0;
        private double MousePositionWhenHop = 0.0;
        private int HopTarget = 0;
        private bool IsHoppingInTrack = false;
    #endregion

        #region main procedure

        /// <summary>
        /// The range must be read first, because the hop length, the button position and the bubble
        /// text all depend on BrightnessLevels and BrightnessCurrentIndex.
        /// </summary>
        private void Init()
        {
            SystemPanelBarName = "BrightnessControlBar";
            GetBrightnessRange();
            SCROLL_HOP_LENGTH = SCROLL_RANGE / (BrightnessLevels - 1);
            BrightnessCanvas = new System.Windows.Controls.Canvas();
            BrightnessCanvas.Width = BAR_WIDTH;
            BrightnessCanvas.Height = BAR_HEIGHT;
            //add backgroundbar
            string ImagePath = IMAGE_PATH + "Base_Brightness.png";
            BackgroundBar = new System.Windows.Controls.Image();
            BackgroundBar.Width = BAR_WIDTH;
            BackgroundBar.Height = BAR_HEIGHT;
            BackgroundBar.Source = new BitmapImage(new Uri(ImagePath, UriKind.Relative));
            BrightnessCanvas.Children.Add(BackgroundBar);
            Canvas.SetLeft(BackgroundBar, 0);
            Canvas.SetTop(BackgroundBar, 0);
            // The track click handler is attached only when WMI answered, so an unavailable
            // monitor never reaches SetBrightnessWMI or BrightnessLevel from here.
            if (IsBrightnessAvailable)
            {
                BrightnessCanvas.MouseLeftButtonDown += BrightnessCanvas_MouseLeftButtonDown;
            }
            //add slides
            SlideCanvas = new System.Windows.Controls.Canvas();
            SlideCanvas.Width = SLIDE_LEFT_WIDTH;
            SlideCanvas.Height = SLIDE_HEIGHT;
            ImagePath = IMAGE_PATH + SLIDE_LEFT;
            SlideLeft = new System.Windows.Controls.Image();
            SlideLeft.Width = SLIDE_LEFT_WIDTH;
            SlideLeft.Height = SLIDE_HEIGHT;
            SlideLeft.Source = new BitmapImage(new Uri(ImagePath, UriKind.Relative));
            SlideCanvas.Children.Add(SlideLeft);
            Canvas.SetLeft(SlideLeft, 0);
            Canvas.SetTop(SlideLeft, 0);

            ImagePath = IMAGE_PATH + SLIDE_REPEAT;
            SlideRepeat = new System.Windows.Controls.Image();
            SlideRepeat.Width = SLIDE_REPEAT_WIDTH;
            SlideRepeat.Height = SLIDE_HEIGHT;
            SlideRepeat.Source = new BitmapImage(new Uri(ImagePath, UriKind.Relative));
            // A one-pixel image stretched to the fill width, so the fill strip can take any
            // length.
            SlideRepeat.Stretch = Stretch.Fill;
            SlideCanvas.Children.Add(SlideRepeat);
            // Placed one pixel inside the fixed left piece so no gap shows between the two images.
            Canvas.SetLeft(SlideRepeat, SLIDE_LEFT_WIDTH - 1);
            Canvas.SetTop(SlideRepeat, 0);

            BrightnessCanvas.Children.Add(SlideCanvas);
            Canvas.SetLeft(SlideCanvas, 0);
            Canvas.SetTop(SlideCanvas, 0);
            //add slides' button
            ImagePath = IMAGE_PATH + "button.png";
            ButtonBitmap = new BitmapImage(new Uri(ImagePath, UriKind.Relative));
            ImagePath = IMAGE_PATH + "button_hover.png";
            ButtonHoverBitmap = new BitmapImage(new Uri(ImagePath, UriKind.Relative));
            SlideButton = new System.Windows.Controls.Image();
            SlideButton.Width = SLIDE_BUTTON_WIDTH;
            SlideButton.Height = SLIDE_BUTTON_HEIGHT;
            SlideButton.Source = ButtonBitmap;
            BrightnessCanvas.Children.Add(SlideButton);
            // For example, with 11 levels and index 5 the left edge is SCROLL_RANGE_LEFT + 5 /
            // 10.0 * SCROLL_RANGE, the midpoint of the range; the double cast keeps 5 / 10 from
            // truncating to 0.
            SlideButtonPosX = SCROLL_RANGE_LEFT + BrightnessCurrentIndex / (double)(BrightnessLevels - 1) * SCROLL_RANGE;
            // The fill strip runs from the range start to the button, so it is 0 wide at index 0.
            SlideRepeat.Width = SlideButtonPosX - SCROLL_RANGE_LEFT;
            Canvas.SetLeft(SlideButton, SlideButtonPosX);
            // Centers the button vertically on the track line, moved 6 pixels down to line up with
            // the background image.
            Canvas.SetTop(SlideButton, SCROLL_TRACK_TOP - SLIDE_BUTTON_HEIGHT / 2.0 + 6);
            if (IsBrightnessAvailable)
            {
                SlideButton.MouseEnter += SlideButton_MouseEnter;
                SlideButton.MouseLeave += SlideButton_MouseLeave;
                SlideButton.MouseMove += SlideButton_MouseMove;
                SlideButton.MouseLeftButtonDown += SlideButton_MouseLeftButtonDown;
                SlideButton.MouseLeftButtonUp += SlideButton_MouseLeftButtonUp;
            }
            //add bubble
            BubbleCanvas = new System.Windows.Controls.Canvas();
            BubbleCanvas.Width = BUBBLE_WIDTH;
            BubbleCanvas.Height = BUBBLE_HEIGHT;
            ImagePath = IMAGE_PATH + "bubble.png";
            Bubble = new System.Windows.Controls.Image();
            Bubble.Width = BUBBLE_WIDTH;
            Bubble.Height = BUBBLE_HEIGHT;
            Bubble.Source = new BitmapImage(new Uri(ImagePath, UriKind.Relative));
            BubbleCanvas.Children.Add(Bubble);
            Canvas.SetLeft(Bubble, 0);
            Canvas.SetTop(Bubble, 0);
            BubbleText = new TextBlock();
            BubbleLabel = new Label();
            BubbleText.FontSize = 20;
            BubbleText.Foreground = Brushes.GhostWhite;
            BubbleText.FontFamily = new FontFamily("Segoe UI");
            BubbleText.TextAlignment = TextAlignment.Center;
            BubbleText.Text = BrightnessCurrentIndex.ToString();
            BubbleLabel.Content = BubbleText;
            BubbleCanvas.Children.Add(BubbleLabel);
            // The same two-way label offset is repeated after every index change in this class.
            if (BrightnessCurrentIndex >= 10)
            {
                Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_1);
            }
            else if (BrightnessCurrentIndex >= 0)
            {
                Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_2);
            }
            BrightnessCanvas.Children.Add(BubbleCanvas);
            // Centers the 70-pixel bubble over the button by shifting it left by half the width
            // difference.
            Canvas.SetLeft(BubbleCanvas, SlideButtonPosX - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2.0);
            Canvas.SetTop(BubbleCanvas, SCROLL_TRACK_TOP - SLIDE_BUTTON_HEIGHT / 2.0- BUBBLE_HEIGHT+15);

            //title
            BarTitleTextBlock = new TextBlock();
            BarTitleLabel = new Label();
            BarTitleTextBlock.FontSize = 30;
            BarTitleTextBlock.Foreground = Brushes.GhostWhite;
            BarTitleTextBlock.FontFamily = new FontFamily("Segoe UI");
            BarTitleTextBlock.TextAlignment = TextAlignment.Center;
            // Application.Current.Properties must hold "TITLE_BRIGHTNESS" before construction; a
            // missing key gives null, and the ToString call throws.
            BarTitleTextBlock.Text = Application.Current.Properties["TITLE_BRIGHTNESS"].ToString();
            BarTitleLabel.Content = BarTitleTextBlock;
            BrightnessCanvas.Children.Add(BarTitleLabel);
            Canvas.SetLeft(BarTitleLabel, 20);
            Canvas.SetBottom(BarTitleLabel, -20);

            // Only the outer canvas becomes the control's content; every other element hangs from
            // it.
            Content = BrightnessCanvas;
        }

        /// <summary>
        /// Releases the native brightness resources when the panel quits.
        /// </summary>
        public override void OnQuit()
        {
            BrightnessControlFree();
        }

        public override void OnUpdate()
        {
            // Polling is skipped during a drag; otherwise the next poll could move the button away
            // from the cursor.
            if (!IsDragging)
            {
                int currentindex = BrightnessCurrentIndex;
                // The caller starts at the shown index. If the WMI read fails, the value stays and
                // the bar does not move.
                GetBrightnessIndexWMI(ref currentindex);
                // Controls are moved only on a change, so a steady level costs one WMI query per
                // update and no layout work.
                if (currentindex != BrightnessCurrentIndex)
                {
                    BrightnessCurrentIndex = currentindex;

                    BubbleText.Text = BrightnessCurrentIndex.ToString();
                    double slide_button_left = SCROLL_RANGE_LEFT + BrightnessCurrentIndex / (double)(BrightnessLevels - 1) * SCROLL_RANGE;
                    SlideRepeat.Width = slide_button_left - SCROLL_RANGE_LEFT;
                    Canvas.SetLeft(SlideButton, slide_button_left);
                    if (BrightnessCurrentIndex >= 10)
                    {
                        Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_1);
                    }
                    else if (currentindex >= 0)
                    {
                        Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_2);
                    }
                    Canvas.SetLeft(BubbleCanvas, slide_button_left - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2.0);
                }
            }
        }

        // scroll operation
        private void BrightnessCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (BarFocus)
            {
                if (!IsDragging)
                {
                    // Taken relative to the outer canvas so it can be compared with the track
                    // constants directly.
                    Point pt = e.GetPosition(BrightnessCanvas);
                    if (pt.Y >= SCROLL_TRACK_TOP && pt.Y <= SCROLL_TRACK_BOTTOM && pt.X >= SCROLL_TRACK_LEFT && pt.X <= SCROLL_TRACK_RIGHT)
                    {
                        // Centers the button on the click point, then clamps it into the scroll
                        // range.
                        double btn_new_left = pt.X - SLIDE_BUTTON_WIDTH / 2.0;
                        if (btn_new_left < SCROLL_RANGE_LEFT)
                            btn_new_left = SCROLL_RANGE_LEFT;
                        if (btn_new_left > SCROLL_RANGE_RIGHT)
                            btn_new_left = SCROLL_RANGE_RIGHT;
                        // The index is truncated, not rounded: with 11 levels, a left edge at 55
                        // percent of the range gives (int)(0.55 * 10) = 5.
                        int index = (int)((btn_new_left - SCROLL_RANGE_LEFT) / SCROLL_RANGE * (BrightnessLevels - 1));

                        BrightnessCurrentIndex = index;
                        BubbleText.Text = BrightnessCurrentIndex.ToString();
                        if (BrightnessCurrentIndex >= 10)
                        {
                            Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_1);
                        }
                        else if (BrightnessCurrentIndex >= 0)
                        {
                            Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_2);
                        }
                        SlideRepeat.Width = btn_new_left - SCROLL_RANGE_LEFT;
                        Canvas.SetLeft(SlideButton, btn_new_left);
                        Canvas.SetLeft(BubbleCanvas, btn_new_left - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2.0);
                        // The WMI write happens after the controls move; if it fails, the slider
                        // still shows the new index until OnUpdate reads a different value.
                        SetBrightnessWMI(BrightnessLevel[index]);
                    }
                }
            }
        }

        // slide button operation
        private void SlideButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (BarFocus)
            {
                // The sender is the slide button itself, so the hover image is swapped on that
                // element.
                Image btn = sender as Image;
                this.Cursor = System.Windows.Input.Cursors.Hand;
                btn.Source = ButtonHoverBitmap;
            }
        }

        private void SlideButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (BarFocus)
            {
                Image btn = sender as Image;
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                btn.Source = ButtonBitmap;
            }
        }

        private void SlideButton_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (BarFocus)
            {
                if (IsDragging)
                {
                    Image btn = sender as Image;
                    Point pt = e.GetPosition(BrightnessCanvas);
                    // The new edge is the start edge plus the cursor's movement since the press,
                    // so the grab point under the cursor stays fixed.
                    double btn_new_left = PtButtonStart.X + pt.X - PtMouseStart.X;
                    if (btn_new_left < SCROLL_RANGE_LEFT)
                        btn_new_left = SCROLL_RANGE_LEFT;
                    if (btn_new_left > SCROLL_RANGE_RIGHT)
                        btn_new_left = SCROLL_RANGE_RIGHT;
                    Canvas.SetLeft(btn, btn_new_left);
                    // Same truncating mapping as a track click, so dragging and clicking agree on
                    // which index a given edge gives.
                    int index = (int)((btn_new_left - SCROLL_RANGE_LEFT) / SCROLL_RANGE * (BrightnessLevels - 1));
                     
                    BrightnessCurrentIndex = index;
                    BubbleText.Text = BrightnessCurrentIndex.ToString();
                    if (BrightnessCurrentIndex >= 10)
                    {
                        Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_1);
                    }
                    else if (BrightnessCurrentIndex >= 0)
                    {
                        Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_2);
                    }
                    SlideRepeat.Width = btn_new_left - SCROLL_RANGE_LEFT;
                    Canvas.SetLeft(btn, btn_new_left);
                    Canvas.SetLeft(BubbleCanvas, btn_new_left - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2.0);
                    // Every mouse move during a drag issues a WMI write, even when the index has
                    // not changed.
                    SetBrightnessWMI(BrightnessLevel[index]);
                }
            }
        }

        private void SlideButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (BarFocus)
            {
                FrameworkElement btn = sender as FrameworkElement;
                ((SystemPanel.Window1)Application.Current.MainWindow).FadeOutForBrightness();
                PtMouseStart = e.GetPosition(BrightnessCanvas);
                PtButtonStart = new Point(Canvas.GetLeft(btn), Canvas.GetTop(btn));
                IsDragging = true;
                // Capturing the mouse keeps MouseMove and the release going to the button when the
                // cursor leaves it during a fast drag.
                btn.CaptureMouse();
            }
        }
        private void SlideButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (BarFocus)
            {
                Image btn = sender as Image;
                IsDragging = false;
                // Releasing capture hands mouse input back to other elements; IsDragging is
                // cleared first so the next OnUpdate can poll again.
                btn.ReleaseMouseCapture();
                ((SystemPanel.Window1)Application.Current.MainWindow).FadeInForBrightness();
            }
        }
        
    #endregion

        #region auto hop
        /// <summary>
        /// Moves the button one hop of HopDirection * SCROLL_HOP_LENGTH, clamps it, and applies the
        /// resulting index the same way the mouse handlers do, including the WMI write.
        /// </summary>
        private void TimeTick(object sender, EventArgs e)
        {
            double btn_new_left = Canvas.GetLeft(SlideButton);
            btn_new_left += HopDirection * SCROLL_HOP_LENGTH;
            if (btn_new_left < SCROLL_RANGE_LEFT)
                btn_new_left = SCROLL_RANGE_LEFT;
            if (btn_new_left > SCROLL_RANGE_RIGHT)
                btn_new_left = SCROLL_RANGE_RIGHT;
            int index = (int)((btn_new_left - SCROLL_RANGE_LEFT) / SCROLL_RANGE * (BrightnessLevels - 1));

            BrightnessCurrentIndex = index;
            BubbleText.Text = BrightnessCurrentIndex.ToString();
            if (BrightnessCurrentIndex >= 10)
            {
                Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_1);
            }
            else if (BrightnessCurrentIndex >= 0)
            {
                Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_2);
            }
            SlideRepeat.Width = btn_new_left - SCROLL_RANGE_LEFT;
            Canvas.SetLeft(SlideButton, btn_new_left);
            Canvas.SetLeft(BubbleCanvas, btn_new_left - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2.0);
            SetBrightnessWMI(BrightnessLevel[index]);
            // Stepping stops once the button's left edge reaches the point that would center it on
            // the saved mouse X, checked from the side given by MoveLeft; the handler then
            // unsubscribes itself from the timer.
            if ((MoveLeft == true && (btn_new_left <= MousePositionWhenHop - SLIDE_BUTTON_WIDTH / 2.0)) || (MoveLeft == false && (btn_new_left >= MousePositionWhenHop - SLIDE_BUTTON_WIDTH / 2.0)))
            {
                HopTimer.Tick -= TimeTick;
            }
        }
        #endregion
        #region WMI API
        //set up brightness used by WMI
        private static void SetBrightnessWMI(byte targetBrightness)
        {
            // Writes to the first WmiMonitorBrightnessMethods instance only; any failure, such as
            // a missing class or no supporting monitor, is swallowed, so the slider moves without
            // changing the hardware.
            try
            {
                //get monitor brightness methods WMI Class
                ManagementScope ms = new ManagementScope("root\\WMI");
                SelectQuery sq = new SelectQuery("WmiMonitorBrightnessMethods");
                ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, sq);
                ManagementObjectCollection moc = mos.Get();
                foreach (ManagementObject mo in moc)
                {
                    // WmiSetBrightness takes a timeout in seconds and the brightness value; the
                    // value comes from BrightnessLevel, so it is always one of the monitor's own
                    // levels.
                    mo.InvokeMethod("WmiSetBrightness", new object[] { 1, targetBrightness });
                    break;
                }
                mos.Dispose();
                moc.Dispose();
            }
            catch (Exception)
            {
                //does nothing
            }
        }
        //get brightness range
        private static void GetBrightnessRange()
        {
             // Reads the first WmiMonitorBrightness instance into the static level table and
             // reverse map, then turns its CurrentBrightness into an index. If no instance exists,
             // the loop does not run and the fields keep their earlier values.
             try
            {
                // get monitor brightness WMI Class
                 ManagementScope ms = new ManagementScope("root\\WMI");
                 SelectQuery sq = new SelectQuery("WmiMonitorBrightness");
                 ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, sq);
                 ManagementObjectCollection moc = mos.Get();
                 foreach (ManagementObject mo in moc)
                 {
                     BrightnessLevels = (UInt32)(mo.GetPropertyValue("levels"));
                     BrightnessLevel = (byte[])(mo.GetPropertyValue("level"));
                     BrightnessValueAndIndex = new Dictionary<byte, int>();
                     for (int i = 0; i < BrightnessLevel.Length; i++)
                     {
                         BrightnessValueAndIndex.Add(BrightnessLevel[i], i);
                     }
                     BrightnessCurrentValue = (byte)(mo.GetPropertyValue("CurrentBrightness"));
                     // A current value that is not in the level list makes this lookup throw,
                     // which is handled below like an unreadable monitor.
                     BrightnessCurrentIndex = BrightnessValueAndIndex[BrightnessCurrentValue];
                     break;
                 }
                 mos.Dispose();
                 moc.Dispose();

            }
            catch(Exception)
             {
                 // Any failure marks brightness unavailable and resets the current value and index
                 // to 0, so the slider is drawn at the left end.
                 IsBrightnessAvailable = false;
                 BrightnessCurrentValue = 0;
                 BrightnessCurrentIndex = 0;
             }
        }

        //get brightness value
        private static void GetBrightnessIndexWMI(ref int currentIndex)
        {
            // Updates the caller's index only when a reading succeeds and its value is in the
            // reverse map; a failed query or an unknown value leaves the caller's value as it was.
            try
            {
                // get monitor brightness WMI Class
                ManagementScope ms = new ManagementScope("root\\WMI");
                SelectQuery sq = new SelectQuery("WmiMonitorBrightness");
                ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, sq);
                ManagementObjectCollection moc = mos.Get();
                foreach (ManagementObject mo in moc)
                {
                    byte current = (byte)(mo.GetPropertyValue("CurrentBrightness"));
                    // Throws when the range read failed earlier and the map is null, and the
                    // exception is caught below, so polling on an unavailable monitor changes
                    // nothing.
                    currentIndex = BrightnessValueAndIndex[current];
                    break;
                }
                mos.Dispose();
                moc.Dispose();

            }
            catch(Exception)
             {
                 //does nothing
             }
        }

        /// <summary>
        /// Steps through the first 15 levels 300 ms apart, and for each level where result differs
        /// from i it logs a message with Writefile and increments Error_num. BrightnessLevel must
        /// hold at least 15 entries, or the indexing throws.
        /// </summary>
        public override void OnTestDll()
        {
            for (int i = 0; i < 15; i++)
            {
                SetBrightnessWMI(BrightnessLevel[i]);
                System.Threading.Thread.Sleep(300);
                int result = 0;
                if (result != i) 
                {
                    string error = string.Format("BrightnessControl SetBrightness wrong {0} != {1}",i,result);
                    Writefile(error);
                    Error_num++;
                }
            }
        }
        #endregion
    }
}
