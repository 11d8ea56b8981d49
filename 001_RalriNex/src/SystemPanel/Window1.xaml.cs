/*
 * A full-screen overlay window that hosts a RalriNexClass control on a canvas, with a logo at the
 * top left and a close image at the top right. The constructor sizes everything to the primary
 * screen, copies localized strings from ControlDeck.ini into Application.Current.Properties and
 * wires the mouse handlers. OnSourceInitialized keeps a single instance through a named event and
 * hooks window messages for display, power, session and custom requests. The exit paths (close
 * image, Escape, double click, deactivation, service mode, QuitOnOtherToolsRun) share one
 * sequence: unregister notifications, call Space3DOnQuit, then Close. Window_Closing cancels that
 * first Close to run the fade-out, and the storyboard's Completed handler closes the window for
 * good, while the shared "IgnoreDeactive" flag stops deactivation from starting a second exit.
 */
using RalriNex;
using MUI;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Threading;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace SystemPanel
{
    public partial class Window1 : Window
    {
        /// <summary>
        /// Relative folder prefix joined with LOGO.png and close.png to build the relative Uris for
        /// the two images.
        /// </summary>
        private static readonly string IMAGE_PATH = "./images/";
        /// <summary>
        /// Close image size in device-independent units; the image is anchored at the top right of
        /// LayoutRoot.
        /// </summary>
        private static readonly double CLOSE_WIDTH = 70;
        private static readonly double CLOSE_HEIGHT = 46;
        /// <summary>
        /// Logo size in device-independent units; the logo is anchored at the top left of
        /// LayoutRoot.
        /// </summary>
        private static readonly double LOGO_WIDTH = 180;
        private static readonly double LOGO_HEIGHT = 40;
        /// <summary>
        /// Read once when the type initializes and used only by the constructor; later display
        /// changes resize from ActualWidth and ActualHeight instead.
        /// </summary>
        static double SCREEN_HEIGHT = SystemParameters.PrimaryScreenHeight;
        static double SCREEN_WIDTH = SystemParameters.PrimaryScreenWidth;
        /// <summary>
        /// Half the window width and height, for example 960 and 540 for a 1920x1080 screen;
        /// recomputed on WM_DISPLAYCHANGE and on session logon.
        /// </summary>
        public static volatile float ScreenHorizontalMiddle = (float)SCREEN_WIDTH / 2.0f;
        public static volatile float ScreenVerticalMiddle = (float)SCREEN_HEIGHT / 2.0f;
        /// <summary>
        /// Set to this instance at the end of the constructor, next to
        /// Application.Current.MainWindow.
        /// </summary>
        public static Window MainWindow = null;
        /// <summary>
        /// Copied from the constructor argument; when true the window starts hidden and closes
        /// itself right after OnSourceInitialized registers its notifications.
        /// </summary>
        private static bool IsRunByService = false;
        /// <summary>
        /// Becomes true once OnContentRendered has run.
        /// </summary>
        private static bool IsWindowShowed = false;
        /// <summary>
        /// Loaded from DragHand.cur in the current working directory; null when loading fails, and
        /// the Hand cursor is then used while dragging.
        /// </summary>
        private static System.Windows.Input.Cursor DragCursor = null;


        //canvas for show rollbar only
        Canvas RollBarCanvas;
        /// <summary>
        /// The hosted control, which receives the press Y position, drag positions, arrow keys,
        /// fade and quit calls, and update names chosen by message type.
        /// </summary>
        RalriNexClass ralriNex;
        Image CloseButton;
        Image Logo;

        /// <summary>
        /// Handle from RegisterPowerChangeMessage that every exit path passes back to
        /// UnRegisterPowerChangeMessage; it stays IntPtr.Zero if registration threw.
        /// </summary>
        private IntPtr PowerRegisterHandle;

        //For Detect DisplayChange
        public System.Windows.Interop.HwndSource Hwnd = null;
        /// <summary>
        /// Duration in seconds passed to DoSimpleAnimation when a drag ends.
        /// </summary>
        private double ShakeTime = 0.3;

        //For mouse control
        private bool IsDragging = false;
        /// <summary>
        /// Set on a left press when ralriNex reports the mouse over its bar and cleared on release;
        /// while true, the LayoutRoot drag handling is skipped.
        /// </summary>
        private bool InBarArea = false;
        /// <summary>
        /// Last left-press position relative to LayoutRoot; set to null on release so MouseMove
        /// ignores movement that no press started.
        /// </summary>
        private System.Nullable<Point> MouseDownPos = new Point(0, 0);
        /// <summary>
        /// Counts small moves after a press, for example five moves each within 5 units of the
        /// press leave the count at 5, so the sixth move starts the drag.
        /// </summary>
        private int MouseMoveTimes = 0;
        /// <summary>
        /// Move events allowed before a drag begins; a move beyond MoveOffset jumps the count
        /// straight to this value.
        /// </summary>
        private int MOVETIMES = 5;
        /// <summary>
        /// Distance on either axis from the press point beyond which the next move event starts a
        /// drag.
        /// </summary>
        private double MoveOffset = 5.0;

        //For screeen fadeout/fadein effect
        Storyboard FadeOutStoryboard = new Storyboard();
        Storyboard FadeOutStoryboardForBrightness = new Storyboard();
        /// <summary>
        /// The close fade starts after FADEOUT_TIME / 2 and runs another FADEOUT_TIME / 2, so the
        /// window finally closes about 1 second after the first Close.
        /// </summary>
        private readonly double FADEOUT_TIME = 1.0;
        /// <summary>
        /// Duration used for stops 0, 2 and 4 when fading in, and for every stop in
        /// ColorAnimationFadeOut.
        /// </summary>
        private readonly double FADEIN_TIME = 0.3;
        /// <summary>
        /// Lets Window_Closing pass a Close through only after FadeOutStoryboard has completed.
        /// </summary>
        private bool isFadeOutCompleted = false;

        /// <summary>
        /// Set by the close image and by Escape; it blocks the auto-exit and double-click exits and
        /// any repeated Escape.
        /// </summary>
        private bool IsClosing = false;

        /// <summary>
        /// When runForService is true the window is built the same way but stays minimized, hidden
        /// and not hit-testable.
        /// </summary>
        public Window1(bool runForService)
        {
            InitializeComponent();
            IsRunByService = runForService;

            if (IsRunByService)
            {
                this.WindowState = WindowState.Minimized;
                this.Topmost = false;
                this.Visibility = Visibility.Hidden;
                this.IsHitTestVisible = false;
            }

            //Set Windows Size
            this.Width = Window1.SCREEN_WIDTH;
            this.Height = Window1.SCREEN_HEIGHT;
            // LayoutRoot matches the window size, and RollBarCanvas and ralriNex's outer size are
            // copied from LayoutRoot further down.
            LayoutRoot.Width = this.Width;
            LayoutRoot.Height = this.Height;

            // Starts the background fade-in during construction; a failure only shows a message
            // box, and construction continues.
            try
            {
                Activate();
                ColorAnimationFadeIn();
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("Exception on ColorAnimation" + e.ToString());
            }


            // The user's UI language id picks which strings MUIString reads from ControlDeck.ini.
            UInt32 languageId = GetUserDefaultUILanguage();

            MUIString muiString = new MUIString("ControlDeck.ini", languageId);

            String title_bright = muiString.GetString("TITLE_BRIGHTNESS");
            // Only TITLE_BRIGHTNESS is tested; if it is null or empty for the user's language, the
            // whole MUIString is rebuilt with the fixed id 1033, and every key below is read from
            // it.
            if (title_bright == "" || title_bright == null || title_bright == String.Empty)
                muiString = new MUIString("ControlDeck.ini", 1033);

            // Stored in Application.Current.Properties so other parts of the program can read them
            // by key.
            Application.Current.Properties["TITLE_BRIGHTNESS"] = muiString.GetString("TITLE_BRIGHTNESS");
            Application.Current.Properties["TITLE_VOLUME"] = muiString.GetString("TITLE_VOLUME");
            Application.Current.Properties["TITLE_RESOLUTION"] = muiString.GetString("TITLE_RESOLUTION");
            Application.Current.Properties["TITLE_ASUSAPPLICATION"] = muiString.GetString("TITLE_ASUSAPPLICATION");
            
            Application.Current.Properties["BUBBLE_CURRENTBOOTTIME"] = muiString.GetString("BUBBLE_CURRENTBOOTTIME");
            Application.Current.Properties["MSG_RESOLUTION_NOTIFY"] = muiString.GetString("MSG_RESOLUTION_NOTIFY");
            Application.Current.Properties["MSG_RESOLUTION_COUNTDOWN"] = muiString.GetString("MSG_RESOLUTION_COUNTDOWN");
           

            // Must exist before any auto-exit handler runs, because those handlers cast it
            // straight to bool; it becomes true once any close starts.
            Application.Current.Properties["IgnoreDeactive"] = false;

            // Native initialization from Brightness.dll, called once before the layout is built.
            SystemPanel.Window1.BrightnessControlInit();
            // Defaults to false and becomes true only when Detect3264 returns exactly "64"; a null
            // result leaves it false.
            Application.Current.Properties["64Bit"] = false;
            string sys = SystemPanel.Window1.Detect3264();
            if(sys=="64")Application.Current.Properties["64Bit"] = true;

            //Canvas of Screen Layout Logo
            string localpath = IMAGE_PATH + "LOGO.png";
            // The logo is pinned to the top-left corner; the WTS logon handler pins it there again
            // after a resize.
            Logo = new Image();
            Logo.Width = LOGO_WIDTH;
            Logo.Height = LOGO_HEIGHT;
            BitmapImage bmp = new BitmapImage(new Uri(localpath, UriKind.Relative));
            Logo.Source = bmp;
            LayoutRoot.Children.Add(Logo);
            Canvas.SetTop(Logo, 0);
            Canvas.SetLeft(Logo, 0);

            //Canvas of Screen Layout CloseButton
            localpath = IMAGE_PATH + "close.png";
            // The close image is pinned to the top-right corner; a left press on it starts the
            // close sequence.
            CloseButton = new Image();
            CloseButton.Width = CLOSE_WIDTH;
            CloseButton.Height = CLOSE_HEIGHT;
            BitmapImage bmp1 = new BitmapImage(new Uri(localpath, UriKind.Relative));
            CloseButton.Source = bmp1;
            CloseButton.Cursor = System.Windows.Input.Cursors.Hand;
            LayoutRoot.Children.Add(CloseButton);
            Canvas.SetTop(CloseButton, 0);
            Canvas.SetRight(CloseButton, 0);
            CloseButton.MouseLeftButtonDown += new MouseButtonEventHandler(CloseButton_MouseLeftButtonDown);

            //Canvas of Screen Layout CanvasRect
            RollBarCanvas = new Canvas();
            // ralriNex sits at 0,0 inside a canvas the full size of LayoutRoot, and that canvas is
            // added after the logo and close image.
            ralriNex = new RalriNexClass();
            RollBarCanvas.Children.Add(ralriNex);
            Canvas.SetTop(ralriNex, 0);
            Canvas.SetLeft(ralriNex, 0);
            RollBarCanvas.Width = LayoutRoot.Width;
            RollBarCanvas.Height = LayoutRoot.Height;
            // Tells the control the size of the outer area; WM_DISPLAYCHANGE and logon update it
            // later through SetOutCanvas.
            ralriNex.OutCanvasWidth = LayoutRoot.Width;
            ralriNex.OutCanvasHeight = LayoutRoot.Height;
            LayoutRoot.Children.Add(RollBarCanvas);

            RollBarCanvas.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            RollBarCanvas.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            // drag cursor
            try
            {
                // The path depends on the process's current directory rather than the executable's
                // folder; any failure leaves DragCursor null.
                DragCursor = new System.Windows.Input.Cursor(Directory.GetCurrentDirectory() + @"\DragHand.cur");
            }
            catch (Exception e)
            {
                DragCursor = null;
            }
            // A left press reaches RollBarCanvas before it bubbles to LayoutRoot, so InBarArea is
            // already set when LayoutRoot_MouseLeftButtonDown runs for the same press.
            RollBarCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(RollBarCanvas_MouseLeftButtonDown);
            LayoutRoot.MouseLeftButtonDown += new MouseButtonEventHandler(LayoutRoot_MouseLeftButtonDown);
            LayoutRoot.MouseLeftButtonUp += new MouseButtonEventHandler(LayoutRoot_MouseLeftButtonUp);
            LayoutRoot.MouseMove += new MouseEventHandler(LayoutRoot_MouseMove);
            // A double click anywhere in the window can close it, unless the pointer is over
            // ralriNex.
            MouseDoubleClick += new MouseButtonEventHandler(Window1_MouseDoubleClick);

            // CreateAnimation also subscribes Window_Closing, so it must run before anything calls
            // Close, or the fade-out gate would be missing.
            CreateAnimation();

            Window1.MainWindow = this;
            Application.Current.MainWindow = this;
        }

        /// <summary>
        /// Ignored while the right button is down; otherwise it exits only when neither
        /// GetMouseOverState nor IsMouseOver reports the pointer over ralriNex.
        /// </summary>
        private void Window1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
            {
                return;
            }
            if ((ralriNex.GetMouseOverState() || ralriNex.IsMouseOver) == false)
            {
                this.IsHitTestVisible = false;

                // ignore LostFocus / Deactived event
                bool ignoreDeactive = (bool)Application.Current.Properties["IgnoreDeactive"];

                // IsClosing is not set here; a later deactivation is blocked because
                // Window_Closing sets IgnoreDeactive on this Close.
                if (!IsClosing && !ignoreDeactive)
                {
                    try
                    {
                        // Errors are swallowed, including a null Hwnd, so Close is still reached.
                        Window1.UnRegisterPowerChangeMessage(PowerRegisterHandle);
                        Window1.WTSUnRegisterSessionNotification(Hwnd.Handle);
                    }
                    catch (Exception except)
                    { }

                    if (ralriNex != null)
                        ralriNex.Space3DOnQuit();
                    Close();
                }

            }

        }

        /// <summary>
        /// Subscribes the auto-exit handlers only after the first render, so losing focus during
        /// startup does not close the window.
        /// </summary>
        private void OnContentRendered(object sender, EventArgs e)
        {
            if (!IsRunByService)
            {
                this.Visibility = Visibility.Visible;
                this.Focusable = true;
                Keyboard.Focus(this);
            }
            IsWindowShowed = true;

            // Both events can fire for one loss of focus; the first one calls Close,
            // Window_Closing sets IgnoreDeactive, and the second one then returns without doing
            // anything.
            Deactivated += new EventHandler(Window1_AutoExit);
            LostKeyboardFocus += new KeyboardFocusChangedEventHandler(Window1_AutoExit);
        }
        /// <summary>
        /// Runs the shared exit sequence unless a close is already under way or IgnoreDeactive is
        /// true.
        /// </summary>
        private void Window1_AutoExit(object sender, EventArgs e)
        {
            // ignore LostFocus / Deactived event
            bool ignoreDeactive = (bool)Application.Current.Properties["IgnoreDeactive"];

            if (!IsClosing && !ignoreDeactive)
            {
                try
                {
                    Window1.UnRegisterPowerChangeMessage(PowerRegisterHandle);
                    Window1.WTSUnRegisterSessionNotification(Hwnd.Handle);
                }
                catch (Exception except)
                { }

                if (ralriNex != null)
                    ralriNex.Space3DOnQuit();
                Close();
            }
        }

        /// <summary>
        /// With from left null, each animation starts from the stop's current animated color, so a
        /// fade can begin partway through another. HoldEnd keeps the final color after the
        /// animation ends. The target must be the window's GradientBrush background with at least
        /// five stops.
        /// </summary>
        private void AddColorAnimation(ParallelTimeline timeline,
                                       double timelength,
                                       Color? from,
                                       Color to,
                                       DependencyObject target,
                                       PropertyPath property)
        {
            ColorAnimation ca = new ColorAnimation();
            ca.Duration = new Duration(TimeSpan.FromSeconds(timelength));
            if (from.HasValue)
            {
                ca.From = from;
            }
            ca.To = to;
            ca.FillBehavior = FillBehavior.HoldEnd;
            Storyboard.SetTarget(ca, target);
            Storyboard.SetTargetProperty(ca, property);
            timeline.Children.Add(ca);
        }

        /// <summary>
        /// Builds the close fade once and subscribes the Closing gate; every stop goes to
        /// transparent black between 0.5 and 1.0 seconds after Begin.
        /// </summary>
        private void CreateAnimation()
        {
            Closing += new System.ComponentModel.CancelEventHandler(Window_Closing);

            ParallelTimeline animation = new ParallelTimeline();
            animation.BeginTime = TimeSpan.FromSeconds(FADEOUT_TIME / 2);
            AddColorAnimation(animation, FADEOUT_TIME / 2, null,
                              Color.FromArgb(0, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[0].(GradientStop.Color)"));



            AddColorAnimation(animation, FADEOUT_TIME / 2, null,
                              Color.FromArgb(0, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[1].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEOUT_TIME / 2, null,
                              Color.FromArgb(0, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[2].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEOUT_TIME / 2, null,
                              Color.FromArgb(0, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[3].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEOUT_TIME / 2, null,
                              Color.FromArgb(0, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[4].(GradientStop.Color)"));
            FadeOutStoryboard.Children.Add(animation);
            // Completion is what finally lets the window close, through
            // FadeOutStoryboard_Completed.
            FadeOutStoryboard.Completed += new EventHandler(FadeOutStoryboard_Completed);
            FadeOutStoryboardForBrightness.Children.Add(animation);

        }

        /// <summary>
        /// Stops 0, 2 and 4 reach alphas 255, 155 and 255 in 0.3 seconds, while stops 1 and 3 reach
        /// alpha 215 in 0.5 seconds. A new storyboard is built on every call, and by default Begin
        /// replaces any running animation on the same stops.
        /// </summary>
        public void ColorAnimationFadeIn()
        {
            ParallelTimeline animation = new ParallelTimeline();

            // Animate Fade In
            AddColorAnimation(animation, FADEIN_TIME, null,
                              Color.FromArgb(255, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[0].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEOUT_TIME / 2, null,
                              Color.FromArgb(215, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[1].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEIN_TIME, null,
                              Color.FromArgb(155, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[2].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEOUT_TIME / 2, null,
                              Color.FromArgb(215, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[3].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEIN_TIME, null,
                              Color.FromArgb(255, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[4].(GradientStop.Color)"));


            Storyboard FadeInStoryboard = new Storyboard();
            FadeInStoryboard.Children.Add(animation);
            FadeInStoryboard.Begin();
        }
        
        /// <summary>
        /// Fades every stop to alpha 0 in 0.3 seconds; it has no Completed handler, so it never
        /// closes the window.
        /// </summary>
        public void ColorAnimationFadeOut()
        {
            ParallelTimeline animation = new ParallelTimeline();
  
            // Animate Fade Out
            AddColorAnimation(animation, FADEIN_TIME, null,
                              Color.FromArgb(0, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[0].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEIN_TIME, null,
                              Color.FromArgb(0, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[1].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEIN_TIME, null,
                              Color.FromArgb(0, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[2].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEIN_TIME, null,
                              Color.FromArgb(0, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[3].(GradientStop.Color)"));

            AddColorAnimation(animation, FADEIN_TIME, null,
                              Color.FromArgb(0, 0, 0, 0), this,
                              new PropertyPath("(Window.Background).(GradientBrush.GradientStops)[4].(GradientStop.Color)"));


            Storyboard FadeInStoryboard = new Storyboard();
            FadeInStoryboard.Children.Add(animation);
            FadeInStoryboard.Begin();
        }

        /// <summary>
        /// Takes an object argument and casts it with as; a non-Window1 argument becomes null and
        /// the call throws.
        /// </summary>
        private static void ColorAnimationProc(Object data)
        {
            Window1 thewindow = data as Window1;
            thewindow.ColorAnimationFadeIn();
        }
        /// <summary>
        /// The flag is set before Close so that Window_Closing lets this second Close through.
        /// </summary>
        private void FadeOutStoryboard_Completed(object sender, EventArgs e)
        {
            isFadeOutCompleted = true;
            Close();
        }
        /// <summary>
        /// Trace: the first Close begins the fade and ralriNex's fade and cancels; at about 1.0
        /// seconds Completed calls Close again, and the flag now allows it.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Application.Current.Properties["IgnoreDeactive"] = true;
            if (!isFadeOutCompleted)
            {
                // A close request during a running fade-out only waits for it to finish.
                if (FadeOutStoryboard.GetCurrentState() != ClockState.Active)
                {
                    FadeOutStoryboard.Begin();
                    ralriNex.FadeOutAnimation(FADEOUT_TIME);
                }
                e.Cancel = true;
            }
        }
        /// <summary>
        /// Blocks further clicks on the image, the canvas and the window, and sets both closing
        /// flags before exiting, so deactivation cannot start a second exit.
        /// </summary>
        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LayoutRoot.IsHitTestVisible = false;
            CloseButton.IsHitTestVisible = false;
            this.IsHitTestVisible = false;
            IsClosing = true;

            // ignore LostFocus / Deactived event
            Application.Current.Properties["IgnoreDeactive"] = true;

            try
            {
                Window1.UnRegisterPowerChangeMessage(PowerRegisterHandle);
                Window1.WTSUnRegisterSessionNotification(Hwnd.Handle);
            }
            catch (Exception except)
            { }
            // ralriNex is not null-checked here; it is assigned in the constructor before this
            // handler is attached.
            ralriNex.Space3DOnQuit();
            Close();
        }

        /// <summary>
        /// Marks that this press began over the bar, so LayoutRoot's handlers leave the bar to
        /// handle the gesture itself.
        /// </summary>
        private void RollBarCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ralriNex.GetMouseOverState())
            {
                InBarArea = true;
            }
        }

        /// <summary>
        /// The sender is LayoutRoot, so the cast assumes it is a Canvas. Each press resets the move
        /// count and any leftover drag state. Outside the bar, the press Y position goes to
        /// ralriNex and the drag cursor is shown.
        /// </summary>
        private void LayoutRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Canvas canvas = sender as Canvas;
            MouseDownPos = e.GetPosition(canvas);
            MouseMoveTimes = 0;
            if (IsDragging)
            {
                IsDragging = false;
            }
            if (!InBarArea)
            {
                ralriNex.MouseYPosition = e.GetPosition(canvas).Y;
                if (DragCursor == null)
                {
                    canvas.Cursor = System.Windows.Input.Cursors.Hand;
                }
                else
                {
                    canvas.Cursor = DragCursor;
                }
            }
        }
        /// <summary>
        /// The shake animation runs only if a drag actually started. Clearing MouseDownPos and
        /// releasing capture end the gesture whether or not one did.
        /// </summary>
        private void LayoutRoot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Canvas canvas = sender as Canvas;
            InBarArea = false;
            if (IsDragging)
            {
                ralriNex.DoSimpleAnimation(ShakeTime);
                IsDragging = false;
            }

            MouseDownPos = null;
            if (canvas.IsMouseCaptured) canvas.ReleaseMouseCapture();
            canvas.Cursor = System.Windows.Input.Cursors.Arrow;

        }

        private void LayoutRoot_MouseMove(object sender, MouseEventArgs e)
        {
            Canvas canvas = sender as Canvas;
            // No drag starts without a recorded press, with the button up, or when the press began
            // on the bar.
            if (e.LeftButton == MouseButtonState.Pressed && !InBarArea && MouseDownPos != null)
            {
                if (MouseMoveTimes < MOVETIMES)
                {
                    Point p = e.GetPosition(canvas);
                    // A move larger than MoveOffset on either axis, for example 8 units right from
                    // the press point, forces the count to MOVETIMES so that the next move event
                    // starts the drag.
                    if (Math.Abs(p.X - MouseDownPos.Value.X) > MoveOffset
                        || Math.Abs(p.Y - MouseDownPos.Value.Y) > MoveOffset)
                    {
                        MouseMoveTimes = MOVETIMES;
                        return;
                    }
                    MouseMoveTimes++;
                    return;
                }


                IsDragging = true;
                if (!canvas.IsMouseCaptured)
                {
                    // Capture keeps the move and up events coming to LayoutRoot even after the
                    // pointer leaves it.
                    canvas.CaptureMouse();
                }

            }
            if (IsDragging && !InBarArea)
            {
                if (e.LeftButton == MouseButtonState.Pressed && !InBarArea)
                {
                    // Each move during a drag passes the current Y position to ralriNex.
                    ralriNex.PutBarOnPosition(e.GetPosition(canvas).Y);
                    IsDragging = true;
                }
            }
        }
        /// <summary>
        /// Runs once the native window exists, which is the first point where an HwndSource and
        /// hook can be obtained.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            bool isCreatedNew = false;
            String handleName = "SystemPanelOnlyOneInstance";
            try
            {
                // The named event lives as long as the static field holds it; a second process
                // sees isCreatedNew false, and a creation failure is treated the same way, so that
                // instance closes through the fade.
                OneInstanceEventHandle = new EventWaitHandle(
                    false,
                    EventResetMode.ManualReset,
                    handleName,
                    out isCreatedNew);
            }
            catch (Exception except)
            {
                isCreatedNew = false;
            }

            if (!isCreatedNew)
            {
                this.Close();
            }


            if (!IsRunByService)
            {
                this.Visibility = Visibility.Visible;
                this.Focusable = true;
                Keyboard.Focus(this);
            }

            // The hook and the two notification registrations are made once; registration failures
            // are swallowed and leave PowerRegisterHandle at zero.
            if (Hwnd == null)
            {
                Hwnd = (HwndSource)HwndSource.FromVisual(this);
                Hwnd.AddHook(HandleWindowMessageHook);
                try
                {
                    PowerRegisterHandle = Window1.RegisterPowerChangeMessage(Hwnd.Handle);
                }
                catch (Exception except)
                { }
                try
                {
                    Window1.WTSRegisterSessionNotification(Hwnd.Handle, Window1.NOTIFY_FOR_THIS_SESSION);
                }
                catch (Exception except)
                { }
            }

            // A service-started instance registers and then exits right away, through the same
            // sequence as the other exits.
            if (IsRunByService)
            {
                try
                {
                    Window1.UnRegisterPowerChangeMessage(PowerRegisterHandle);
                    Window1.WTSUnRegisterSessionNotification(Hwnd.Handle);
                }
                catch (Exception except)
                { }

                if (ralriNex != null)
                    ralriNex.Space3DOnQuit();
                Close();
            }

        }


        /// <summary>
        /// Escape closes at most once, Up and Down move the bar with the key's repeat flag, and
        /// every key is still passed to base.OnKeyDown.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs args)
        {
            switch (args.Key)
            {
                case Key.Escape:
                    this.IsHitTestVisible = false;
                    // ignore LostFocus / Deactived event
                    Application.Current.Properties["IgnoreDeactive"] = true;
                    // A second Escape during closing only breaks, so the notifications are not
                    // unregistered twice.
                    if (!IsClosing)
                    {
                        IsClosing = true;
                    }
                    else
                        break;

                    try
                    {
                        Window1.UnRegisterPowerChangeMessage(PowerRegisterHandle);
                        Window1.WTSUnRegisterSessionNotification(Hwnd.Handle);
                    }
                    catch (Exception except)
                    { }


                    if (ralriNex != null)
                        ralriNex.Space3DOnQuit();
                    Close();

                    break;

                case Key.Up:
                    if (ralriNex != null)
                    {
                        ralriNex.RollBarUpDown(false, args.IsRepeat);
                    }
                    break;
                case Key.Down:
                    if (ralriNex != null)
                    {
                        ralriNex.RollBarUpDown(true, args.IsRepeat);
                    }
                    break;
                case Key.Right:
                    break;
                default:
                    break;
            }

            base.OnKeyDown(args);
        }

        /// <summary>
        /// Has a mouse-button handler signature; it hides and minimizes the window without closing
        /// it.
        /// </summary>
        public void MinimizeWindow(Object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
            this.Visibility = System.Windows.Visibility.Hidden;
            
        }

        /// <summary>
        /// Public entry point for running the shared exit sequence from outside this window.
        /// </summary>
        public void QuitOnOtherToolsRun()
        {
            try
            {
                Window1.UnRegisterPowerChangeMessage(PowerRegisterHandle);
                Window1.WTSUnRegisterSessionNotification(Hwnd.Handle);
            }
            catch (Exception except)
            { }


            if (ralriNex != null)
                ralriNex.Space3DOnQuit();
            Close();
        }


        #region Windows System APIs

        /// <summary>
        /// Sequential layout matching what SendInput expects for a mouse input; type 0 selects
        /// mouse input.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT
        {
            public int type;
            public MOUSEINPUT mi;
        };
        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public int mouseData;
            public int dwFlags;
            public int time;
            public IntPtr dwExtraInfo;
        };

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }
        /// <summary>
        /// Native call made once from the constructor.
        /// </summary>
        [DllImport("Brightness.dll")]
        public static extern Boolean BrightnessControlInit();

        [DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr FindWindow([MarshalAs(UnmanagedType.LPTStr)]string lpClassName, [MarshalAs(UnmanagedType.LPTStr)] string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int SendMessage(IntPtr hwnd, uint wMsg, int wParam, int lParam);

        [DllImport("user32.dll")]
        static extern void SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// Returns the language id of the user's UI language, which selects the MUIString strings.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern UInt32 GetUserDefaultUILanguage();


        /// <summary>
        /// Registers hwnd for power-setting messages and returns a handle that must be kept for
        /// unregistration.
        /// </summary>
        [DllImport("P4GControl.dll")]
        public static extern IntPtr RegisterPowerChangeMessage(IntPtr hwnd);

        [DllImport("P4GControl.dll")]
        public static extern long UnRegisterPowerChangeMessage(IntPtr handle);

        /// <summary>
        /// Called with NOTIFY_FOR_THIS_SESSION, so only this session's changes arrive as
        /// WM_WTSSESSION_CHANGE.
        /// </summary>
        [DllImport("WtsApi32.dll")]
        static extern bool WTSRegisterSessionNotification(IntPtr hWnd, UInt32 dwFlags);

        [DllImport("WtsApi32.dll")]
        static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern int GetForegroundWindow();

        [DllImport("kernel32.dll")]
        static extern int GetCurrentThreadId();

        [DllImport("user32.dll")]
        static extern bool AttachThreadInput(int idAttach, int idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(IntPtr hwnd, out int id);


        /// <summary>
        /// cbSize must be the size of one INPUT, which the hook passes as Marshal.SizeOf(inp[0]).
        /// </summary>
        [DllImport("User32.dll", SetLastError = true)]
        public static extern int SendInput(int nInputs, INPUT[] pInputs, int cbSize);
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll")]
        static extern bool SetCursorPos(Int32 x, Int32 y);
        /// <summary>
        /// Flag value 0 limits session notifications to the current session.
        /// </summary>
        private const UInt32 NOTIFY_FOR_THIS_SESSION = 0;

        private const int WM_WTSSESSION_CHANGE = 0x2b1;
        /// <summary>
        /// The wParam value of WM_WTSSESSION_CHANGE that the hook treats as a logon.
        /// </summary>
        private const int WTS_SESSION_LOGON = 0x5;
        
        public const int WM_DISPLAYCHANGE = 0x7e;
        /// <summary>
        /// Private messages in the WM_USER range, 0x400 plus an offset, dispatched in
        /// HandleWindowMessageHook.
        /// </summary>
        private const int WM_USER_MAXIMUM_WINDOW = 0x401;
        private const int WM_USER_BRIGHTNESS_CHANGE = 0x402;
        private const int WM_SET_CONTROL_DECK_FOCUS = 0x041e;
        public const int WM_POWERBROADCAST = 0x0218;
        public const int PBT_POWERSETTINGCHANGE = 0x8013;
        public const int WM_WINDOWPOSCHANGED = 0x0047;
        public const int WM_WINDOWPOSCHANGING = 0x0046;

        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSCOMMAND = 0x112;

        private const Int32 MOUSEEVENTF_RIGHTDOWN = 0x8008;
        private const Int32 MOUSEEVENTF_RIGHTUP = 0x8010;
        private const Int32 MOUSEEVENTF_MOVE = 0x8001;
        /// <summary>
        /// The hook puts half of this value, 32768, into dy for each synthetic mouse input.
        /// </summary>
        private const Int32 SCREEN_WIDTH_MOUSEEVENT = 65536;
        private const Int32 SCREEN_HEIGHT_MOUSEEVENT = 65536;


        #endregion

        //single instance
        static System.Threading.EventWaitHandle OneInstanceEventHandle;

        /// <summary>
        /// Returns IntPtr.Zero and never sets handled, so WPF still processes every message after
        /// this hook.
        /// </summary>
        protected IntPtr HandleWindowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_WINDOWPOSCHANGING:
                case WM_WINDOWPOSCHANGED:

                    break;

                case WM_DISPLAYCHANGE:

                    if (ralriNex != null)
                        ralriNex.Space3DOnUpdate("ResolutionControlBar");

                    // Re-fits the canvases and the control to the window's actual size; for
                    // example at 1280x720 the middles become 640 and 360.
                    LayoutRoot.Width = this.ActualWidth;
                    LayoutRoot.Height = this.ActualHeight;
                    if (ralriNex != null)
                        ralriNex.SetOutCanvas(this.ActualWidth, this.ActualHeight);
                    RollBarCanvas.Width = LayoutRoot.Width;
                    RollBarCanvas.Height = LayoutRoot.Height;
                    ScreenHorizontalMiddle = (float)this.ActualWidth / 2.0f;
                    ScreenVerticalMiddle = (float)this.ActualHeight / 2.0f;


                    break;
                case WM_POWERBROADCAST:
                    switch (wParam.ToInt32())
                    {
                        // Only the power-setting change sub-code is acted on; other power
                        // broadcasts fall through.
                        case PBT_POWERSETTINGCHANGE:
                            if (ralriNex != null)
                                ralriNex.Space3DOnUpdate("Power4GearControlBar");
                            break;
                    }
                    break;

                case WM_WTSSESSION_CHANGE:
                    // On logon the layout is resized as for a display change, the logo and close
                    // image are pinned again, and the window is brought to the foreground.
                    if (wParam.ToInt32() == WTS_SESSION_LOGON)
                    {
                        if (ralriNex != null)
                            ralriNex.Space3DOnUpdate("ResolutionControlBar");

                        LayoutRoot.Width = this.ActualWidth;
                        LayoutRoot.Height = this.ActualHeight;
                        if (ralriNex != null)
                            ralriNex.SetOutCanvas(this.ActualWidth, this.ActualHeight);
                        RollBarCanvas.Width = LayoutRoot.Width;
                        RollBarCanvas.Height = LayoutRoot.Height;
                        Canvas.SetTop(CloseButton, 0);
                        Canvas.SetRight(CloseButton, 0);
                        Canvas.SetTop(Logo, 0);
                        Canvas.SetLeft(Logo, 0);
                        ScreenHorizontalMiddle = (float)this.ActualWidth / 2.0f;
                        ScreenVerticalMiddle = (float)this.ActualHeight / 2.0f;


                        SetForegroundWindow(Hwnd.Handle);
                    }

                    break;
                case WM_USER_MAXIMUM_WINDOW:
                    // Shows the window maximized and brings it to the foreground, even in service
                    // mode.
                    this.WindowState = WindowState.Maximized;
                    this.Visibility = Visibility.Visible;

                    SetForegroundWindow(Hwnd.Handle);


                    break;
                case WM_USER_BRIGHTNESS_CHANGE:
                    if (ralriNex != null)
                        ralriNex.Space3DOnUpdate("BrightnessControlBar");
                    break;
                case WM_SYSKEYDOWN:

                    break;
                // Saves the cursor position, sends three synthetic inputs (move, right down, right
                // up), then puts the cursor back; handled stays false, so the system command
                // itself still runs.
                case WM_SYSCOMMAND:

                    POINT lpPoint;
                    GetCursorPos(out lpPoint);

                    INPUT[] inp = new INPUT[3];
                    inp[0].type = 0;
                    inp[0].mi.dwFlags = MOUSEEVENTF_MOVE;
                    inp[0].mi.dx = 0;
                    inp[0].mi.dy = SCREEN_HEIGHT_MOUSEEVENT / 2;

                    inp[1].type = 0;
                    inp[1].mi.dwFlags = MOUSEEVENTF_RIGHTDOWN;
                    inp[1].mi.dx = 0;
                    inp[1].mi.dy = SCREEN_HEIGHT_MOUSEEVENT / 2;

                    inp[2].type = 0;
                    inp[2].mi.dwFlags = MOUSEEVENTF_RIGHTUP;
                    inp[2].mi.dx = 0;
                    inp[2].mi.dy = SCREEN_HEIGHT_MOUSEEVENT / 2;

                    SendInput(3, inp, Marshal.SizeOf(inp[0]));
                    SetCursorPos(lpPoint.x, lpPoint.y);

                    break;
                case WM_SET_CONTROL_DECK_FOCUS:

                    // Ignored in service mode; otherwise it activates the window, re-enables
                    // input, maximizes it topmost and gives it keyboard focus.
                    if (!IsRunByService)
                    {
                        Activate();
                        SetForegroundWindow(Hwnd.Handle);

                        this.IsEnabled = true;
                        this.IsHitTestVisible = true;
                        this.Focus();


                        this.WindowState = WindowState.Maximized;
                        this.Topmost = true;
                        this.Focusable = true;
                        this.Visibility = Visibility.Visible;
                        Keyboard.Focus(this);
                    }

                    break;
                default:
                    break;


            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Fades the background to transparent without closing the window.
        /// </summary>
        public void FadeOutForBrightness()
        {
            ColorAnimationFadeOut();

        }
        /// <summary>
        /// Replays the normal fade-in on the same gradient stops.
        /// </summary>
        public void FadeInForBrightness()
        {

            ColorAnimationFadeIn();

        }
        /// <summary>
        /// Queries AddressWidth for each Win32_Processor through WMI and returns the last value as
        /// a string, such as "64". With no processors it returns null.
        /// </summary>
        public static string Detect3264()
        {

            ConnectionOptions Conn = new ConnectionOptions();
            ManagementScope Scope = new ManagementScope(@"\\localhost", Conn);
            ObjectQuery Query = new ObjectQuery("select AddressWidth from Win32_Processor");
            ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Scope, Query);
            ManagementObjectCollection Procs = Searcher.Get();


            string Address = null;

            foreach (ManagementObject Processor in Procs)
            {
                Address = Processor["AddressWidth"].ToString();

            }
            Searcher.Dispose();
            Procs.Dispose();
            return Address;

        }


        /// <summary>
        /// Forwards to ralriNex.TestDll.
        /// </summary>
        private void BeginTest_Click(object sender, RoutedEventArgs e)
        {
            ralriNex.TestDll();

        }
        /// <summary>
        /// Forwards to ralriNex.StopTest.
        /// </summary>
        private void StopTest_Click(object sender, RoutedEventArgs e)
        {
            ralriNex.StopTest();

        }
    }
}
