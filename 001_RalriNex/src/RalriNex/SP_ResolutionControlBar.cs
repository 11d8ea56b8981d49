/*
 * Shows a horizontal slider that lets the user pick a screen resolution from the list that the
 * native Resolution.dll reports, and applies the choice through that library. Init copies the
 * native linked list into a managed array, reads the current mode, and maps its list index onto
 * evenly spaced slots between SCROLL_RANGE_LEFT and SCROLL_RANGE_RIGHT. Dragging the button or
 * clicking the track moves it to the nearest slot and updates the bubble text. Releasing the mouse
 * calls SetResolution and snaps back to the real mode if that call fails. The native list stays
 * owned by the library until OnQuit frees it. When the screen's orientation differs from the one
 * seen at start-up, each width and height from the list is swapped before it is shown, looked up
 * or set.
 */
using System.Runtime.InteropServices;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;

namespace RalriNex
{
   /// <summary>
   /// A PanelBar with a slide bar for the screen resolution
   /// </summary>
    public class SP_ResolutionControlBar : SystemPanelBar
    {
        ////////////////////Variable/////////////////////////////////////////

        #region Constant

        static readonly double SCROLL_RANGE_LEFT = 214;
        /// <summary>
        /// The right-most left edge the slide button may take, so the last slot sits near the
        /// track's right end at 730; SLIDE_BUTTON_WIDTH comes from the base class.
        /// </summary>
        static readonly double SCROLL_RANGE_RIGHT = 730 - SystemPanelBar.SLIDE_BUTTON_WIDTH + 17;
        /// <summary>
        /// Total travel of the button's left edge; Init divides it into ResolutionNum - 1 equal
        /// gaps, one per step between neighbouring resolutions.
        /// </summary>
        static readonly double SCROLL_RANGE = SCROLL_RANGE_RIGHT - SCROLL_RANGE_LEFT;
        /// <summary>
        /// Hit box in canvas coordinates that ResolutionCanvas_MouseLeftButtonDown tests to decide
        /// whether a click landed on the track and should hop the button.
        /// </summary>
        static readonly double SCROLL_TRACK_TOP = 95;
        static readonly double SCROLL_TRACK_BOTTOM = 110;
        static readonly double SCROLL_TRACK_LEFT = 230;
        static readonly double SCROLL_TRACK_RIGHT = 730;
        /// <summary>
        /// Size of the bubble canvas; it is centred over the button by shifting it left by
        /// (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2.
        /// </summary>
        static readonly double BUBBLE_WIDTH = 186;
        static readonly double BUBBLE_HEIGHT = 53;
        /// <summary>
        /// SlideLeft is a fixed image, and SlideRepeat is a one-pixel-wide image stretched to fill
        /// the part of the track left of the button.
        /// </summary>
        static readonly double SLIDE_LEFT_WIDTH = 240;
        static readonly double SLIDE_HEIGHT = 172;
        static readonly double SLIDE_REPEAT_WIDTH = 1;
        /// <summary>
        /// Folder for every image this bar loads; each image is built from a relative URI on this
        /// prefix.
        /// </summary>
        static readonly string IMAGE_PATH = "./images/Resolution/";
        static readonly string SLIDE_LEFT = "Resolution_slide_left.png";
        static readonly string SLIDE_REPEAT = "Resolution_slide_repeat.png";

        #endregion



        #region Resolution Dll

        /// <summary>
        /// Mirrors one node of the native linked list; its field order and types must match the
        /// library's layout, because Init reads the nodes through raw pointers.
        /// </summary>
        public struct ResolutionNode
        {
            public int Width;
            public int Height;
            /// <summary>
            /// Next node in the native list; a null pointer ends the walk in Init.
            /// </summary>
            public unsafe ResolutionNode* pNext;
        }

        /// <summary>
        /// Managed copy of one list entry, so display and SetResolution calls read from
        /// ResolutionArray instead of native memory.
        /// </summary>
        public struct ResolutionMember
        {
            public int Width;
            public int Height;
        }


        /// <summary>
        /// Fills listHead with the head of a native list and returns its length, which Init stores
        /// as ResolutionNum; the three strings are passed as UTF-16 pointers.
        /// </summary>
        [DllImport("Resolution.dll", EntryPoint = "GetResolutionList")]
        unsafe public static extern int GetResolutionList(ref ResolutionNode* listHead, 
                                                      [MarshalAs(UnmanagedType.LPWStr)] string strNotify, 
                                                          [MarshalAs(UnmanagedType.LPWStr)] string strCountdown,
                                                          [MarshalAs(UnmanagedType.LPWStr)] string strTitle);

        /// <summary>
        /// Releases the list that GetResolutionList allocated; OnQuit calls it, after which
        /// ResolutionList must not be passed to InResolutionList again.
        /// </summary>
        [DllImport("Resolution.dll", EntryPoint = "FreeResolutionList")]
        unsafe public static extern int FreeResolutionList(ref ResolutionNode* listHead);

        /// <summary>
        /// Asks the library to switch the display mode; the mouse-up handlers treat a false result
        /// as failure and re-read the real mode.
        /// </summary>
        [DllImport("Resolution.dll", EntryPoint = "SetResolution")]
        public static extern bool SetResolution(int width, int height);

        /// <summary>
        /// Writes the current display width and height into the two ref arguments.
        /// </summary>
        [DllImport("Resolution.dll", EntryPoint = "GetCurrentResolution")]
        public static extern bool GetCurrentResolution(ref int width, ref int height);

        /// <summary>
        /// Returns the list position of the given width and height; callers subtract one to get
        /// CurrentPos, matching the 1-based ResolutionIndex.
        /// </summary>
        [DllImport("Resolution.dll", EntryPoint = "InResolutionList")]
        unsafe public static extern int InResolutionList(ref ResolutionNode* listHead, int width, int height);
        #endregion

        #region Data


        /// <summary>
        /// store the list head pointer in resolution dll
        /// </summary>
        unsafe ResolutionNode* ResolutionList; 

        int ResolutionNum; //the number of resolutions supported.
        int ResolutionIndex; //current resolution index (start from 1)
        ResolutionMember[] ResolutionArray; //store resolution data

        #endregion

        #region Graphic

        /// <summary>
        /// Root canvas that becomes this bar's Content; it holds the background, slide images,
        /// button, bubble and title, and its own handlers implement click-to-hop.
        /// </summary>
        Canvas ResolutionCanvas;
        /// <summary>
        /// Holds the bubble image and the label that shows the selected resolution; FocusChanged
        /// hides it when the bar loses focus.
        /// </summary>
        Canvas BubbleCanvas; 
        Canvas SlideCanvas;
        Image BackgroundBar;
        /// <summary>
        /// Draggable thumb; its Canvas.Left is the one position that the drag, hop and restore code
        /// read and write.
        /// </summary>
        Image SlideButton; 
        Image Bubble; 
        Image SlideLeft; 
        Image SlideRepeat; 

        /// <summary>
        /// Both button bitmaps are loaded once in Init so the enter and leave handlers only swap
        /// Source.
        /// </summary>
        BitmapImage ButtonBitmap;
        BitmapImage ButtonHoverBitmap;

        /// <summary>
        /// Text of the bubble, always written as "W x H" from ResolutionArray[CurrentPos], with the
        /// two values swapped when the orientation changed.
        /// </summary>
        TextBlock BubbleText;
        Label BubbleLabel;
        #endregion

        #region Slide related

        /// <summary>
        /// flag of drag mouse on the button
        /// </summary>
        bool IsDragging = false;
        /// <summary>
        /// Set when a left press lands inside the track box, so the canvas's mouse-up applies the
        /// hopped-to resolution; it is cleared on every canvas mouse-up.
        /// </summary>
        bool IsHoppingInTrack = false;

        /// <summary>
        /// when you click, you started here, ButtonStart should be the leftup corner of Button
        /// </summary>
        Point PtMouseStart;
        /// <summary>
        /// The button's left and top at the press; the mouse-up compares its X with the button's
        /// current left to tell whether the drag changed slot.
        /// </summary>
        Point PtButtonStart;


        /// <summary>
        /// The position (in virtual canvas coordinate system) of the button.
        /// </summary>
        double SlideButtonPosX = SCROLL_RANGE_LEFT;


        /// <summary>
        /// The fixed step size of scroll from one slot to another
        /// </summary>
        double SCROLL_STEP_SIZE = 1;

        /// <summary>
        /// Same value as SCROLL_STEP_SIZE; click hops and TimeTick move the button by whole
        /// multiples of it.
        /// </summary>
        double SCROLL_HOP_LENGTH;

        /// <summary>
        /// Last mode read from the library; OnUpdate compares a fresh read with these to skip work
        /// when nothing changed.
        /// </summary>
        int CurrentResolutionWidth;
        int CurrentResolutionHeight;
        /// <summary>
        /// current position in the resolution list
        /// index: [0~ResolutionNum-1]
        /// </summary>
        int CurrentPos;
        
        /// <summary>
        /// Captured once in Init from the start-up mode; comparing it with IsCurrentLandscape
        /// decides whether width and height from the list must be swapped.
        /// </summary>
        private bool IsOriginalLandscape = true;
        private bool IsCurrentLandscape = true;

        /// <summary>
        /// State for TimeTick, which steps the button one hop at a time toward MousePositionWhenHop
        /// and uses MoveLeft to choose its stop test.
        /// </summary>
        DispatcherTimer HopTimer;
        bool MoveLeft = false;
        double HopDirection = 0;
        double MousePositionWhenHop=0;
        int HopTarget = 0;

        #endregion



        //////////////Operations////////////

        #region Construction and Initlization

        public SP_ResolutionControlBar():base()
        {
            // All scene building and native list loading happen here, so the bar is fully
            // populated once the constructor returns.
            this.Init();
        }

        /// <summary>
        /// Loads the native resolution list, copies it into ResolutionArray and builds the visual
        /// tree with the button placed on the slot of the current mode. The three
        /// Application.Current.Properties keys must be set before construction, or the ToString
        /// calls fail on a missing entry.
        /// </summary>
        unsafe private void Init() 
        {
            this.SystemPanelBarName = "ResolutionControlBar";
      
            String strNotify = Application.Current.Properties["MSG_RESOLUTION_NOTIFY"].ToString();
            String strCountdown = Application.Current.Properties["MSG_RESOLUTION_COUNTDOWN"].ToString();
            // Turns each "x" in the countdown message into a C-style %lu placeholder before the
            // text is handed to the native library.
            strCountdown = strCountdown.Replace("x", " %lu ");
            String strTitle = Application.Current.Properties["TITLE_RESOLUTION"].ToString();

            // ResolutionList now points into library memory, which stays alive until OnQuit frees
            // it.
            ResolutionNum = GetResolutionList( ref ResolutionList, strNotify , strCountdown, strTitle);

            ResolutionArray = new ResolutionMember[ResolutionNum];

            ResolutionNode* resolutionNode = ResolutionList; 
            int idx = 0;
            // The copy stops at whichever comes first, the end of the native list or ResolutionNum
            // entries; if the list is shorter, the remaining array entries keep width and height
            // 0.
            while( resolutionNode != null && idx < ResolutionNum)
            {
                ResolutionArray[idx].Width = resolutionNode[0].Width;
                ResolutionArray[idx].Height = resolutionNode[0].Height;
                idx++;
                resolutionNode = resolutionNode[0].pNext;
            }
            // The local pointer is cleared so that only the ResolutionList field refers to the
            // native list afterwards.
            resolutionNode = null;

            GetCurrentResolution(ref CurrentResolutionWidth, ref CurrentResolutionHeight);
            

            // A square or portrait start-up mode counts as non-landscape; both flags start equal,
            // so no swapping happens until the orientation changes.
            if( CurrentResolutionWidth <= CurrentResolutionHeight)
            {
                IsOriginalLandscape = false;
                IsCurrentLandscape = false;
            }
            else
            {
                IsOriginalLandscape = true;
                IsCurrentLandscape = true;
            }

            // Spreads the slots evenly: with 5 resolutions each step is SCROLL_RANGE / 4, so slot
            // 0 is at SCROLL_RANGE_LEFT and slot 4 at SCROLL_RANGE_RIGHT.
            SCROLL_HOP_LENGTH = SCROLL_RANGE / (ResolutionNum - 1);
            SCROLL_STEP_SIZE = SCROLL_RANGE / (ResolutionNum - 1);


            //construct dynamic scene
            //construct slide bar 
            ResolutionCanvas = new Canvas();
            // The root canvas takes the base class's bar size so the background image covers the
            // whole bar.
            ResolutionCanvas.Width = BAR_WIDTH;
            ResolutionCanvas.Height = BAR_HEIGHT;


            string path = IMAGE_PATH + "Base_Resolution.png";

            BackgroundBar = new Image();
            BackgroundBar.Width = BAR_WIDTH;
            BackgroundBar.Height = BAR_HEIGHT;
            BackgroundBar.Source = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
            ResolutionCanvas.Children.Add(BackgroundBar);
            Canvas.SetLeft(BackgroundBar, 0);
            Canvas.SetTop(BackgroundBar, 0);
            // These handlers give click-to-hop on the track; they act only while the button itself
            // is not being dragged.
            ResolutionCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(ResolutionCanvas_MouseLeftButtonDown);
            ResolutionCanvas.MouseLeftButtonUp += new MouseButtonEventHandler(ResolutionCanvas_MouseLeftButtonUp);



            //put SlideCanvas on ResolutionCanvas
            SlideCanvas = new Canvas();
            SlideCanvas.Width = SLIDE_LEFT_WIDTH;
            SlideCanvas.Height = SLIDE_HEIGHT;
            //put SlideLeft on SlideCanvas
            path = IMAGE_PATH + SLIDE_LEFT;
            SlideLeft = new Image();
            SlideLeft.Width = SLIDE_LEFT_WIDTH;
            SlideLeft.Height = SLIDE_HEIGHT;
            SlideLeft.Source = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
            SlideCanvas.Children.Add(SlideLeft);
            Canvas.SetLeft(SlideLeft, 0);
            Canvas.SetTop(SlideLeft, 0);
            //put SlideRepeat on SlideCanvas
            path = IMAGE_PATH + SLIDE_REPEAT;
            SlideRepeat = new Image();
            SlideRepeat.Width = SLIDE_REPEAT_WIDTH;
            SlideRepeat.Height = SLIDE_HEIGHT;
            SlideRepeat.Source = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
            SlideRepeat.Stretch = System.Windows.Media.Stretch.Fill;
            SlideCanvas.Children.Add(SlideRepeat);
            // Starts the stretched strip one pixel inside the left image so no gap shows; Init and
            // later moves set its width to the button's distance from SCROLL_RANGE_LEFT.
            Canvas.SetLeft(SlideRepeat, SLIDE_LEFT_WIDTH - 1);
            Canvas.SetTop(SlideRepeat, 0);

            //put SlideCanvas on ResolutionCanvas
            ResolutionCanvas.Children.Add(SlideCanvas);
            Canvas.SetLeft(SlideCanvas, 0);
            Canvas.SetTop(SlideCanvas, 0);
            

            //put slide button on ResolutionCanvas
            path = IMAGE_PATH + "button.png";
            // Hover and normal images for the button; SlideButton_MouseEnter and
            // SlideButton_MouseLeave swap between them.
            ButtonBitmap = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
            path = IMAGE_PATH + "button_hover.png";
            ButtonHoverBitmap = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
            SlideButton = new Image();
            SlideButton.Width = SLIDE_BUTTON_WIDTH;
            SlideButton.Height = SLIDE_BUTTON_HEIGHT;
            SlideButton.Source = ButtonBitmap;
            ResolutionCanvas.Children.Add(SlideButton);

            Canvas.SetLeft(SlideButton, SCROLL_RANGE_LEFT);
            // Centres the button vertically on y = 100, inside the track box from 95 to 110.
            Canvas.SetTop(SlideButton, 100 - SLIDE_BUTTON_HEIGHT / 2);

            // put values according to the current dispaly settings
            ResolutionIndex = InResolutionList(ref ResolutionList, CurrentResolutionWidth, CurrentResolutionHeight);
            CurrentPos = ResolutionIndex - 1;
            // Maps the 1-based index onto its slot: with 5 resolutions and index 3 the button sits
            // at SCROLL_RANGE_LEFT + 2/4 × SCROLL_RANGE, the midpoint of the travel.
            SlideButtonPosX = SCROLL_RANGE_LEFT + (double)(ResolutionIndex-1) / (double)(ResolutionNum - 1) * SCROLL_RANGE;
            // Makes the filled part of the track end where the button's left edge begins.
            SlideRepeat.Width = SlideButtonPosX - SCROLL_RANGE_LEFT;
            Canvas.SetLeft(SlideButton, SlideButtonPosX);

            //slide button mouse event handler
            SlideButton.MouseEnter += new MouseEventHandler(SlideButton_MouseEnter);
            SlideButton.MouseLeave += new MouseEventHandler(SlideButton_MouseLeave);
            SlideButton.MouseMove += new MouseEventHandler(SlideButton_MouseMove);
            SlideButton.MouseLeftButtonDown += new MouseButtonEventHandler(SlideButton_MouseLeftButtonDown);
            SlideButton.MouseLeftButtonUp += new MouseButtonEventHandler(SlideButton_MouseLeftButtonUp);


            //Construct Bubble 
            BubbleCanvas = new Canvas();

            BubbleCanvas.Width = BUBBLE_WIDTH;
            BubbleCanvas.Height = BUBBLE_HEIGHT;
            path = IMAGE_PATH + "bubble.png";
            Bubble = new Image();
            Bubble.Width = BUBBLE_WIDTH;
            Bubble.Height = BUBBLE_HEIGHT;
            Bubble.Source = new BitmapImage(new System.Uri(path, System.UriKind.Relative));
            Bubble.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            BubbleCanvas.Children.Add(Bubble);
            Canvas.SetLeft(Bubble, 0);
            Canvas.SetTop(Bubble, 0);

            BubbleText = new TextBlock();
            BubbleLabel = new Label();

            BubbleText.FontSize = 20;
            BubbleText.Foreground = System.Windows.Media.Brushes.GhostWhite;
            BubbleText.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            BubbleText.TextAlignment = System.Windows.TextAlignment.Center; 

            BubbleText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            // Same display rule used wherever the bubble is refreshed: the list stores modes in
            // the start-up orientation, so after a rotation the two values are shown swapped.
            if (IsCurrentLandscape == IsOriginalLandscape)
            {
                BubbleText.Text = ResolutionArray[CurrentPos].Width.ToString() + " x " + ResolutionArray[CurrentPos].Height.ToString();
            }
            else
            {
                BubbleText.Text = ResolutionArray[CurrentPos].Height.ToString() + " x " + ResolutionArray[CurrentPos].Width.ToString();
            }

            BubbleLabel.Content = BubbleText;
            BubbleLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            BubbleLabel.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;

            BubbleCanvas.Children.Add(BubbleLabel);
            Canvas.SetLeft(BubbleLabel, 30);

            ResolutionCanvas.Children.Add(BubbleCanvas);
            // Centres the bubble over the button; every later move of the button repeats this
            // offset.
            Canvas.SetLeft(BubbleCanvas, SlideButtonPosX - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);
            // Places the bubble above the button, 15 pixels lower than its full height would put
            // it, so it overlaps the button's top.
            Canvas.SetTop(BubbleCanvas, SCROLL_TRACK_TOP - SLIDE_BUTTON_HEIGHT / 2 - BUBBLE_HEIGHT + 15);

            ////construct name label
            BarTitleTextBlock = new TextBlock();
            BarTitleLabel = new Label();

            BarTitleTextBlock.FontSize = 30;
            BarTitleTextBlock.Foreground = System.Windows.Media.Brushes.GhostWhite;
            BarTitleTextBlock.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            BarTitleTextBlock.TextAlignment = System.Windows.TextAlignment.Center;
            // The bar title reuses the same property as the title string passed to the native
            // library.
            BarTitleTextBlock.Text = Application.Current.Properties["TITLE_RESOLUTION"].ToString();
            BarTitleLabel.Content = BarTitleTextBlock;

            ResolutionCanvas.Children.Add(BarTitleLabel);
            Canvas.SetLeft(BarTitleLabel, 20);
            Canvas.SetBottom(BarTitleLabel, -20);


            //put slide bar on this bar
            this.Content = ResolutionCanvas;
        }
        #endregion

        
        #region overload methods
        /// <summary>
        /// Shows the bubble and title only while the bar has focus; the mouse handlers check
        /// BarFocus as well, so an unfocused bar is both bare and inert.
        /// </summary>
        public override void FocusChanged()
        {
            if (this.BarFocus)
            {
                this.BubbleCanvas.Visibility = Visibility.Visible;
                this.BarTitleLabel.Visibility = Visibility.Visible;
            }
            else 
            {
                this.BubbleCanvas.Visibility = Visibility.Collapsed;
                this.BarTitleLabel.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Hands the native list back to the library before the base class's quit logic runs.
        /// </summary>
        unsafe public override void OnQuit()
        {
            FreeResolutionList(ref ResolutionList);
            base.OnQuit();
        }

        /// <summary>
        /// Update the button position according to the current display setting.
        /// </summary>
        unsafe public override void OnUpdate() 
        {
            // Re-reads the display mode so the slider follows changes made from outside this bar,
            // including a rotation.
            int tempWidth = 0;
            int tempHeight = 0;
            GetCurrentResolution(ref tempWidth, ref tempHeight);

            // IsCurrentLandscape is refreshed on every call, even when the size is unchanged, so
            // the later swap checks see the live orientation.
            if (tempWidth > tempHeight)
            {
                IsCurrentLandscape = true;
            }
            else
            {
                IsCurrentLandscape = false;
            }

            // The button, strip and bubble are moved only when the mode differs from the last one
            // stored, so repeated updates with no change do no layout work.
            if (tempWidth!=this.CurrentResolutionWidth || tempHeight!=this.CurrentResolutionHeight) 
            {
                this.CurrentResolutionWidth = tempWidth;
                this.CurrentResolutionHeight = tempHeight;
                if (IsCurrentLandscape == IsOriginalLandscape)
                {
                    this.ResolutionIndex = InResolutionList(ref ResolutionList, this.CurrentResolutionWidth, this.CurrentResolutionHeight);
                }
                else
                {
                    // After a rotation the live width and height are swapped back into the
                    // start-up orientation, because the list stores modes that way.
                    this.ResolutionIndex = InResolutionList(ref ResolutionList, this.CurrentResolutionHeight, this.CurrentResolutionWidth);
                }


                this.CurrentPos = ResolutionIndex - 1;

                // Same index-to-slot mapping as in Init; for example, with 3 resolutions and index
                // 1 the button returns to SCROLL_RANGE_LEFT.
                this.SlideButtonPosX = SCROLL_RANGE_LEFT + (double)(ResolutionIndex - 1) / (double)(ResolutionNum - 1) * SCROLL_RANGE;
                this.SlideRepeat.Width = SlideButtonPosX - SCROLL_RANGE_LEFT;

                Canvas.SetLeft(this.SlideButton, this.SlideButtonPosX);
                if (IsCurrentLandscape == IsOriginalLandscape)
                {
                    BubbleText.Text = ResolutionArray[CurrentPos].Width.ToString() + " x " + ResolutionArray[CurrentPos].Height.ToString();
                }
                else
                {
                    BubbleText.Text = ResolutionArray[CurrentPos].Height.ToString() + " x " + ResolutionArray[CurrentPos].Width.ToString();
                }

                Canvas.SetLeft(this.BubbleCanvas, this.SlideButtonPosX - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);
            }
            

            base.OnUpdate();
        }

        #endregion

        #region Mouse Event
        /// <summary>
        /// Callback of MouseLeftButtonDown on ResolutionCanvas
        /// if the click is on the track, hop the button to the nearest slot and capture the mouse
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ResolutionCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (BarFocus && !IsDragging)
            {
                // Acts only when the press lands inside the track box and not on an active drag;
                // because the button's own handler runs first and sets IsDragging, a press on the
                // button skips this branch.
                Point tempPt = e.GetPosition(ResolutionCanvas);
                if (tempPt.Y >= SCROLL_TRACK_TOP && tempPt.Y <= SCROLL_TRACK_BOTTOM
                    && (tempPt.X>=SCROLL_TRACK_LEFT &&tempPt.X<=SCROLL_TRACK_RIGHT))
                {
                    IsHoppingInTrack = true;

                    // Holds the button's current left edge and is then moved by whole hops toward
                    // the click.
                    double buttonSlotNo = Canvas.GetLeft(SlideButton);
                    int diff = 0;
                    if (tempPt.X > buttonSlotNo)
                    {
                        // Rounds the distance from the button's left edge to the click's point,
                        // taken half a button width to the left, to a whole number of hops; with a
                        // hop of 100 and that distance 260, diff is (int)(3.1) = 3, so the button
                        // moves 300 to the right and CurrentPos rises by 3.
                        diff = (int)((tempPt.X - SLIDE_BUTTON_WIDTH / 2 - buttonSlotNo) / SCROLL_HOP_LENGTH + 0.5);
                        buttonSlotNo += diff * SCROLL_HOP_LENGTH;
                        CurrentPos += diff;
                    }
                    else if (tempPt.X < buttonSlotNo)
                    {
                        // The mirror case to the left; the result is again rounded to the nearest
                        // whole hop.
                        diff = (int)((buttonSlotNo - (tempPt.X - SLIDE_BUTTON_WIDTH / 2)) / SCROLL_HOP_LENGTH + 0.5);
                        buttonSlotNo -= diff * SCROLL_HOP_LENGTH;
                        CurrentPos -= diff;
                    }

                    // Clamps to the two ends so CurrentPos stays a valid index into
                    // ResolutionArray.
                    if (buttonSlotNo < SCROLL_RANGE_LEFT)
                    {
                        buttonSlotNo = SCROLL_RANGE_LEFT;
                        CurrentPos = 0;
                    }

                    if (buttonSlotNo > SCROLL_RANGE_RIGHT)
                    {
                        buttonSlotNo = SCROLL_RANGE_RIGHT;
                        CurrentPos = ResolutionNum - 1;
                    }
                    if (IsCurrentLandscape == IsOriginalLandscape)
                    {
                        BubbleText.Text = ResolutionArray[CurrentPos].Width.ToString() + " x " + ResolutionArray[CurrentPos].Height.ToString();
                    }
                    else
                    {
                        BubbleText.Text = ResolutionArray[CurrentPos].Height.ToString() + " x " + ResolutionArray[CurrentPos].Width.ToString();
                    }

                    SlideRepeat.Width = buttonSlotNo - SCROLL_RANGE_LEFT;
                    Canvas.SetLeft(SlideButton, buttonSlotNo);
                    Canvas.SetLeft(BubbleCanvas, buttonSlotNo - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);
                    // Captures the mouse so the release arrives at this canvas even when the
                    // pointer has left it, and the chosen resolution is applied there.
                    this.ResolutionCanvas.CaptureMouse();
                }
            }

        }


        /// <summary>
        /// Applies the resolution chosen by a track click once the button is released, then
        /// restores the slider from the real mode if the library refuses.
        /// </summary>
        private unsafe void ResolutionCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (BarFocus && !IsDragging)
            {
                if (IsHoppingInTrack)
                {
                    bool result = false;
                    // Keeps the application-wide IgnoreDeactive flag true only for the duration of
                    // the mode change.
                    Application.Current.Properties["IgnoreDeactive"] = true;
                    if (IsCurrentLandscape == IsOriginalLandscape)
                    {
                        result = SetResolution(ResolutionArray[CurrentPos].Width, ResolutionArray[CurrentPos].Height);
                    }
                    else
                    {
                        result = SetResolution(ResolutionArray[CurrentPos].Height, ResolutionArray[CurrentPos].Width);
                    }
                    Application.Current.Properties["IgnoreDeactive"] = false;
                    // Focus goes back to the main window after the mode change.
                    Application.Current.MainWindow.Focus();
                    // On failure the list index of the mode actually in effect is looked up, using
                    // the same swap rule as OnUpdate, and button, strip and bubble are moved back
                    // to it.
                    if (!result)
                    {
                        int curWidth = 0, curHeight = 0;
                        GetCurrentResolution(ref curWidth, ref curHeight);
                        if (IsCurrentLandscape == IsOriginalLandscape)
                        {
                            this.ResolutionIndex = InResolutionList(ref ResolutionList, curWidth, curHeight);
                        }
                        else
                        {
                            this.ResolutionIndex = InResolutionList(ref ResolutionList, curHeight, curWidth);
                        }
                        this.CurrentPos = ResolutionIndex - 1;

                        this.SlideButtonPosX = SCROLL_RANGE_LEFT + (double)(ResolutionIndex - 1) / (double)(ResolutionNum - 1) * SCROLL_RANGE;
                        if (IsCurrentLandscape == IsOriginalLandscape)
                        {
                            BubbleText.Text = ResolutionArray[CurrentPos].Width.ToString() + " x " + ResolutionArray[CurrentPos].Height.ToString();
                        }
                        else
                        {
                            BubbleText.Text = ResolutionArray[CurrentPos].Height.ToString() + " x " + ResolutionArray[CurrentPos].Width.ToString();
                        }

                        this.SlideRepeat.Width = SlideButtonPosX - SCROLL_RANGE_LEFT;

                        Canvas.SetLeft(this.SlideButton, this.SlideButtonPosX);
                        Canvas.SetLeft(this.BubbleCanvas, this.SlideButtonPosX - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);
                    }
                }
            }
            // Cleared and released on every release, whatever the focus, so no hop state or
            // capture outlives the click.
            IsHoppingInTrack = false;
            this.ResolutionCanvas.ReleaseMouseCapture();
        }

        /// <summary>
        /// Timer callback that moves the button one hop toward MousePositionWhenHop per tick and
        /// clamps it to the track, keeping CurrentPos in step with the position.
        /// </summary>
        private void TimeTick(object sender, EventArgs e)
        {
            double buttonSlotNo = Canvas.GetLeft(SlideButton);
            if (MousePositionWhenHop < buttonSlotNo)
            {
                buttonSlotNo -= SCROLL_HOP_LENGTH;
                CurrentPos--;
            }
            else if (MousePositionWhenHop > buttonSlotNo)
            {
                buttonSlotNo += SCROLL_HOP_LENGTH;
                CurrentPos++;
            }

            if (buttonSlotNo < SCROLL_RANGE_LEFT)
            {
                buttonSlotNo = SCROLL_RANGE_LEFT;
                CurrentPos = 0;
            }

            if (buttonSlotNo > SCROLL_RANGE_RIGHT)
            {
                buttonSlotNo = SCROLL_RANGE_RIGHT;
                CurrentPos = ResolutionNum - 1;
            }
            if (IsCurrentLandscape == IsOriginalLandscape)
            {
                BubbleText.Text = ResolutionArray[CurrentPos].Width.ToString() + " x " + ResolutionArray[CurrentPos].Height.ToString();
            }
            else
            {
                BubbleText.Text = ResolutionArray[CurrentPos].Height.ToString() + " x " + ResolutionArray[CurrentPos].Width.ToString();
            }
            SlideRepeat.Width = buttonSlotNo - SCROLL_RANGE_LEFT;
            Canvas.SetLeft(SlideButton, buttonSlotNo);
            Canvas.SetLeft(BubbleCanvas, buttonSlotNo - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);

            // Detaches itself once the button reaches the target: when moving left, once its left
            // edge is at or before the target; when moving right, once it is within half a button
            // width of it.
            if ((MoveLeft && buttonSlotNo <= MousePositionWhenHop) || (!MoveLeft && buttonSlotNo >= MousePositionWhenHop - SLIDE_BUTTON_WIDTH / 2))
            {
                HopTimer.Tick -= TimeTick;
            }
        }


        /// <summary>
        /// Callback of MouseEnter on SlideButton
        /// change button icon if you are focused
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SlideButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // The hover image and hand cursor appear only while the bar has focus; MouseLeave
            // restores them under the same condition.
            if (BarFocus)
            {
                Image tempButton = sender as Image;
                this.Cursor = Cursors.Hand;
                tempButton.Source = ButtonHoverBitmap;
            }
        }

        /// <summary>
        /// Callback of MouseLeave on SlideButton
        /// change button icon back
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SlideButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (BarFocus)
            {
                Image tempButton = sender as Image;
                this.Cursor = Cursors.Arrow;
                tempButton.Source = ButtonBitmap;
            }
        }

        /// <summary>
        /// Callback of MouseMove on SlideButton
        /// if the mouse is not dragging: do nothing
        /// else: if the mouse moves out of the effective range, lock the position of slideButton on the range boundary;
        /// otherwise set slideButton's position on the nearest slot and update the bubble text.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SlideButton_MouseMove(object sender, MouseEventArgs e)
        {
            if (BarFocus)
            {
                // A move counts as a drag only between SlideButton_MouseLeftButtonDown and
                // SlideButton_MouseLeftButtonUp, which set and clear IsDragging.
                if (IsDragging) //if you are focused and the mouse button is down
                {
                    Image tempButton = sender as Image;
                    Point tempPt = e.GetPosition(ResolutionCanvas);

                    //Calculate the slot number which button lands on
                    CurrentPos = (int)((tempPt.X - PtMouseStart.X + PtButtonStart.X + SCROLL_STEP_SIZE * 0.5 - SCROLL_RANGE_LEFT) / SCROLL_STEP_SIZE);

                    //Calculates the slot number which button is actually on ( trim current number to be in range)
                    double buttonSlotNo = SCROLL_RANGE_LEFT + CurrentPos * SCROLL_STEP_SIZE;
                    // The int cast truncates toward zero, so a drag just past the left end can
                    // yield slot 0 or a negative slot; both clamps pin CurrentPos to a valid
                    // index.
                    if (buttonSlotNo < SCROLL_RANGE_LEFT)
                    {
                        buttonSlotNo = SCROLL_RANGE_LEFT;
                        CurrentPos = 0;
                    }

                    if (buttonSlotNo > SCROLL_RANGE_RIGHT)
                    {
                        buttonSlotNo = SCROLL_RANGE_RIGHT;
                        CurrentPos = ResolutionNum - 1;
                    }

                    //change button position accordingly
                    if (IsCurrentLandscape == IsOriginalLandscape)
                    {
                        BubbleText.Text = ResolutionArray[CurrentPos].Width.ToString() + " x " + ResolutionArray[CurrentPos].Height.ToString();
                    }
                    else
                    {
                        BubbleText.Text = ResolutionArray[CurrentPos].Height.ToString() + " x " + ResolutionArray[CurrentPos].Width.ToString();
                    }
                    // The button, strip and bubble move only in whole slots, so the button jumps
                    // between slots while the mouse moves freely.
                    SlideRepeat.Width = buttonSlotNo - SCROLL_RANGE_LEFT;
                    Canvas.SetLeft(tempButton, buttonSlotNo);
                    Canvas.SetLeft(BubbleCanvas, buttonSlotNo - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);
                }
            }
        }


        /// <summary>
        /// Callback of MouseLeftButtonDown on SlideButton
        /// record the mouse start and button start positon, set ture of flag IsDragging
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SlideButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records where the drag started; SlideButton_MouseMove measures all movement from
            // these two points.
            if (BarFocus)
            {
                Image tempButton = sender as Image;
                //record PtMouseStart and PtButtonStart when you press the button and ready to drag
                PtMouseStart = e.GetPosition(ResolutionCanvas);
                PtButtonStart = new Point(Canvas.GetLeft(tempButton), Canvas.GetTop(tempButton));
                IsDragging = true;
                // Capture keeps MouseMove and MouseLeftButtonUp arriving at the button even when
                // the pointer leaves it during the drag.
                tempButton.CaptureMouse();
            }
        }


        /// <summary>
        /// Callback of MouseLeftButtonUp on SlideButton
        /// Nothing changed : do nothing
        /// Something changed: set the selected resolution, restore the button if it fails
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        unsafe private void SlideButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Applies the slot chosen by a drag, then restores the real mode's slot if the library
            // refuses.
            Image tempButton = sender as Image;
            //if NO drag happens, nothing changed
            if (IsDragging)
            {
                //If something changed
                if (PtButtonStart.X != Canvas.GetLeft(tempButton))
                {
                    
                    bool result = false;
                    Application.Current.Properties["IgnoreDeactive"] = true;
                    if (IsCurrentLandscape == IsOriginalLandscape)
                    {
                        result = SetResolution(ResolutionArray[CurrentPos].Width, ResolutionArray[CurrentPos].Height);
                    }
                    else
                    {
                        result = SetResolution(ResolutionArray[CurrentPos].Height, ResolutionArray[CurrentPos].Width);
                    }
                    Application.Current.Properties["IgnoreDeactive"] = false;
                    Application.Current.MainWindow.Focus();
                    // Same restore path as the track-click handler: look up the live mode's index,
                    // then move button, strip and bubble back to its slot.
                    if (!result)
                    {
                        int curWidth = 0, curHeight = 0;
                        GetCurrentResolution(ref curWidth, ref curHeight);
                        if (IsCurrentLandscape == IsOriginalLandscape)
                        {
                            this.ResolutionIndex = InResolutionList(ref ResolutionList, curWidth, curHeight);
                        }
                        else
                        {
                            this.ResolutionIndex = InResolutionList(ref ResolutionList, curHeight, curWidth);
                        }
                        this.CurrentPos = ResolutionIndex - 1;

                        this.SlideButtonPosX = SCROLL_RANGE_LEFT + (double)(ResolutionIndex - 1) / (double)(ResolutionNum - 1) * SCROLL_RANGE;
                        if (IsCurrentLandscape == IsOriginalLandscape)
                        {
                            BubbleText.Text = ResolutionArray[CurrentPos].Width.ToString() + " x " + ResolutionArray[CurrentPos].Height.ToString();
                        }
                        else
                        {
                            BubbleText.Text = ResolutionArray[CurrentPos].Height.ToString() + " x " + ResolutionArray[CurrentPos].Width.ToString();
                        }

                        this.SlideRepeat.Width = SlideButtonPosX - SCROLL_RANGE_LEFT;

                        Canvas.SetLeft(this.SlideButton, this.SlideButtonPosX);
                        Canvas.SetLeft(this.BubbleCanvas, this.SlideButtonPosX - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);
                    }
                }
            }
            // Cleared on every release before capture is dropped, so a later move no longer drags
            // and the canvas's handlers are no longer skipped.
            IsDragging = false;
            tempButton.ReleaseMouseCapture();
        }

        #endregion



        

        #region Testing Funcions
        /// <summary>
        /// Test the SetResolution interface. Traverse all supported resolutions,
        /// set each one and compare the current resolution with the expected values 
        /// </summary>
        public override void OnTestDll()
        {
            // Sets each listed resolution in turn and logs any failure through the base class's
            // Writefile. The entries are passed without any orientation swap.
            int i = 0;
            while (i < ResolutionNum)
            {
                bool temp = SetResolution(ResolutionArray[i].Width, ResolutionArray[i].Height);
                if (temp != true)
                {
                    Writefile("ResolutionControl SetResolution return false");
                }

                // Waits 600 ms after each switch before reading the mode back.
                System.Threading.Thread.Sleep(600);

                int curWidth = 0;
                int curHeight = 0;

                temp = GetCurrentResolution(ref curWidth, ref curHeight);
                if (temp != true)
                {
                    Writefile("ResolutionControl GetCurrentResolution wrong");
                }

                // Only a mismatch between the mode read back and the one requested raises
                // Error_num; failed calls are logged but not counted.
                if (curWidth != ResolutionArray[i].Width || curHeight != ResolutionArray[i].Height)
                {
                    string str = string.Format("ResolutionControl SetResolution Wrong {0} != {1} || {2} != {3}", curWidth, ResolutionArray[i].Width, curHeight, ResolutionArray[i].Height);
                    Writefile(str);

                    this.Error_num++;
                }
                i++;

            }
        }

        #endregion
    }
}
