/*
 * Builds a WPF bar with four clickable icons, one per power mode, and keeps them in step with a
 * native power-mode library imported from P4GControl.dll. The native calls number modes 1 to 4,
 * while ChosenMode, the button list and the title strings use 0 to 3. Reads therefore subtract
 * one, and the click handler adds one before SetPowerMode. Init loads the library, the bitmaps and
 * a hover bubble. OnUpdate and a successful click both un-highlight PreImage and highlight the new
 * mode's button, and OnQuit frees the library. The hover and click handlers act only while
 * BarFocus is true.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace RalriNex {
    public class SP_Power4GearControlBar : SystemPanelBar
    {
        #region init
        /// <summary>
        /// Values match the 1-based numbers the native calls use; the 0-based index used elsewhere
        /// is one less.
        /// </summary>
        private enum Power4GearMode
        {
            HighPerformance = 1,
            Entertainment = 2,
            QuietOffice = 3,
            BatterySaving = 4
        };
        /// <summary>
        /// Pairs per mode in mode order: for a 0-based mode, index 2 * mode is the normal icon and
        /// 2 * mode + 1 its highlighted form.
        /// </summary>
        private static string[] ImageNames = new string[8] {
            "high_normal.png",    "high_highlight.png"   ,
            "movie.png"      ,    "movie_highlight.png"  ,
            "document.png"   ,    "document_highlight.png"   ,
            "battery.png"    ,    "battery_highlight.png"  };
        private static readonly string IMAGE_PATH = "./images/P4G/";
        private static readonly string BRIVERIA_TOOL_ICON = "briveria_tool.png";

        private static readonly string BUBBLE_LEFT = "bubble_left.png";
        private static readonly string BUBBLE_MIDDLE = "bubble_middle.png";
        private static readonly string BUBBLE_RIGHT = "bubble_right.png";
        private static readonly string BUBBLE_REPEAT = "bubble_repeat.png";

        /// <summary>
        /// The button that currently shows its highlighted bitmap; null until a mode has been
        /// highlighted.
        /// </summary>
        private Image PreImage;

        private static readonly double ICON_WIDTH = 132;
        private static readonly double ICON_HEIGHT = 136;
        private static readonly double ICON_TOP_POS = 18;

        private static readonly double BUBBLE_LEFT_WIDTH = 14;
        private static readonly double BUBBLE_LEFT_HEIGHT = 53;
        private static readonly double BUBBLE_RIGHT_WIDTH = 20;
        private static readonly double BUBBLE_RIGHT_HEIGHT = 53;
        private static readonly double BUBBLE_MIDDLE_WIDTH = 31;
        private static readonly double BUBBLE_MIDDLE_HEIGHT = 53;
        private static readonly double BUBBLE_REPEAT_WIDTH = 1;
        private static readonly double BUBBLE_REPEAT_HEIGHT = 53;
        
        /// <summary>
        /// Indexed by the 0-based mode; the title appends these, and the bubble shows the second
        /// array.
        /// </summary>
        private static string[] PowerModeString = new string[4]{" (High Performance)"," (Entertainment Mode)"," (Quiet Office)"," (Battery Saving)"};
        private static string[] PowerModeStringForBubble = new string[4] { "High Performance", "Entertainment Mode", "Quiet Office", "Battery Saving" }; 

        private Canvas P4GCanvas;
        private Canvas BubbleCanvas;
        private Image BackgroundBar;
        private Image BubbleLeft;
        private Image BubbleRight;
        private Image BubbleMiddle;
        private Image BubbleRepeatL;
        private Image BubbleRepeatR;
        private TextBlock BubbleText;
        private Label BubbleLabel;
        /// <summary>
        /// Four buttons in mode order; a button's list index is its 0-based mode, found with
        /// IndexOf in the handlers.
        /// </summary>
        private List<Image> PowerModeButtonList = new List<Image>();
        private List<BitmapImage> PowerModeBitmapList = new List<BitmapImage>();
        /// <summary>
        /// Set when a left press lands on an icon while focused and consumed by the next release;
        /// the release then applies the mode of the icon it lands on.
        /// </summary>
        private bool IsClickOnPowerMode = false;
        /// <summary>
        /// Stays null when the registry key or value is missing or reading throws; it is passed to
        /// SetPowerMode as it stands.
        /// </summary>
        private string P4GCommunicatorPath = null;

        [DllImport("P4GControl.dll")]
        public static extern bool GetCurrPowerMode(ref int currentMode);
        [DllImport("P4GControl.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetPowerMode(int currentMode,[MarshalAs(UnmanagedType.LPWStr)]string p4gCommunicatorPath);
        [DllImport("P4GControl.dll")]
        public static extern void P4GControlInit();
        [DllImport("P4GControl.dll")]
        public static extern void P4GControlFree();
        #endregion

        /// <summary>
        /// Losing focus hides the hover bubble and the title; gaining focus shows only the title,
        /// and the bubble comes back on the next hover.
        /// </summary>
        public override void FocusChanged()
        {
            if (BarFocus)
            {
                BarTitleLabel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                BubbleCanvas.Visibility = System.Windows.Visibility.Hidden;
                BarTitleLabel.Visibility = System.Windows.Visibility.Hidden;
                
            }
        }

        public override void OnUpdate()
        {
            int currMode = 0;
            // A failed read leaves the shown mode as it is.
            if (!GetCurrPowerMode(ref currMode))
                return;
            // Native 1-based mode to 0-based index: a read of 3 becomes 2, Quiet Office, which
            // uses bitmaps 4 and 5.
            currMode--;
            // Nothing is redrawn while the native mode matches the highlighted one.
            if (currMode != ChosenMode)
            {
                // Un-highlights the previous button, if one is highlighted, before highlighting the
                // new one, so exactly one button stays highlighted.
                if (this.PreImage != null)
                    this.PreImage.Source = PowerModeBitmapList[2 * ChosenMode];
                PowerModeButtonList[currMode].Source = PowerModeBitmapList[2 * currMode + 1];
                this.PreImage = PowerModeButtonList[currMode];
                this.ChosenMode = currMode;
                this.BarTitleTextBlock.Text = "Power4Gear" + PowerModeString[ChosenMode];
            }
        }

        #region update
        /// <summary>
        /// 0-based index of the highlighted mode, or -1 when the first read in Init failed.
        /// </summary>
        private int ChosenMode = 0;
        #endregion
        public SP_Power4GearControlBar()
        {
            Init();          
        }

        private void Init()
        {
            this.SystemPanelBarName = "Power4GearControlBar";

            #region search installed path (from registry)
            try
            {
                // Registry errors are swallowed below, so a missing or unreadable key only leaves
                // the communicator path null.
                RegistryKey reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ControlDeck");

                if (reg != null)
                {
                    if (reg.GetValue("InstalledDir") != null)
                    {
                        // The directory is joined with no separator added, so InstalledDir must
                        // end with one for the path to name the file.
                        this.P4GCommunicatorPath = reg.GetValue("InstalledDir").ToString() + @"P4GCommunicator.exe";
                    }
                    reg.Close();
                }
            }
            catch (System.Exception e)
            {

            }
            #endregion

            try {                
                // A failed load of the native library, such as a missing DLL, raises a
                // SystemException: it is shown in a message box and Init carries on building the
                // bar.
                P4GControlInit();
                }
            catch (System.SystemException e){
                MessageBox.Show(e.ToString());
            }

            P4GCanvas = new Canvas();
            P4GCanvas.Width = BAR_WIDTH;
            P4GCanvas.Height = BAR_HEIGHT;

            string imageName = IMAGE_PATH + "Base_Power4Gear.png";
            #region background
            BackgroundBar = new Image();
            BackgroundBar.Width = BAR_WIDTH;
            BackgroundBar.Height = BAR_HEIGHT;
            #region set image in
            BackgroundBar.Source = new BitmapImage(new Uri(imageName, UriKind.Relative));
            #endregion
            P4GCanvas.Children.Add(BackgroundBar);
            Canvas.SetLeft(BackgroundBar, 0);
            Canvas.SetTop(BackgroundBar, 0);
            #endregion


            #region icon
            #region update image
            try {
                // ChosenMode is filled in place and decremented below; if the call fails or throws it
                // stays 0 and becomes -1, leaving no button highlighted, PreImage unset and no mode
                // in the title.
                GetCurrPowerMode(ref this.ChosenMode);
            }
            catch(System.SystemException e){
                MessageBox.Show(e.ToString());
            }
            #endregion
            ChosenMode-- ;
            // Loads all eight bitmaps in ImageNames order, so the list keeps the normal and
            // highlight pairing by index.
            for (int i = 0; i < ImageNames.Length; ++i)
            {
                imageName = IMAGE_PATH + ImageNames[i];
                BitmapImage bitmap = new BitmapImage(new Uri(imageName, UriKind.Relative ));
                PowerModeBitmapList.Add(bitmap);
            }
       
            // One button per pair, four in all, each starting in its normal or highlighted form
            // depending on ChosenMode.
            for (int i = 0; i < ImageNames.Length / 2 ; ++i)
            {
                Image newImage = new Image();
                newImage.Width = ICON_WIDTH;
                newImage.Height = ICON_HEIGHT;
                
                if (i == ChosenMode)
                {
                    newImage.Source = PowerModeBitmapList[2 * i + 1];
                    this.PreImage = newImage;
                }
                else
                {
                    newImage.Source = PowerModeBitmapList[2 * i];
                }
                #region set the position
                // Buttons sit 175 px apart, with lefts of 50, 225, 400 and 575.
                double left = 50 + 175 * i;
                Canvas.SetLeft(newImage, left);
                Canvas.SetTop(newImage, ICON_TOP_POS);
                #endregion
                //set Click event handler
                newImage.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(Image_MouseLeftButtonDown);
                newImage.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(image_MouseLeftButtonUp);

                //set eyes
                newImage.MouseEnter += new System.Windows.Input.MouseEventHandler(image_MouseEnter);
                newImage.MouseLeave += new System.Windows.Input.MouseEventHandler(image_MouseLeave);
                //my cursor
                newImage.Cursor = Cursors.Hand;
                P4GCanvas.Children.Add(newImage);
                this.PowerModeButtonList.Add(newImage);
            }
            #endregion

            #region Bubble
            BubbleCanvas = new Canvas();
            // A zero-size canvas: a Canvas does not clip by default, so its pieces draw outside it
            // and only its position matters.
            BubbleCanvas.Width = 0;
            BubbleCanvas.Height = 0;
            #region bubble label
            BubbleText = new TextBlock();
            BubbleLabel = new Label();

            BubbleText.FontSize = 20;
            BubbleText.Foreground = System.Windows.Media.Brushes.GhostWhite;
            BubbleText.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            BubbleText.TextAlignment = System.Windows.TextAlignment.Center;
            BubbleText.Text = "PowerMode";
           
            BubbleLabel.Content = BubbleText;

            // Measures the placeholder text with GDI at the same font and pixel size, so the
            // bubble can be sized around it.
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            System.Drawing.Font font = new System.Drawing.Font("Segoe UI", (float)BubbleText.FontSize , System.Drawing.GraphicsUnit.Pixel);
            double stringSizeX = graphics.MeasureString(BubbleText.Text,font).Width; 
            font.Dispose();
            graphics.Dispose();

            // Width left over for the two stretched strips on either side of the fixed middle
            // piece, split evenly. Example: text 111 px wide gives (111 - 31) / 2 = 40 per strip.
            double repeat = (stringSizeX - BUBBLE_MIDDLE_WIDTH) / 2;
            #endregion
            #region left
            imageName = IMAGE_PATH + BUBBLE_LEFT;
            BubbleLeft = new Image();
            BubbleLeft.Width = BUBBLE_LEFT_WIDTH;
            BubbleLeft.Height = BUBBLE_LEFT_HEIGHT;
            BubbleLeft.Source = new BitmapImage(new Uri(imageName, UriKind.Relative));
            BubbleCanvas.Children.Add(BubbleLeft);

            imageName = IMAGE_PATH + BUBBLE_REPEAT;
            BubbleRepeatL = new Image();
            // BUBBLE_REPEAT_WIDTH is 1, so a strip is repeat pixels wide; Stretch.Fill widens the
            // strip image to match.
            BubbleRepeatL.Width = repeat;
            BubbleRepeatL.Height = BUBBLE_REPEAT_HEIGHT;
            BubbleRepeatL.Source = new BitmapImage(new Uri(imageName, UriKind.Relative));
            BubbleRepeatL.Stretch = System.Windows.Media.Stretch.Fill;
            BubbleCanvas.Children.Add(BubbleRepeatL);
            #endregion
            #region middle
            imageName = IMAGE_PATH + BUBBLE_MIDDLE;
            BubbleMiddle = new Image();
            BubbleMiddle.Width = BUBBLE_MIDDLE_WIDTH;
            BubbleMiddle.Height = BUBBLE_MIDDLE_HEIGHT;
            BubbleMiddle.Source = new BitmapImage(new Uri(imageName, UriKind.Relative));
            BubbleCanvas.Children.Add(BubbleMiddle);
            #endregion
            #region right
            imageName = IMAGE_PATH + BUBBLE_REPEAT;
            BubbleRepeatR = new Image();
            BubbleRepeatR.Width = BUBBLE_REPEAT_WIDTH*repeat;
            BubbleRepeatR.Height = BUBBLE_REPEAT_HEIGHT;
            BubbleRepeatR.Source = new BitmapImage(new Uri(imageName, UriKind.Relative));
            BubbleRepeatR.Stretch = System.Windows.Media.Stretch.Fill;
            BubbleCanvas.Children.Add(BubbleRepeatR);

            imageName = IMAGE_PATH + BUBBLE_RIGHT;
            BubbleRight = new Image();
            BubbleRight.Width = BUBBLE_RIGHT_WIDTH;
            BubbleRight.Height = BUBBLE_RIGHT_HEIGHT;
            BubbleRight.Source = new BitmapImage(new Uri(imageName, UriKind.Relative));
            BubbleCanvas.Children.Add(BubbleRight);
            #endregion
            #region SetBubblePosition
            // Pieces are laid end to end; with repeat 40 they start at 0, 14, 54, 85 and 125, and
            // the bubble is 145 px wide.
            Canvas.SetLeft(BubbleLeft, 0);
            Canvas.SetTop(BubbleLeft, 0);

            Canvas.SetLeft(BubbleRepeatL, BUBBLE_LEFT_WIDTH);
            Canvas.SetTop(BubbleRepeatL, 0);

            Canvas.SetLeft(BubbleMiddle, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * repeat);
            Canvas.SetTop(BubbleMiddle, 0);

            Canvas.SetLeft(BubbleRepeatR, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * repeat + BUBBLE_MIDDLE_WIDTH );
            Canvas.SetTop(BubbleRepeatR, 0);
            

            Canvas.SetLeft(BubbleRight, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * repeat + BUBBLE_MIDDLE_WIDTH  + BUBBLE_REPEAT_WIDTH * repeat);
            Canvas.SetTop(BubbleRight, 0);


            BubbleCanvas.Children.Add(BubbleLabel);
            // The label starts after the left cap, over the strips and the middle piece.
            Canvas.SetLeft(BubbleLabel, BUBBLE_LEFT_WIDTH);
            #endregion
            P4GCanvas.Children.Add(BubbleCanvas);
            Canvas.SetLeft(BubbleCanvas, 0);
            // A top of 18 - 53 = -35 puts the bubble directly above the icons, whose tops are at
            // 18.
            Canvas.SetTop(BubbleCanvas, ICON_TOP_POS-BUBBLE_LEFT_HEIGHT);
            // Hidden until the pointer enters an icon while the bar has focus.
            BubbleCanvas.Visibility = System.Windows.Visibility.Hidden;
            #endregion


            #region BottomTitle
            this.BarTitleTextBlock = new TextBlock();
            this.BarTitleLabel = new Label();
            this.BarTitleTextBlock.FontSize = 30;
            this.BarTitleTextBlock.Foreground = System.Windows.Media.Brushes.GhostWhite;
            this.BarTitleTextBlock.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            this.BarTitleTextBlock.TextAlignment = System.Windows.TextAlignment.Center;
            // The check covers the -1 left by a failed initial read, which would be out of range
            // for PowerModeString, so only the bare name is shown.
            this.BarTitleTextBlock.Text = "Power4Gear" + (ChosenMode < 0 ? "" : PowerModeString[ChosenMode]);

            this.BarTitleLabel.Content = this.BarTitleTextBlock;
            
            P4GCanvas.Children.Add(this.BarTitleLabel);
            Canvas.SetLeft(this.BarTitleLabel,20);
            // A negative bottom offset lets the title hang below the canvas.
            Canvas.SetBottom(this.BarTitleLabel, -20);

            #endregion

            this.Content = P4GCanvas;
            }       

        #region onQuit
        /// <summary>
        /// Pairs with P4GControlInit in Init.
        /// </summary>
        public override void OnQuit()
        {
            P4GControlFree();
        }
	#endregion
        #region event
        /// <summary>
        /// Hides the bubble only while focused; losing focus hides it in FocusChanged instead.
        /// </summary>
        void image_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.BarFocus)
            {
               BubbleCanvas.Visibility = System.Windows.Visibility.Hidden;
            }
		
        }

        void image_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.BarFocus)
            {
                Image myImage = sender as Image;
                // The handler is attached only to the four buttons, so pos is 0 to 3 and picks
                // that mode's bubble text.
                int pos = this.PowerModeButtonList.IndexOf(myImage);

                
                #region SetBubblePosition
               
                
                BubbleText.Text = PowerModeStringForBubble[pos];
                
                System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
                System.Drawing.Font font = new System.Drawing.Font("Segoe UI", (float)BubbleText.FontSize, System.Drawing.GraphicsUnit.Pixel);
                double stringSizeX = graphics.MeasureString(BubbleText.Text, font).Width; 
                font.Dispose();
                graphics.Dispose();

                // Re-sizes the bubble for this mode's text by the same rule as Init, so longer
                // names give wider strips.
                double repeat = (stringSizeX - BUBBLE_MIDDLE_WIDTH) / 2;

                BubbleRepeatL.Width = BUBBLE_REPEAT_WIDTH * repeat;

                
                BubbleRepeatR.Width = BUBBLE_REPEAT_WIDTH *repeat;


                Canvas.SetLeft(BubbleLeft, 0);
                Canvas.SetTop(BubbleLeft, 0);

                // Unlike Init, each piece after the first moves a further half pixel left, so
                // neighbours overlap slightly; with repeat 40 the middle starts at 53 and the
                // right cap at 123.
                Canvas.SetLeft(BubbleRepeatL, BUBBLE_LEFT_WIDTH-0.5);
                Canvas.SetTop(BubbleRepeatL, 0);

                Canvas.SetLeft(BubbleMiddle, BUBBLE_LEFT_WIDTH+ BUBBLE_REPEAT_WIDTH*repeat - 1);
                Canvas.SetTop(BubbleMiddle, 0);

                Canvas.SetLeft(BubbleRepeatR, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH*repeat + BUBBLE_MIDDLE_WIDTH-1.5);
                Canvas.SetTop(BubbleRepeatR, 0);


                Canvas.SetLeft(BubbleRight, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * repeat + BUBBLE_MIDDLE_WIDTH + BUBBLE_REPEAT_WIDTH*repeat-2);
                Canvas.SetTop(BubbleRight, 0);
                #endregion

                double myImageLeft = Canvas.GetLeft(myImage);
                
                // Centres the middle piece over the icon. For the icon at 225 with repeat 40, the
                // bubble moves to 225 + 66 - 15.5 - 40 - 14 = 221.5. That puts the middle piece's
                // centre at 290, one pixel left of the icon's centre at 291 because of the -1
                // shift above.
                Canvas.SetLeft(BubbleCanvas, myImageLeft + ICON_WIDTH/2 - BUBBLE_MIDDLE_WIDTH/2 - BUBBLE_REPEAT_WIDTH*repeat - BUBBLE_LEFT_WIDTH);
                
                BubbleCanvas.Visibility = System.Windows.Visibility.Visible;
                

                
            }
        }

        void Image_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.BarFocus)
            {
                // Marks that the press began on an icon; the release handler needs this flag
                // before it acts.
                IsClickOnPowerMode = true;
            }
        }

        void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.BarFocus)
            {
                if (this.IsClickOnPowerMode)
                {
                    this.IsClickOnPowerMode = false;

                    // The main window ignores the mouse until the native call returns and the
                    // highlight is updated.
                    Application.Current.MainWindow.IsHitTestVisible = false;
                    
                    Image myImage = sender as Image;
                    int pos = this.PowerModeButtonList.IndexOf(myImage);
                    // List index 0 to 3 becomes native mode 1 to 4.
                    pos++ ;

                    // IgnoreDeactive is set in the application's shared Properties only for the
                    // span of the native call.
                    Application.Current.Properties["IgnoreDeactive"] = true;
                    bool bSetPower4Gear = SetPowerMode(pos,P4GCommunicatorPath);
                    Application.Current.Properties["IgnoreDeactive"] = false;
                    /*To my HighLight function to work well, I must substract 1 to pos, which is 0-based*/
                    pos-- ;

                    // If setting the mode fails, the highlight, ChosenMode and the title stay as
                    // they were.
                    if (bSetPower4Gear)
                    {
                        #region HighLightSwitch
                        //turned off previous one
                        if (this.PreImage != null)
                            this.PreImage.Source = PowerModeBitmapList[2 * ChosenMode];

                        myImage.Source = PowerModeBitmapList[2 * pos + 1];

                        this.PreImage = myImage;
                        this.ChosenMode = pos;
                        #endregion	      
                    
                        this.BarTitleTextBlock.Text = "Power4Gear" + PowerModeString[ChosenMode];

                    }
                    Application.Current.MainWindow.IsHitTestVisible = true;
                }
                 this.IsClickOnPowerMode = false;
            }

        }
	#endregion
        #region Test
        /// <summary>
        /// Steps the native mode through 1 to 4 and waits 500 ms after each set before reading it
        /// back. A failed read or a mismatch is written with Writefile, and a mismatch also adds to
        /// Error_num. The last mode requested is 4.
        /// </summary>
        public override void OnTestDll()
        {
            int i = 1 ;
            
            for(;i < 5; i++){
                SetPowerMode(i,P4GCommunicatorPath);
                System.Threading.Thread.Sleep(500);
                int currMode = 0;
                bool b_return = GetCurrPowerMode(ref currMode);
                if (!b_return)
                    Writefile("Power4GearControl GetCurrPowerMode return false");
                if (currMode != i)
                {
                    Error_num++ ;
                    string s = string.Format("ResolutionControl SetResolution Wrong {0} != {1}",i,currMode);
                    Writefile(s);
                }
            }
            
        }
        #endregion
    }
}
