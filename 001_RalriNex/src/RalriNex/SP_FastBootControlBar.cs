/*
 * Shows the last Fast Boot startup time and a button that launches the Fast Boot program. The
 * constructor reads the install path and boot time from the registry once. On 64-bit systems it
 * uses native calls with file-system redirection turned off; otherwise it uses the managed
 * registry API. A static flag records whether a usable time exists. It then builds a background,
 * the button, a skewed mm:ss readout with a speech-bubble caption when the flag allows, and a
 * title. Focus changes from the base class show or hide the caption and title, and a click on the
 * focused button starts the program and asks the main window to quit.
 */
using System;
using System.IO;
using System.Windows;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RalriNex;

namespace RalriNex
{
    /// <summary>
    /// Relies on the base's BAR_WIDTH and BAR_HEIGHT, BarFocus and title fields, and overrides
    /// FocusChanged and OnQuit.
    /// </summary>
    public class SP_FastBootControlBar : SystemPanelBar
    {
        #region Variable
        // Image path setting
        private static readonly string IMAGE_PATH = "./images/FastBoot/";
        /// <summary>
        /// Each file name is joined to IMAGE_PATH and loaded as a relative URI.
        /// </summary>
        private static readonly string BACKGROUND = "Base_FastBoot.png";
        private static readonly string FAST_BOOT_BUTTON_UP = "button_up.png";
        private static readonly string FAST_BOOT_BUTTON_DOWN = "button_down.png";

        private static readonly string BUBBLE_LEFT = "bubble_left.png";
        private static readonly string BUBBLE_MIDDLE = "bubble_middle.png";
        private static readonly string BUBBLE_RIGHT = "bubble_right.png";
        private static readonly string BUBBLE_REPEAT = "bubble_repeat.png";
		
        /// <summary>
        /// Pixel sizes of the bubble slices. The left, middle and right pieces keep fixed widths
        /// while the two repeat pieces are stretched to the caption width; all are 53 high.
        /// </summary>
        private static readonly double BUBBLE_LEFT_WIDTH = 14;
        private static readonly double BUBBLE_LEFT_HEIGHT = 53;
        private static readonly double BUBBLE_RIGHT_WIDTH = 20;
        private static readonly double BUBBLE_RIGHT_HEIGHT = 53;
        private static readonly double BUBBLE_MIDDLE_WIDTH = 31;
        private static readonly double BUBBLE_MIDDLE_HEIGHT = 53;
        private static readonly double BUBBLE_REPEAT_WIDTH = 1;
        private static readonly double BUBBLE_REPEAT_HEIGHT = 53;

        /// <summary>
        /// Canvas position of the button's top-left corner within the 803 by 172 bar.
        /// </summary>
        private static readonly double BUTTON_X = 541;
        private static readonly double BUTTON_Y = 94;

        /// <summary>
        /// TEXT_X is where the colon of the readout sits. Digits are spaced TEXT_UNIT apart on
        /// either side of it, and the bubble is placed relative to it.
        /// </summary>
        private static readonly double TEXT_X = 350;
        private static readonly double TEXT_Y = 85;
        private static readonly double TEXT_UNIT = 45;

        /// <summary>
        /// Static, so the values read by the first instance persist for the process. FastBootPath
        /// stays null when no Path value is read, and CurrentBootTime holds whole seconds as text
        /// with any fraction cut off.
        /// </summary>
        private static String FastBootPath = null;
        private static String CurrentBootTime = null;
        private Canvas FastBootCanvas;
        private Canvas BubbleCanvas;// BubbleCanvas in the FastBootCanvas
        private Image BackgroundBar;
        private Image FastBootButton;

        private Image BubbleLeft;
        private Image BubbleRight;
        private Image BubbleMiddle;
        private Image BubbleRepeatL;// The image repeat left to BubbleMiddle
        private Image BubbleRepeatR;// The image repeat right to BubbleMiddle

        /// <summary>
        /// One entry per readout character, filled by AddText left to right: two minute digits, the
        /// colon, then two second digits.
        /// </summary>
        private List<TextBlock> FastBootTimeText = new List<TextBlock>();
        private List<Label> FastBootTimeLabel = new List<Label>();

        // Button image bitmap
        private BitmapImage FastBootBtnUpBitmap;
        private BitmapImage FastBootBtnDownBitmap;

        TextBlock BubbleText;
        Label BubbleLabel;

        /// <summary>
        /// Static and only ever lowered to false in this class, so once any instance finds no
        /// usable time, later instances also skip the readout and bubble.
        /// </summary>
        private static bool IsBootTimeAvailable = true;
        #endregion

        /// <summary>
        /// Turns off WOW64 file-system redirection for the calling thread and stores the prior
        /// state in the ref argument for the matching revert call.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        /// <summary>
        /// These native registry calls are used on 64-bit systems so the access mask can ask for
        /// the 64-bit registry view.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode )]
        public static extern UInt32 RegOpenKeyEx(
            UIntPtr hKey,
            string lpSubKey,
            UInt32 ulOptions,
            int samDesired,
            out UIntPtr phkResult
        );

        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern UInt32 RegQueryValueEx(
            UIntPtr hKey,
            string lpValueName,
            UInt32 lpReserved,
            ref UInt32 lpType,
            StringBuilder lpData,
            ref UInt32 lpcbData
        );

        [DllImport("Advapi32.dll")]
        public static extern UInt32 RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// Called by the base BarFocus setter when focus flips. BubbleCanvas is built only when the
        /// boot time was available, so the flag check keeps the toggle off a canvas that does not
        /// exist.
        /// </summary>
        public override void FocusChanged()
        {
            if (BarFocus)
            {
                if (IsBootTimeAvailable)
                {
                    BubbleCanvas.Visibility = Visibility.Visible;
                }
                BarTitleLabel.Visibility = Visibility.Visible;
            }
            else
            {
                if (IsBootTimeAvailable)
                {
                    BubbleCanvas.Visibility = Visibility.Hidden;
                }
                BarTitleLabel.Visibility = Visibility.Hidden;
            }
        }

        #region Constructor
        public SP_FastBootControlBar()
        {
            Init();
        }

        #endregion

        #region Function
        /// <summary>
        /// Runs once from the constructor: registry read first, then the visual tree, with Content
        /// set last. A boot time counts as usable only when it parses to more than 0 and at most
        /// 3599 seconds, keeping minutes to two digits. Any failure here clears IsBootTimeAvailable
        /// instead of failing construction.
        /// </summary>
        private void Init()
        {
            SystemPanelBarName = "FastBootControlBar";
            // Get Fastboot install path
            try
            {
                // The unboxing cast throws if the application property is missing, and the outer
                // catch then marks the time unavailable.
                if ((bool)System.Windows.Application.Current.Properties["64Bit"])
                {
                    try
                    {
                        IntPtr OldValue = IntPtr.Zero;
                        // Redirection is switched off before the registry calls and restored
                        // further down with the saved OldValue.
                        Wow64DisableWow64FsRedirection(ref OldValue);

                        UIntPtr phkResult = UIntPtr.Zero;
                        // Combines KEY_QUERY_VALUE (1) and KEY_WOW64_64KEY (256): read-only access
                        // to the 64-bit view of the key.
                        Int32 ACCESS_KEY = (1) | (256);
                        UInt32 rc;
                        // 0x80000002 is the predefined HKEY_LOCAL_MACHINE handle. A return of 0
                        // means the key opened and phkResult must be closed.
                        rc = RegOpenKeyEx((UIntPtr)(0x80000002), "SOFTWARE\\BRIVERIA\\Fast Boot", 0, ACCESS_KEY, out phkResult);
                        // If the key cannot be opened, there is no startup time to show.
                        if (rc == 0)
                        {
                            // LEN is in bytes and is overwritten with the actual data size, so it
                            // is reset to 1024 before the second query. The 1024-character buffer
                            // holds twice that many bytes.
                            UInt32 LEN = 1024;
                            StringBuilder Name = new StringBuilder(1024);
                            UInt32 i = 0;
                            // The returned type in i is not checked, so the value is read as text
                            // whatever its registry type.
                            rc = RegQueryValueEx(phkResult, "Path", 0, ref i, Name, ref LEN);

                            if (rc == 0)
                                FastBootPath = Name.ToString();

                            // Read "Last BootTime"
                            LEN = 1024;
                            Name = new StringBuilder(1024);
                            i = 0;
                            rc = RegQueryValueEx(phkResult, "CurrentBootTime", 0, ref i, Name, ref LEN);
                            if (rc == 0)
                            {
                                String bootTimeValue = Name.ToString();
                                // Cuts any fractional part: "95.37" becomes "95", while "95" is
                                // kept as is.
                                int index = bootTimeValue.IndexOf('.');
                                if (index < 0)
                                    CurrentBootTime = bootTimeValue;
                                else
                                    CurrentBootTime = bootTimeValue.Substring(0, index);
                                // Rejects empty text, zero and anything above 3599 seconds.
                                // double.Parse throws on non-numeric text, which the catch turns
                                // into IsBootTimeAvailable = false.
                                if (string.IsNullOrEmpty(CurrentBootTime) || (double.Parse(CurrentBootTime).Equals(0) || double.Parse(CurrentBootTime) > 3599))
                                {
                                    IsBootTimeAvailable = false;
                                }
                            }
                            else
                            {
                                IsBootTimeAvailable = false;
                            }
                            RegCloseKey(phkResult);
                        }
                        else
                            IsBootTimeAvailable = false;
                        // Restores the redirection state saved in OldValue.
                        Wow64RevertWow64FsRedirection(OldValue);
                    }
                    catch (Exception)
                    {
                        IsBootTimeAvailable = false;
                    }
                }
                else
                {
                    RegistryKey key;
                    // The 32-bit branch reads the same key through the managed API. A missing key
                    // leaves no startup time to show.
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\BRIVERIA\\Fast Boot");

                    if (key != null)
                    {
                        // The cast to String throws if a value is not a string, and the outer
                        // catch then clears the flag.
                        if (key.GetValue("Path") != null)
                            FastBootPath = (String)key.GetValue("Path");
                        if (key.GetValue("CurrentBootTime") != null)
                        {
                            String bootTimeValue = (String)key.GetValue("CurrentBootTime");
                            int index = bootTimeValue.IndexOf('.');
                            if (index < 0)
                                CurrentBootTime = bootTimeValue;
                            else
                                CurrentBootTime = bootTimeValue.Substring(0, index);
                            if (string.IsNullOrEmpty(CurrentBootTime) || (double.Parse(CurrentBootTime).Equals(0) || double.Parse(CurrentBootTime) > 3599))
                            {
                                IsBootTimeAvailable = false;
                            }
                        }
                        else
                        {
                            IsBootTimeAvailable = false;
                        }
                        key.Close();
                    }
                    else
                        IsBootTimeAvailable = false;
                }
            }
            catch (Exception)
            {
                IsBootTimeAvailable = false;
            }

            // Root canvas sized to the bar. Every visual is added here, and the canvas becomes
            // Content at the end.
            FastBootCanvas = new Canvas();
            FastBootCanvas.Width = BAR_WIDTH;
            FastBootCanvas.Height = BAR_HEIGHT;

            // Add background bar
            String path = IMAGE_PATH + BACKGROUND;
            BackgroundBar = new Image();
            BackgroundBar.Width = BAR_WIDTH;
            BackgroundBar.Height = BAR_HEIGHT;
            BackgroundBar.Source =
                new BitmapImage(new System.Uri(path, System.UriKind.Relative));
            FastBootCanvas.Children.Add(BackgroundBar);
            Canvas.SetLeft(BackgroundBar, 0);
            Canvas.SetTop(BackgroundBar, 0);

            // Add fast boot button
            path = IMAGE_PATH + FAST_BOOT_BUTTON_UP;
            // Both button bitmaps are created once, so the mouse handlers only swap Source between
            // them.
            FastBootBtnUpBitmap = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
            path = IMAGE_PATH + FAST_BOOT_BUTTON_DOWN;
            FastBootBtnDownBitmap = new BitmapImage(new System.Uri(path, System.UriKind.Relative));

            FastBootButton = new Image();
            FastBootButton.Width = 210;
            FastBootButton.Height = 41;

            FastBootButton.Source = FastBootBtnUpBitmap;
            FastBootButton.Cursor = Cursors.Hand;

            // Both handlers ignore clicks unless BarFocus is true.
            FastBootButton.MouseLeftButtonDown += FastBootButton_MouseLeftButtonDown;
            FastBootButton.MouseLeftButtonUp += FastBootButton_MouseLeftButtonUp;
            Canvas.SetLeft(FastBootButton, BUTTON_X);
            Canvas.SetTop(FastBootButton, BUTTON_Y);
            FastBootCanvas.Children.Add(FastBootButton);

            if (IsBootTimeAvailable)
            {
                // Add 4 text
                try
                {
                    // Converts whole seconds to minutes and seconds: 95 gives minute 1 and second
                    // 35, shown as 01:35. The 3599 cap keeps minute at 59 or less.
                    double bootTime = double.Parse(CurrentBootTime);
                    int minute = (int)bootTime / 60;
                    int second = (int)bootTime % 60;
                    AddText(minute, second);
                }
                catch (Exception err)
                {
                    // A failure here only reports the error; the bubble below is still built.
                    MessageBox.Show("Exception on Add CurrentBootTime on FastBootBar" + err, "ControlDeck Exception");
                }


                // For bubble
                BubbleCanvas = new Canvas();
                // Canvas draws children outside its bounds by default, so the slices and caption
                // still appear despite the zero size.
                BubbleCanvas.Width = 0;
                BubbleCanvas.Height = 0;

                BubbleText = new TextBlock();
                BubbleLabel = new Label();
                BubbleText.FontSize = 20;
                BubbleText.Foreground = Brushes.GhostWhite;
                BubbleText.FontFamily = new FontFamily("Segoe UI");
                BubbleText.TextAlignment = TextAlignment.Center;
                // The caption comes from the application-wide property bag, so its width is only
                // known at run time and is measured below.
                BubbleText.Text = System.Windows.Application.Current.Properties["BUBBLE_CURRENTBOOTTIME"].ToString();
                BubbleLabel.Content = BubbleText;

                // Measures the caption with GDI+ on the screen's device context (window handle
                // zero) at the same 20-pixel size, so the bubble can be stretched to fit.
                System.Drawing.Graphics tempG = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
                System.Drawing.Font tempFont = new System.Drawing.Font("Segoe UI", (float)BubbleText.FontSize, System.Drawing.GraphicsUnit.Pixel);
                double tempWidth = tempG.MeasureString(BubbleText.Text, tempFont).Width;
                tempFont.Dispose();
                tempG.Dispose();
                // Each repeat slice gets half of what the text needs beyond the fixed middle
                // slice: a 151-pixel caption gives (151 - 31) / 2 = 60 per side.
                double appendWidth = (tempWidth - BUBBLE_MIDDLE_WIDTH) / 2;

                path = IMAGE_PATH + BUBBLE_LEFT;
                BubbleLeft = new Image();
                BubbleLeft.Width = BUBBLE_LEFT_WIDTH;
                BubbleLeft.Height = BUBBLE_LEFT_HEIGHT;
                BubbleLeft.Source = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
                BubbleCanvas.Children.Add(BubbleLeft);

                path = IMAGE_PATH + BUBBLE_REPEAT;
                BubbleRepeatL = new Image();
                BubbleRepeatL.Width = appendWidth;
                BubbleRepeatL.Height = BUBBLE_REPEAT_HEIGHT;
                BubbleRepeatL.Source = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
                // Stretch.Fill lets the 1-pixel repeat image cover the computed width.
                BubbleRepeatL.Stretch = Stretch.Fill;
                BubbleCanvas.Children.Add(BubbleRepeatL);

                path = IMAGE_PATH + BUBBLE_MIDDLE;
                BubbleMiddle = new Image();
                BubbleMiddle.Width = BUBBLE_MIDDLE_WIDTH;
                BubbleMiddle.Height = BUBBLE_MIDDLE_HEIGHT;
                BubbleMiddle.Source = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
                BubbleCanvas.Children.Add(BubbleMiddle);

                path = IMAGE_PATH + BUBBLE_REPEAT;
                BubbleRepeatR = new Image();
                BubbleRepeatR.Width = BUBBLE_REPEAT_WIDTH * appendWidth;
                BubbleRepeatR.Height = BUBBLE_REPEAT_HEIGHT;
                BubbleRepeatR.Source = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
                BubbleRepeatR.Stretch = Stretch.Fill;
                BubbleCanvas.Children.Add(BubbleRepeatR);

                path = IMAGE_PATH + BUBBLE_RIGHT;
                BubbleRight = new Image();
                BubbleRight.Width = BUBBLE_RIGHT_WIDTH;
                BubbleRight.Height = BUBBLE_RIGHT_HEIGHT;
                BubbleRight.Source = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
                BubbleCanvas.Children.Add(BubbleRight);

                Canvas.SetLeft(BubbleLeft, 0);
                Canvas.SetTop(BubbleLeft, 0);

                // Each piece starts half a pixel before the previous one ends, so adjacent slices
                // overlap. With appendWidth 60 the slices start at 0, 13.5, 73, 103.5 and 163.
                Canvas.SetLeft(BubbleRepeatL, BUBBLE_LEFT_WIDTH - 0.5);
                Canvas.SetTop(BubbleRepeatL, 0);

                Canvas.SetLeft(BubbleMiddle, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * appendWidth - 1);
                Canvas.SetTop(BubbleMiddle, 0);

                Canvas.SetLeft(BubbleRepeatR, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * appendWidth
                                              + BUBBLE_MIDDLE_WIDTH - 1.5);
                Canvas.SetTop(BubbleRepeatR, 0);

                Canvas.SetLeft(BubbleRight, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * appendWidth
                               + BUBBLE_MIDDLE_WIDTH + BUBBLE_REPEAT_WIDTH * appendWidth - 2);
                Canvas.SetTop(BubbleRight, 0);

                BubbleCanvas.Children.Add(BubbleLabel);
                // The caption label starts just inside the left slice.
                Canvas.SetLeft(BubbleLabel, BUBBLE_LEFT_WIDTH + 3);
                FastBootCanvas.Children.Add(BubbleCanvas);
                // Puts the middle slice's centre at TEXT_X + 7 for any appendWidth. With 60, the
                // canvas goes to 268.5 and the middle spans 341.5 to 372.5.
                Canvas.SetLeft(BubbleCanvas, TEXT_X - BUBBLE_MIDDLE_WIDTH / 2 - (appendWidth * BUBBLE_REPEAT_WIDTH) - BUBBLE_LEFT_WIDTH + 8);
                Canvas.SetTop(BubbleCanvas, 35);
            }
            
            //For BarTitle
            BarTitleTextBlock = new TextBlock();
            BarTitleLabel = new Label();
            BarTitleTextBlock.FontSize = 30;
            BarTitleTextBlock.Foreground = Brushes.GhostWhite;
            BarTitleTextBlock.FontFamily = new FontFamily("Segoe UI");
            BarTitleTextBlock.TextAlignment = TextAlignment.Center;
            BarTitleTextBlock.Text = "Fast Boot";
            BarTitleLabel.Content = BarTitleTextBlock;
            FastBootCanvas.Children.Add(BarTitleLabel);
            Canvas.SetLeft(BarTitleLabel, 20);
            // The negative bottom offset pushes the title partly below the canvas edge.
            Canvas.SetBottom(BarTitleLabel, -20);

            Content = FastBootCanvas;
        }
        #endregion

		/// <summary>
		/// Adds nothing to the base hook, which is empty.
		/// </summary>
		public override void OnQuit()
		{
			base.OnQuit();
		}

        // FastBootButton MouseLeftButtonDown
        private void FastBootButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Shows the pressed image and captures the mouse, so the up event reaches this button
            // even if the pointer leaves it first.
            if (BarFocus)
            {
                FastBootButton.Source = FastBootBtnDownBitmap;
                if (!FastBootButton.IsMouseCaptured)
                    FastBootButton.CaptureMouse();
            }
        }

        // FastBootButton_MouseLeftButtonUp
        private void FastBootButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Because of the capture taken on press, this runs on release even when the pointer is
            // no longer over the button.
            if (BarFocus)
            {
                FastBootButton.Source = FastBootBtnUpBitmap;

                // Disable the button when the process is runing
                FastBootButton.IsHitTestVisible = false;
                // Blocks input to the whole main window and sets IgnoreDeactive in the shared
                // application properties before the launch.
                Application.Current.MainWindow.IsHitTestVisible = false;
                Application.Current.Properties["IgnoreDeactive"] = true;

                // Run FastBoot
                try
                {
                    Process BootProcess = new Process();
                    // FastBootPath is null when no Path was read. Start then throws, the error is
                    // shown in a message box, and the quit below still runs.
                    BootProcess.StartInfo.FileName = FastBootPath;
                    BootProcess.Start();
                }
                catch (Exception err)
                {
                    MessageBox.Show("Exception on RunFastBoot" + err, "ControlDeck");
                }

                FastBootButton.IsHitTestVisible = false;
                if (FastBootButton.IsMouseCaptured)
                    FastBootButton.ReleaseMouseCapture();

                // The cast throws unless the main window is a SystemPanel.Window1.
                // QuitOnOtherToolsRun is called after every launch attempt, whether it worked or
                // not.
                SystemPanel.Window1 Win1 = (SystemPanel.Window1)Application.Current.MainWindow;
                Win1.QuitOnOtherToolsRun();
            }
        }

        // Add Text
        private void AddText(double minute, double second)
        {
            // Minute
            int[] number = new int[4];
            // Splits minute 1 and second 35 into the digits 0, 1, 3 and 5. Two digits per part
            // suffice because Init caps the time at 3599 seconds.
            number[0] = (int)minute / 10;
            number[1] = (int)minute % 10;
            number[2] = (int)second / 10;
            number[3] = (int)second % 10;

            double LeftMargin = TEXT_X;
            int NumberIndex = 0;
            // Five slots: 0 and 1 are minute digits, 2 is the colon, and 3 and 4 are second
            // digits. NumberIndex advances only on digits, so it runs 0 to 3.
            for (int i = 0; i < 5; i++)
            {
                TextBlock text = new TextBlock();
                Label Labeltext = new Label();
                text.FontSize = 40;
                text.Foreground = Brushes.GhostWhite;
                text.FontFamily = new FontFamily("Segoe UI");
                text.TextAlignment = TextAlignment.Center;

                if (i < 2)
                {
                    text.Text = number[NumberIndex].ToString();
                    NumberIndex++;

                    // Positions are measured from the colon at TEXT_X. Slots 0 to 4 land at 255,
                    // 300, 350, 395 and 440; minute digits get an extra 5-pixel nudge left, and
                    // the colon sits 5 pixels higher.
                    Canvas.SetLeft(Labeltext, LeftMargin + ((i - 2) * TEXT_UNIT) - 5);
                    Canvas.SetTop(Labeltext, TEXT_Y);
                }
                else
                {
                    if (i == 2)
                    {
                        text.Text = ":";

                        Canvas.SetLeft(Labeltext, LeftMargin + ((i - 2) * TEXT_UNIT));
                        Canvas.SetTop(Labeltext, TEXT_Y - 5);
                    }
                    else
                    {
                        text.Text = number[NumberIndex].ToString();
                        NumberIndex++;

                        Canvas.SetLeft(Labeltext, LeftMargin + ((i - 2) * TEXT_UNIT));
                        Canvas.SetTop(Labeltext, TEXT_Y);
                    }
                }

                // Skew
                SkewTransform TextSkew = new SkewTransform();
                // The skew grows with distance from the colon (-16, -8, 0, 8 and 16 degrees), so
                // the characters fan out around it.
                TextSkew.AngleX = (i - 2) * 8;
                TextSkew.AngleY = 0;
                TextSkew.CenterX = LeftMargin;
                TextSkew.CenterY = TEXT_Y;
                text.RenderTransform = TextSkew;

                Labeltext.Content = text;
                FastBootCanvas.Children.Add(Labeltext);
                // Keeps the TextBlocks and Labels in display order in the two lists.
                FastBootTimeText.Add(text);
                FastBootTimeLabel.Add(Labeltext);
            }
        }
    }
}
