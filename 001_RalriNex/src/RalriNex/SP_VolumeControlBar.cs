/*
 * Shows and sets the system volume through native calls in Volume.dll, drawing a track, a
 * draggable knob, a percentage bubble and a mute button on one WPF canvas. Init reads the native
 * range and level, builds the visuals and maps the level to a knob position: SCROLL_RANGE_LEFT
 * plus the level's fraction of VolumeRange times SCROLL_RANGE. Dragging the knob or clicking the
 * track runs the reverse mapping and sends the level with SetVolumeValue, and the mute button
 * sends SetVolumeMute. Changes made elsewhere arrive through the registered native callback, which
 * queues OnUpdate on the dispatcher so the redraw runs on the UI thread. VolumeCurrent,
 * VolumeDisplayValue, IsMute and IsDragging are shared by all these paths, and VolumeControlInit
 * runs before any query while VolumeControlFree in OnQuit ends native use.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

using System.Management;


namespace RalriNex
{
    public class SP_VolumeControlBar : SystemPanelBar
    {
        /// <summary>
        /// Levels passed to and read from these entry points share one integer scale, bounded by
        /// GetVolumeMin and GetVolumeMax, which Init caches as doubles.
        /// </summary>
        [DllImport("Volume.dll")]
        public static extern void SetVolumeValue(int volumeValue);

        [DllImport("Volume.dll")]
        public static extern int GetVolumeMin();

        [DllImport("Volume.dll")]
        public static extern int GetVolumeMax();

        [DllImport("Volume.dll")]
        public static extern int GetVolumeCurrent();

        [DllImport("Volume.dll")]
        public static extern bool IsVolumeControlAvailable();

        /// <summary>
        /// Hands Volume.dll a callback; the constructor passes 0 as the second argument. The
        /// delegate must stay referenced for as long as native code may call it, which is why it is
        /// kept in the VolumeChangeCallback field.
        /// </summary>
        [DllImport("Volume.dll")]
        public static extern void RegisterVolumeChangNotify(OnVolumeChange callback, int target);

        [DllImport("Volume.dll")]
        public static extern void SetVolumeMute(bool isMute);

        /// <summary>
        /// Writes the mute state through the ref argument; callers here use the written value and
        /// ignore the returned bool.
        /// </summary>
        [DllImport("Volume.dll")]
        public static extern bool GetVolumeMuteState(ref bool isMute);

        /// <summary>
        /// Called by Init before the range and level queries; VolumeControlFree in OnQuit pairs
        /// with it.
        /// </summary>
        [DllImport("Volume.dll")]
        public static extern void VolumeControlInit();

        [DllImport("Volume.dll")]
        public static extern void VolumeControlFree();

        /// <summary>
        /// SND_FILENAME marks the string as a file path and SND_ASYNC makes PlaySound return at
        /// once while the sound plays, so the combined 0x00020001 lets the click handlers continue
        /// without waiting.
        /// </summary>
        public const int SND_FILENAME = 0x00020000;
        public const int SND_SYNC = 0x00000000;
        public const int SND_ASYNC = 0x00000001;
        [DllImport("winmm.dll")]
        public static extern bool PlaySound(String pszSound, int hmod, int fdwSound);


        #region
        /// <summary>
        /// Shows the percentage bubble and the title only while the bar has focus; the same
        /// BarFocus flag gates the click, drag and knob hover handlers, so an unfocused bar still
        /// shows the level but ignores those inputs.
        /// </summary>
        public override void FocusChanged()
        {
            if (BarFocus)
            {
                BubbleCanvas.Visibility = Visibility.Visible;
                BarTitleLabel.Visibility = Visibility.Visible;
            }
            else
            {
                BubbleCanvas.Visibility = Visibility.Hidden;
                BarTitleLabel.Visibility = Visibility.Hidden;
            }
        }

        public override void OnUpdate()
        {
            bool isMuteHere = false;

            GetVolumeMuteState(ref isMuteHere);
            double currentVolumeHere = GetVolumeCurrent();
            // Rounds to the nearest whole percent. For example, with a range of 65535 a level of
            // 21000 gives 32.04 + 0.5 = 32.54, which is cast to 32.
            int displayValueHere = (int)((currentVolumeHere / VolumeRange) * 100 + 0.5);

            // The mute icon is refreshed only when the native flag differs from the cached one. On
            // unmute the level icon uses the previous VolumeDisplayValue, which the block below
            // refreshes if the level has also changed.
            if (isMuteHere != IsMute)
            {
                IsMute = isMuteHere;
                if (IsMute)
                    MuteButton.Source = MuteBitmap;
                else
                {
                    // Icon bands are 65 and above, 33 to 64, 1 to 32, and exactly 0; the 32 from
                    // the example above gets the lowest nonzero icon. A negative percentage
                    // matches no band and leaves the icon as it was.
                    if (VolumeDisplayValue >= 65)
                        MuteButton.Source = UnMute3Bitmap;
                    else if (VolumeDisplayValue >= 33)
                        MuteButton.Source = UnMute2Bitmap;
                    else if (VolumeDisplayValue >= 1)
                        MuteButton.Source = UnMute1Bitmap;
                    else if (VolumeDisplayValue == 0)
                        MuteButton.Source = UnMute0Bitmap;
                }
            }

            // Everything below runs only when the rounded percentage changes, so sub-percent
            // native changes leave the knob in place and VolumeCurrent at its previous value.
            if (displayValueHere != VolumeDisplayValue)
            {
                VolumeDisplayValue = displayValueHere;
                VolumeCurrent = currentVolumeHere;
                // Forward mapping from level to the knob's left edge; a level halfway through the
                // range puts the knob at 312 plus half of SCROLL_RANGE.
                SlideButtonPosX = SCROLL_RANGE_LEFT + ((VolumeCurrent - VolumeMin) / (VolumeRange)) * SCROLL_RANGE;
                // The filled part of the track is the one-pixel repeat image stretched to the
                // knob's offset from the left limit, so it grows and shrinks with the knob.
                SlideRepeat.Width = SlideButtonPosX - SCROLL_RANGE_LEFT;

                Canvas.SetLeft(SlideButton, SlideButtonPosX);
                // A level that rounds to 0 or 100 percent has the knob snapped to the exact end of
                // its travel, overriding the computed position; the fill and bubble still use
                // SlideButtonPosX.
                if (VolumeDisplayValue == 0)
                    Canvas.SetLeft(SlideButton, SCROLL_RANGE_LEFT);
                if (VolumeDisplayValue == 100)
                    Canvas.SetLeft(SlideButton, SCROLL_RANGE_RIGHT);

                BubbleText.Text = VolumeDisplayValue.ToString();
                // The label offset depends on the digit count so the number stays centred in the
                // bubble: three digits use 12, two use 17 and one uses 22.
                if (VolumeDisplayValue >= 100)
                {
                    Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_1);
                }
                else if (VolumeDisplayValue >= 10) {
                    Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_2);
                }
                else if (VolumeDisplayValue >= 0) {
                    Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_3);
                }

                // While muted the mute icon is left alone; otherwise the level icon follows the
                // new percentage.
                if (!IsMute)
                {
                    if (VolumeDisplayValue >= 65)
                        MuteButton.Source = UnMute3Bitmap;
                    else if (VolumeDisplayValue >= 33)
                        MuteButton.Source = UnMute2Bitmap;
                    else if (VolumeDisplayValue >= 1)
                        MuteButton.Source = UnMute1Bitmap;
                    else if (VolumeDisplayValue == 0)
                        MuteButton.Source = UnMute0Bitmap;
                }

                // Centres the 70-wide bubble over the knob by shifting it left by half the width
                // difference.
                Canvas.SetLeft(BubbleCanvas, SlideButtonPosX - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);
            }
        }

        /// <summary>
        /// Native volume callback. Both arguments are ignored because OnUpdate rereads the native
        /// state itself. It does nothing during a drag, so notifications that arrive while the user
        /// is positioning the knob do not move it.
        /// </summary>
        public void OnVolumeChangeMethod(int currentVolume, int userValue)
        {
            if (!IsDragging)
            {
                // A new delegate is created on each call. BeginInvoke gets null as its argument
                // array because UpdateVolumeBar takes no parameters.
                UpdateVolumeBarCallback = new UpdateVolumeBar(OnUpdate);
                this.Dispatcher.BeginInvoke(UpdateVolumeBarCallback, null);
            }

        }
        #endregion

        #region

        public delegate void OnVolumeChange(int currentVolume, int userValue);
        /// <summary>
        /// Held for the life of the bar so the garbage collector cannot reclaim the delegate while
        /// native code still holds a pointer to it; a delegate referenced only during the P/Invoke
        /// call would be eligible for collection.
        /// </summary>
        private OnVolumeChange VolumeChangeCallback;

        public delegate void UpdateVolumeBar();
        private UpdateVolumeBar UpdateVolumeBarCallback;

        /// <summary>
        /// The range and level are cached as doubles so the mapping arithmetic runs in floating
        /// point, not integer division.
        /// </summary>
        private double VolumeMax;

        private double VolumeMin;

        private double VolumeCurrent;

        private double VolumeRange;

        /// <summary>
        /// Rounded percentage shown in the bubble and used to choose the mute icon; OnUpdate
        /// compares a fresh value against it to decide whether to redraw.
        /// </summary>
        private int VolumeDisplayValue;

        /// <summary>
        /// Local copy of the native mute flag, written in Init, by the mute button and by OnUpdate.
        /// </summary>
        private bool IsMute = false;

        private bool MoveLeft = false;

        /// <summary>
        /// The knob's left edge in canvas coordinates. Its initializer can read the static
        /// SCROLL_RANGE_LEFT because static fields are set before any instance is created.
        /// </summary>
        private double SlideButtonPosX = SCROLL_RANGE_LEFT;

        private double HopDirection = 0;

        private double MousePositionWhenHop = 0;

        private int HopTarget = 0;

        private bool IsHoppingInTrack = false;

        /// <summary>
        /// Init runs before registration, so VolumeControlInit has been called and every visual
        /// that OnUpdate touches exists before the first notification can be queued.
        /// </summary>
        public SP_VolumeControlBar()
        {
            Init();

            VolumeChangeCallback = new OnVolumeChange(OnVolumeChangeMethod);

            // An exception from registration is shown in a message box and construction continues;
            // the bar then gets no external volume notifications.
            try
            {
                RegisterVolumeChangNotify(VolumeChangeCallback, 0);
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("Exception on RegisterVolumeChangNotify " + e, "ControlDeck Exception");
            }
        }

        /// <summary>
        /// Builds the whole visual tree on VolumeCanvas from the native state. Children are added
        /// in drawing order (background, track fill, mute button, knob, bubble, title), so later
        /// ones paint over earlier ones where they overlap.
        /// </summary>
        private void Init()
        {
            SystemPanelBarName = "VolumeControlBar";

            try
            {
                // A failure here is shown in a message box, and Init carries on to the range
                // queries below.
                VolumeControlInit();
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("Exception on VolumeControlInit " + e, "ControlDeck Exception");
            }

            // VolumeRange is the divisor in every level-to-position and level-to-percentage
            // mapping in the class.
            VolumeMax = GetVolumeMax();
            VolumeMin = GetVolumeMin();
            VolumeRange = VolumeMax - VolumeMin;
            VolumeCurrent = GetVolumeCurrent();

            VolumeCanvas = new Canvas();
            VolumeCanvas.Width = BAR_WIDTH;
            VolumeCanvas.Height = BAR_HEIGHT;

            String imgPath = IMAGE_PATH + "Base_Volume.png";

            BackgroundBar = new System.Windows.Controls.Image();
            BackgroundBar.Width = BAR_WIDTH;
            BackgroundBar.Height = BAR_HEIGHT;
            // Every image is loaded from a relative URI built from IMAGE_PATH plus a file name.
            BackgroundBar.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
            VolumeCanvas.Children.Add(BackgroundBar);
            Canvas.SetLeft(BackgroundBar, 0);
            Canvas.SetTop(BackgroundBar, 0);

            // Clicks anywhere on the canvas reach this handler, including presses that bubble up
            // from the knob and the mute button, so the handler filters by position and drag
            // state.
            VolumeCanvas.MouseLeftButtonDown += VolumeCanvas_MouseLeftButtonDown;

            SlideCanvas = new Canvas();
            SlideCanvas.Width = BAR_WIDTH;
            SlideCanvas.Height = BAR_HEIGHT;

            imgPath = IMAGE_PATH + SLIDE_LEFT;

            SlideLeft = new System.Windows.Controls.Image();
            SlideLeft.Width = SLIDE_LEFT_WIDTH;
            SlideLeft.Height = SLIDE_HEIGHT;
            SlideLeft.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
            SlideCanvas.Children.Add(SlideLeft);
            Canvas.SetLeft(SlideLeft, 0);
            Canvas.SetTop(SlideLeft, 0);

            imgPath = IMAGE_PATH + SLIDE_REPEAT;

            SlideRepeat = new System.Windows.Controls.Image();
            SlideRepeat.Width = SLIDE_REPEAT_WIDTH;
            SlideRepeat.Height = SLIDE_HEIGHT;
            SlideRepeat.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
            // Stretch.Fill lets the one-pixel-wide repeat image be widened to any
            // SlideRepeat.Width, which is how the filled track length is drawn.
            SlideRepeat.Stretch = Stretch.Fill;
            SlideCanvas.Children.Add(SlideRepeat);
            // Placed one pixel before the end of the left cap (338 - 1 = 337) so the two images
            // overlap and leave no gap.
            Canvas.SetLeft(SlideRepeat, SLIDE_LEFT_WIDTH - 1);
            Canvas.SetTop(SlideRepeat, 0);

            VolumeCanvas.Children.Add(SlideCanvas);
            Canvas.SetLeft(SlideCanvas, 0);
            Canvas.SetTop(SlideCanvas, 0);

            // Every mute icon variant is loaded once here and swapped into MuteButton.Source as
            // the state changes.
            imgPath = IMAGE_PATH + MUTE_UP;
            MuteUpBitmap = new BitmapImage(new Uri(imgPath, UriKind.Relative));

            imgPath = IMAGE_PATH + MUTE_DOWN;
            MuteDownBitmap = new BitmapImage(new Uri(imgPath, UriKind.Relative));

            imgPath = IMAGE_PATH + MUTE;
            MuteBitmap = new BitmapImage(new Uri(imgPath, UriKind.Relative));

            imgPath = IMAGE_PATH + UNMUTE_0;
            UnMute0Bitmap = new BitmapImage(new Uri(imgPath, UriKind.Relative));

            imgPath = IMAGE_PATH + UNMUTE_1;
            UnMute1Bitmap = new BitmapImage(new Uri(imgPath, UriKind.Relative));

            imgPath = IMAGE_PATH + UNMUTE_2;
            UnMute2Bitmap = new BitmapImage(new Uri(imgPath, UriKind.Relative));

            imgPath = IMAGE_PATH + UNMUTE_3;
            UnMute3Bitmap = new BitmapImage(new Uri(imgPath, UriKind.Relative));

            // The initial mute state comes from the native side. When the bar is not muted, the
            // icon set just below is replaced by a level icon further down.
            GetVolumeMuteState(ref IsMute);

            MuteButton = new System.Windows.Controls.Image();
            MuteButton.Width = MUTE_BUTTON_WIDTH;
            MuteButton.Height = MUTE_BUTTON_HEIGHT;

            if (IsMute)
                MuteButton.Source = MuteBitmap;
            else
                MuteButton.Source = MuteBitmap;

            VolumeCanvas.Children.Add(MuteButton);

            Canvas.SetLeft(MuteButton, MUTE_BUTTON_POS_X);
            Canvas.SetTop(MuteButton, MUTE_BUTTON_POS_Y);


            MuteButton.MouseEnter += MuteButton_MouseEnter;
            MuteButton.MouseLeave += MuteButton_MouseLeave;
            MuteButton.MouseLeftButtonDown += MuteButton_MouseLeftButtonDown;
            MuteButton.MouseLeftButtonUp += MuteButton_MouseLeftButtonUp;

            imgPath = IMAGE_PATH + "button.png";
            ButtonBitmap = new BitmapImage(new Uri(imgPath, UriKind.Relative));

            imgPath = IMAGE_PATH + "button_hover.png";
            ButtonHoverBitmap = new BitmapImage(new Uri(imgPath, UriKind.Relative));

            SlideButton = new System.Windows.Controls.Image();
            SlideButton.Width = SLIDE_BUTTON_WIDTH;
            SlideButton.Height = SLIDE_BUTTON_HEIGHT;
            // The knob starts with the normal bitmap; the knob hover handlers swap it with
            // ButtonHoverBitmap.
            SlideButton.Source = ButtonBitmap;

            VolumeCanvas.Children.Add(SlideButton);

            // The same forward mapping as OnUpdate places the knob at the current level before any
            // notification arrives.
            SlideButtonPosX = SCROLL_RANGE_LEFT + ((VolumeCurrent - VolumeMin) / (VolumeRange)) * SCROLL_RANGE;
            SlideRepeat.Width = SlideButtonPosX - SCROLL_RANGE_LEFT;

            Canvas.SetLeft(SlideButton, SlideButtonPosX);
            // Vertical placement is tied to the track line, SCROLL_TRACK_TOP. The bubble below uses
            // the same reference.
            Canvas.SetTop(SlideButton, SCROLL_TRACK_TOP - SLIDE_BUTTON_HEIGHT / 2 + 6);

            SlideButton.MouseEnter += SlideButton_MouseEnter;
            SlideButton.MouseLeave += SlideButton_MouseLeave;
            SlideButton.MouseMove += SlideButton_MouseMove;
            SlideButton.MouseLeftButtonDown += SlideButton_MouseLeftButtonDown;
            SlideButton.MouseLeftButtonUp += SlideButton_MouseLeftButtonUp;

            BubbleCanvas = new Canvas();
            BubbleCanvas.Width = BUBBLE_WIDTH;
            BubbleCanvas.Height = BUBBLE_HEIGHT;

            imgPath = IMAGE_PATH + "bubble.png";

            Bubble = new System.Windows.Controls.Image();
            Bubble.Width = BUBBLE_WIDTH;
            Bubble.Height = BUBBLE_HEIGHT;
            Bubble.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
            BubbleCanvas.Children.Add(Bubble);
            Canvas.SetLeft(Bubble, 0);
            Canvas.SetTop(Bubble, 0);

            BubbleText = new TextBlock();
            BubbleLabel = new Label();
            BubbleText.FontSize = 20;
            BubbleText.Foreground = Brushes.GhostWhite;
            BubbleText.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            BubbleText.TextAlignment = TextAlignment.Center;

            // Same rounding as OnUpdate. With a range of 65535 and a level of 65535 this gives
            // 100.5, cast to 100, which selects the three-digit offset below.
            VolumeDisplayValue = (int)((VolumeCurrent / VolumeRange) * 100 + 0.5);

            BubbleText.Text = VolumeDisplayValue.ToString();

            BubbleLabel.Content = BubbleText;

            BubbleCanvas.Children.Add(BubbleLabel);

            if (VolumeDisplayValue >= 100)
            {
                Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_1);
            }
            else if (VolumeDisplayValue >= 10) {
                Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_2);
            }
            else if (VolumeDisplayValue >= 0) {
                Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_3);
            }

            if (!IsMute)
            {
                if (VolumeDisplayValue >= 65)
                    MuteButton.Source = UnMute3Bitmap;
                else if (VolumeDisplayValue >= 33)
                    MuteButton.Source = UnMute2Bitmap;
                else if (VolumeDisplayValue >= 1)
                    MuteButton.Source = UnMute1Bitmap;
                else if (VolumeDisplayValue == 0)
                    MuteButton.Source = UnMute0Bitmap;
            }

            VolumeCanvas.Children.Add(BubbleCanvas);
            // The bubble is centred over the knob. Its bottom edge sits 9 pixels below the knob's
            // top edge, since it uses +15 here against +6 for the knob.
            Canvas.SetLeft(BubbleCanvas, SlideButtonPosX - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);
            Canvas.SetTop(BubbleCanvas, SCROLL_TRACK_TOP - SLIDE_BUTTON_HEIGHT / 2 - BUBBLE_HEIGHT + 15);

            BarTitleTextBlock = new TextBlock();
            BarTitleLabel = new Label();
            BarTitleTextBlock.FontSize = 30;
            BarTitleTextBlock.Foreground = Brushes.GhostWhite;
            BarTitleTextBlock.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            BarTitleTextBlock.TextAlignment = TextAlignment.Center;

            // The title text must be stored in Application.Current.Properties under TITLE_VOLUME
            // before the bar is built; a missing entry makes the ToString call throw a
            // NullReferenceException.
            BarTitleTextBlock.Text = Application.Current.Properties["TITLE_VOLUME"].ToString();

            BarTitleLabel.Content = BarTitleTextBlock;

            VolumeCanvas.Children.Add(BarTitleLabel);
            Canvas.SetLeft(BarTitleLabel, 20);
            // A negative bottom offset lets the title extend 20 pixels below the canvas edge; a
            // Canvas does not clip its children by default.
            Canvas.SetBottom(BarTitleLabel, -20);

            // The assembled canvas becomes the bar's content only at the end, after every child
            // and handler is in place.
            Content = VolumeCanvas;
        }


        /// <summary>
        /// Cursor feedback over the mute button is not gated by BarFocus, unlike the knob hover
        /// handlers.
        /// </summary>
        private void MuteButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }
        private void MuteButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Releases the native volume resources before the base class finishes quitting, so no
        /// Volume.dll call should follow this.
        /// </summary>
        public override void OnQuit()
        {
            VolumeControlFree();
            base.OnQuit();
        }

        /// <summary>
        /// Click-to-jump on the track. The hit box runs from SCROLL_TRACK_LEFT to
        /// SCROLL_TRACK_RIGHT (330 to 730) across and from SCROLL_TRACK_TOP to SCROLL_TRACK_BOTTOM
        /// (100 to 115) down, in canvas coordinates.
        /// </summary>
        private void VolumeCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A press on the knob first runs SlideButton_MouseLeftButtonDown, which sets
            // IsDragging, and then bubbles up to this canvas handler; the IsDragging test stops
            // that same press from also counting as a track jump.
            if (BarFocus && IsDragging == false)
            {
                Point currentPoint = e.GetPosition(VolumeCanvas);

                if (currentPoint.Y >= SCROLL_TRACK_TOP && currentPoint.Y <= SCROLL_TRACK_BOTTOM
                    && currentPoint.X >= SCROLL_TRACK_LEFT && currentPoint.X <= SCROLL_TRACK_RIGHT)
                {
                    IsHoppingInTrack = true;

                    // Only the cached flag is cleared here; the mute icon is replaced by a level
                    // icon further down.
                    if (IsMute)
                    {
                        IsMute = false;
                    }

                    // The knob is centred on the click by subtracting half its width, then clamped
                    // to its travel limits; a click near the right end of the hit box can land
                    // past SCROLL_RANGE_RIGHT and is pulled back to it.
                    double target = currentPoint.X - SLIDE_BUTTON_WIDTH / 2;
                    if (target < SCROLL_RANGE_LEFT) target = SCROLL_RANGE_LEFT;
                    if (target > SCROLL_RANGE_RIGHT) target = SCROLL_RANGE_RIGHT;

                    // Reverse of the slider mapping: VolumeMin plus the pixel offset over
                    // SCROLL_RANGE, times VolumeRange.
                    VolumeCurrent = VolumeMin + ((target - SCROLL_RANGE_LEFT) / SCROLL_RANGE) * VolumeRange;
                    VolumeDisplayValue = (int)((VolumeCurrent / VolumeRange) * 100 + 0.5);

                    if (VolumeDisplayValue >= 100)
                    {
                        Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_1);
                    }
                    else if (VolumeDisplayValue >= 10) {
                        Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_2);
                    }
                    else if (VolumeDisplayValue >= 0) {
                        Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_3);
                    }

                    BubbleText.Text = VolumeDisplayValue.ToString();

                    SlideRepeat.Width = target - SCROLL_RANGE_LEFT;

                    Canvas.SetLeft(SlideButton, target);
                    Canvas.SetLeft(BubbleCanvas, target - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);

                    if (VolumeDisplayValue >= 65)
                        MuteButton.Source = UnMute3Bitmap;
                    else if (VolumeDisplayValue >= 33)
                        MuteButton.Source = UnMute2Bitmap;
                    else if (VolumeDisplayValue >= 1)
                        MuteButton.Source = UnMute1Bitmap;
                    else if (VolumeDisplayValue == 0)
                        MuteButton.Source = UnMute0Bitmap;

                    // The level is truncated toward zero, so a computed 32767.9 is sent as 32767.
                    // The sound then plays asynchronously as click feedback.
                    SetVolumeValue((int)VolumeCurrent);
                    PlaySound("volume.wav", 0, (SND_FILENAME | SND_ASYNC));

                    IsHoppingInTrack = false;
                }
            }
        }

        private void TimeTick(object sender, EventArgs e)
        {
            double buttonLeft = Canvas.GetLeft(SlideButton);
            buttonLeft += HopDirection * SCROLL_HOP_LENGTH;
            if (buttonLeft < SCROLL_RANGE_LEFT) buttonLeft = SCROLL_RANGE_LEFT;
            if (buttonLeft > SCROLL_RANGE_RIGHT) buttonLeft = SCROLL_RANGE_RIGHT;

            VolumeCurrent = VolumeMin + ((buttonLeft - SCROLL_RANGE_LEFT) / SCROLL_RANGE) * VolumeRange;
            VolumeDisplayValue = (int)((VolumeCurrent / VolumeRange) * 100 + 0.5);
            if (VolumeDisplayValue >= 100)
            {
                Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_1);
            }
            else if (VolumeDisplayValue >= 10) {
                Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_2);
            }
            else if (VolumeDisplayValue >= 0) {
                Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_3);
            }

            BubbleText.Text = VolumeDisplayValue.ToString();

            SlideRepeat.Width = buttonLeft - SCROLL_RANGE_LEFT;

            Canvas.SetLeft(SlideButton, buttonLeft);
            Canvas.SetLeft(BubbleCanvas, buttonLeft - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);

            SetVolumeValue((int)VolumeCurrent);

            if ((MoveLeft && buttonLeft <= MousePositionWhenHop - SLIDE_BUTTON_WIDTH / 2) ||
                (!MoveLeft && buttonLeft >= MousePositionWhenHop - SLIDE_BUTTON_WIDTH / 2))
            {
                HopTimer.Tick -= TimeTick;
            }
        }

        /// <summary>
        /// Toggles mute and sends it to the native side, then reads the state back so IsMute and
        /// the icon show what Volume.dll reports rather than only the requested value.
        /// </summary>
        private void MuteButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (BarFocus)
            {
                IsMute = !IsMute;
                SetVolumeMute(IsMute);
                GetVolumeMuteState(ref IsMute);
                if (IsMute)
                {
                    MuteButton.Source = MuteBitmap;
                }
                else
                {
                    if (VolumeDisplayValue >= 65)
                        MuteButton.Source = UnMute3Bitmap;
                    else if (VolumeDisplayValue >= 33)
                        MuteButton.Source = UnMute2Bitmap;
                    else if (VolumeDisplayValue >= 1)
                        MuteButton.Source = UnMute1Bitmap;
                    else if (VolumeDisplayValue == 0)
                        MuteButton.Source = UnMute0Bitmap;
                }
            }
        }

        private void MuteButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (BarFocus)
            {
            }
        }

        private void SlideButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (BarFocus)
            {
                // The sender is the knob, the only element these hover and drag handlers are
                // attached to.
                System.Windows.Controls.Image ButtonImage = sender as System.Windows.Controls.Image;

                this.Cursor = Cursors.Hand;
                ButtonImage.Source = ButtonHoverBitmap;
            }
        }

        private void SlideButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (BarFocus)
            {
                System.Windows.Controls.Image ButtonImage = sender as System.Windows.Controls.Image;

                this.Cursor = Cursors.Arrow;
                ButtonImage.Source = ButtonBitmap;
            }
        }

        /// <summary>
        /// Drag handler. It does nothing unless a press on the knob has set IsDragging, and mouse
        /// capture keeps it receiving moves while the pointer is off the knob.
        /// </summary>
        private void SlideButton_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (BarFocus)
            {
                if (IsDragging)
                {
                    // Starting a drag while muted clears the cached flag and shows the released
                    // mute bitmap, which the level icon chosen below replaces in the same call.
                    if (IsMute)
                    {
                        MuteButton.Source = MuteUpBitmap;
                        IsMute = false;
                    }

                    System.Windows.Controls.Image ButtonImage = sender as System.Windows.Controls.Image;
                    Point currentPoint = e.GetPosition(VolumeCanvas);

                    // The knob moves by the pointer's travel since the press, keeping the grab
                    // offset. With the knob's left edge at 400, the press at 410 and the pointer
                    // now at 450, this gives 400 + 450 - 410 = 440, which is then clamped to the
                    // travel limits.
                    double target = PtButtonStart.X + currentPoint.X - PtMouseStart.X;
                    if (target < SCROLL_RANGE_LEFT) target = SCROLL_RANGE_LEFT;
                    if (target > SCROLL_RANGE_RIGHT) target = SCROLL_RANGE_RIGHT;

                    Canvas.SetLeft(ButtonImage, target);

                    // Same reverse mapping as the track click. The level is sent on every move,
                    // while the click sound waits for the release.
                    VolumeCurrent = VolumeMin + ((target - SCROLL_RANGE_LEFT) / SCROLL_RANGE) * VolumeRange;
                    VolumeDisplayValue = (int)((VolumeCurrent / VolumeRange) * 100 + 0.5);
                    if (VolumeDisplayValue >= 100)
                    {
                        Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_1);
                    }
                    else if (VolumeDisplayValue >= 10) {
                        Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_2);
                    }
                    else if (VolumeDisplayValue >= 0) {
                        Canvas.SetLeft(BubbleLabel, BUBBLE_TEXT_LEFT_SPACE_3);
                    }

                    BubbleText.Text = VolumeDisplayValue.ToString();

                    SlideRepeat.Width = target - SCROLL_RANGE_LEFT;

                    Canvas.SetLeft(ButtonImage, target);
                    Canvas.SetLeft(BubbleCanvas, target - (BUBBLE_WIDTH - SLIDE_BUTTON_WIDTH) / 2);

                    if (VolumeDisplayValue >= 65)
                        MuteButton.Source = UnMute3Bitmap;
                    else if (VolumeDisplayValue >= 33)
                        MuteButton.Source = UnMute2Bitmap;
                    else if (VolumeDisplayValue >= 1)
                        MuteButton.Source = UnMute1Bitmap;
                    else if (VolumeDisplayValue == 0)
                        MuteButton.Source = UnMute0Bitmap;

                    SetVolumeValue((int)VolumeCurrent);
                }
            }
        }

        /// <summary>
        /// Records the pointer and the knob's position at the press, and MouseMove measures travel
        /// from these. CaptureMouse routes later move and up events to the knob even when the
        /// pointer leaves it.
        /// </summary>
        private void SlideButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (BarFocus)
            {
                System.Windows.Controls.Image ButtonImage = sender as System.Windows.Controls.Image;

                PtMouseStart = e.GetPosition(VolumeCanvas);

                PtButtonStart = new Point(Canvas.GetLeft(ButtonImage), Canvas.GetTop(ButtonImage));

                IsDragging = true;

                ButtonImage.CaptureMouse();
            }
        }

        /// <summary>
        /// Ends the drag. The sound plays only if a drag was active, and releasing capture lets
        /// other elements receive mouse input again.
        /// </summary>
        private void SlideButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (BarFocus)
            {
                System.Windows.Controls.Image ButtonImage = sender as System.Windows.Controls.Image;
                if (IsDragging == true)
                PlaySound("volume.wav", 0, (SND_FILENAME | SND_ASYNC));
                IsDragging = false;
                ButtonImage.ReleaseMouseCapture();
            }
        }



        #endregion

        #region
        /// <summary>
        /// Left-edge limits of the knob's travel; every level maps linearly into
        /// SCROLL_RANGE_LEFT..SCROLL_RANGE_RIGHT. Static readonly fields initialize in textual
        /// order, so SCROLL_RANGE and SCROLL_HOP_LENGTH must stay below the fields they are
        /// computed from, or they would read 0.
        /// </summary>
        private static readonly double SCROLL_RANGE_LEFT = 312;

        private static readonly double SCROLL_RANGE_RIGHT = 728 - SLIDE_BUTTON_WIDTH + 17;

        private static readonly double SCROLL_RANGE = SCROLL_RANGE_RIGHT - SCROLL_RANGE_LEFT;

        /// <summary>
        /// Clickable band of the track in canvas coordinates, separate from the knob's travel
        /// limits; SCROLL_TRACK_TOP also sets the vertical placement of the knob and the bubble.
        /// </summary>
        private static readonly double SCROLL_TRACK_TOP = 100;

        private static readonly double SCROLL_TRACK_BOTTOM = 115;

        private static readonly double SCROLL_TRACK_LEFT = 330;

        private static readonly double SCROLL_TRACK_RIGHT = 730;

        private static readonly double SCROLL_HOP_LENGTH = SCROLL_RANGE / 10;

        private static readonly double MUTE_BUTTON_WIDTH = 75;

        private static readonly double MUTE_BUTTON_HEIGHT = 42;

        private static readonly double MUTE_BUTTON_POS_X = 198;

        private static readonly double MUTE_BUTTON_POS_Y = 93;

        /// <summary>
        /// Left offsets of the bubble label for three-, two- and one-digit percentages; fewer
        /// digits need a larger left margin to stay centred.
        /// </summary>
        private static readonly double BUBBLE_TEXT_LEFT_SPACE_1 = 12;

        private static readonly double BUBBLE_TEXT_LEFT_SPACE_2 = 17;

        private static readonly double BUBBLE_TEXT_LEFT_SPACE_3 = 22;

        /// <summary>
        /// Width of the left cap image; the fill image starts one pixel before its end.
        /// </summary>
        private static readonly double SLIDE_LEFT_WIDTH = 338;

        private static readonly double SLIDE_HEIGHT = 172;

        private static readonly double SLIDE_REPEAT_WIDTH = 1;

        /// <summary>
        /// Relative folder that holds every image this bar loads.
        /// </summary>
        private static readonly String IMAGE_PATH = "./images/Volume/";

        private static readonly String MUTE = "mute.png";

        private static readonly String UNMUTE_0 = "unmute_0.png";

        private static readonly String UNMUTE_1 = "unmute_1.png";

        private static readonly String UNMUTE_2 = "unmute_2.png";

        private static readonly String UNMUTE_3 = "unmute_3.png";

        private static readonly String MUTE_DOWN = "mute_down.png";

        private static readonly String MUTE_UP = "mute_up.png";

        private static readonly String SLIDE_LEFT = "Volume_slide_left.png";

        private static readonly String SLIDE_REPEAT = "Volume_slide_repeat.png";

        private static readonly double BUBBLE_WIDTH = 70;

        private static readonly double BUBBLE_HEIGHT = 55;

        private Canvas VolumeCanvas;

        private Canvas BubbleCanvas;

        private Canvas SlideCanvas;

        private System.Windows.Controls.Image BackgroundBar;

        private System.Windows.Controls.Image MuteButton;

        private System.Windows.Controls.Image SlideButton;

        private System.Windows.Controls.Image Bubble;

        private System.Windows.Controls.Image SlideLeft;

        private System.Windows.Controls.Image SlideRepeat;

        private BitmapImage ButtonBitmap;

        private BitmapImage ButtonHoverBitmap;

        private BitmapImage MuteUpBitmap;

        private BitmapImage MuteDownBitmap;

        private BitmapImage MuteBitmap;

        private BitmapImage UnMute0Bitmap;

        private BitmapImage UnMute1Bitmap;

        private BitmapImage UnMute2Bitmap;

        private BitmapImage UnMute3Bitmap;

        private TextBlock BubbleText;

        private Label BubbleLabel;

        /// <summary>
        /// True from a press on the knob until its release; while set it blocks track jumps and
        /// queued external updates.
        /// </summary>
        private bool IsDragging = false;

        /// <summary>
        /// Pointer position and knob top-left at the press, both in VolumeCanvas coordinates.
        /// </summary>
        private Point PtMouseStart;

        private Point PtButtonStart;

        private System.Windows.Threading.DispatcherTimer HopTimer;
        #endregion

        /// <summary>
        /// Checks the native calls. It sweeps i from 0 to 99, sets i percent of the range, waits
        /// 100 ms and reads the level back, logging each mismatch through Writefile and counting it
        /// in Error_num. It then checks that muting and unmuting read back as set. The sleeps block
        /// the calling thread for about 10.2 seconds in total.
        /// </summary>
        public override void OnTestDll()
        {
            for (int i = 0; i < 100; i++) {
                // Integer arithmetic: with a range of 65535 and i = 50, 50 * 65535 = 3276750, and
                // dividing by 100 gives 32767. The product is computed in int.
                int value = i * ((int)VolumeMax - (int)VolumeMin) / 100;
                RalriNex.SP_VolumeControlBar.SetVolumeValue(value);
                System.Threading.Thread.Sleep(100);
                int current = RalriNex.SP_VolumeControlBar.GetVolumeCurrent();
                if (current != value) {
                    string logMsg = String.Format("VolumeControl SetVolume wrong {0} != {1}", value, current);
                    Writefile(logMsg);
                    Error_num++;
                }
            }
            RalriNex.SP_VolumeControlBar.SetVolumeMute(true);
            System.Threading.Thread.Sleep(100);
            // muteState is reused for the unmute check, so that check starts with whatever the
            // first read wrote into it.
            bool muteState = false;
            RalriNex.SP_VolumeControlBar.GetVolumeMuteState(ref muteState);
            if (muteState == false) {
                Writefile("VolumeControl SetMute wrong");
                Error_num++;
            }
            RalriNex.SP_VolumeControlBar.SetVolumeMute(false);
            System.Threading.Thread.Sleep(100);
            RalriNex.SP_VolumeControlBar.GetVolumeMuteState(ref muteState);
            if (muteState != false) {
                Writefile("VolumeControl SetMute wrong");
                Error_num++;
            }
        }


    }
}
