/*
 * Lays out a ring of control bars on a canvas as a perspective stack. Each bar holds a ring slot
 * in BarIndex, where 0 is the focused front bar, and itoX, itoY and YtoScale turn any slot, even a
 * fractional one, into a left edge, a top and a scale. The constructor probes the registry for the
 * optional bars, builds every bar, rotates the saved front bar to slot 0 and plays a fade-in.
 * Clicks (DoAnimation), keys (RollBarUpDown) and drags (the MouseYPosition setter,
 * PutBarOnPosition, DoSimpleAnimation) each rewrite BarIndex and animate through the one shared
 * MainAnimation storyboard. That storyboard holds either per-bar keyframe timelines or an
 * animation of IndexNum, whose change callback repositions every bar, and MainAnimation_Completed
 * settles focus, z-order and final positions.
 */
using RalriNex;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using System.Management;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Runtime.ConstrainedExecution;

namespace RalriNex
{
    /// <summary>
    /// RalriNex.xaml 的交互逻辑
    /// </summary>
    public partial class RalriNexClass : UserControl
    {
        /// <summary>
        /// Bar count used to size the per-slot geometry units. It starts at 4 for the bars
        /// AddSystemPanelBars always creates, and the constructor adds one per optional bar it
        /// finds before the units are derived, so it matches the number of bars built.
        /// </summary>
        private int ControlNum = 4;
        /// <summary>
        /// Static, so every instance shares these flags and the start-up name, and a later
        /// instance's registry probe overwrites what an earlier one found.
        /// </summary>
        private static bool isFastBootAvailable = false;
        private static bool isPower4GearAvailable = false;
        /// <summary>
        /// Name of the bar to bring to slot 0 at start-up. It is replaced by the FrontBar value
        /// from the current-user key when one exists, and it is matched against the keys of
        /// BarNames.
        /// </summary>
        private static string InitFrontBar = "BrightnessControlBar";

        /// <summary>
        /// The canvas size defaults to the primary screen. Static field initializers run before any
        /// instance initializer, so SCREEN_HEIGHT and SCREEN_WIDTH are already set here although
        /// they are declared below. SetOutCanvas replaces both values and rebuilds the geometry.
        /// </summary>
        private double OUT_CANVAS_HEIGHT = SCREEN_HEIGHT;
        private double OUT_CANVAS_WIDTH = SCREEN_WIDTH;

        private readonly static double SCREEN_HEIGHT = SystemParameters.PrimaryScreenHeight;
        private readonly static double SCREEN_WIDTH = SystemParameters.PrimaryScreenWidth;
        /// <summary>
        /// Unscaled bar size; BAR_WIDTH drives the horizontal centring built into ANIMATION_XBEGIN
        /// and ANIMATION_XEND.
        /// </summary>
        private readonly double BAR_HEIGHT = 172;
        private readonly double BAR_WIDTH = 803;
        /// <summary>
        /// Geometry bounds, overwritten by the constructor and SetOutCanvas. X runs from the left
        /// edge of a full-size bar centred on the canvas (XBEGIN) to that of a centred bar at
        /// ANIMATION_SCALEBEGIN (XEND). Y runs from canvas centre plus Y_OFFSET (the back) to
        /// canvas centre plus Y_OFFSET_END.
        /// </summary>
        private double ANIMATION_XBEGIN = 0;
        private double ANIMATION_XEND = 300;
        private double ANIMATION_YBEGIN = 0;
        private double ANIMATION_YEND = 600;
        private double Y_OFFSET = -325;
        private double Y_OFFSET_END = 75;
        private double ANIMATION_SCALEBEGIN = 0.30;
        private readonly double ANIMATION_SCALEEND = 1.0;
        /// <summary>
        /// Timing in seconds for DoAnimation. A click moves the bars over ANIMATION_TIME plus
        /// ANIMATION_TIME_UNIT for every two slots skipped. The final SLOWDOWN_PART of the last
        /// slot is covered in the last ANIMATION_TIME * SLOWDOWN_TIME_PART seconds.
        /// </summary>
        private readonly double ANIMATION_TIME = 0.3;
        private readonly double ANIMATION_TIME_UNIT = 0.1;
        private readonly double SLOWDOWN_TIME_PART = 0.7;
        private readonly double SLOWDOWN_PART = 0.3;
        /// <summary>
        /// Opacity of slots other than the front falls linearly from ANIMATION_OPACITYEND by
        /// ANIMATION_OPACITYUNIT per slot. With four bars the unit is 0.125, which gives 0.475,
        /// 0.35 and 0.225 for slots 1 to 3, while slot 0 gets 1.0.
        /// </summary>
        private readonly double ANIMATION_OPACITYBEGIN = 0.10;
        private readonly double ANIMATION_OPACITYEND = 0.60;
        private readonly double FADE_IN_TIME = 1.0;
        private readonly double SHOW_FOCUS_TIME = 0.1;
        private readonly double OPACITY_END_FADEOUT = 0.2;
        /// <summary>
        /// Static key-repeat step duration. RollBarUpDown shortens it on each repeat and resets it
        /// to ANIMATION_TIME on a fresh press.
        /// </summary>
        private static double ANIMATION_TIME_KEYDOWN = 0.3;

        /// <summary>
        /// Pose for the fade-in and fade-out: every bar waits at the back slot's top and at XEND,
        /// at scale 0.3 and fully transparent. The constructor replaces both coordinates.
        /// </summary>
        private double FADE_FROM_X = -50.0;
        private double FADE_FROM_Y = -800.0;
        private readonly double FADE_FROM_SCALE = 0.3;
        private readonly double FADE_FROM_OPACITY = 0.0;

        /// <summary>
        /// Per-slot units, each a span divided by BarNumbers. With a 400-pixel Y span and four
        /// bars, ANIMATION_YUNIT is 100.
        /// </summary>
        private double ANIMATION_OPACITYUNIT = 0;
        private double ANIMATION_XUNIT = 0;
        private double ANIMATION_YUNIT = 0;
        private double ANIMATION_SCALEUNIT = 0;
        private double ANIMATION_TIMEUNIT = 0;

        /// <summary>
        /// The one storyboard every animation goes through. Each starter clears and refills it, and
        /// the click, key and flick-release paths return early while it is active, so a running
        /// move is not cut short by them.
        /// </summary>
        private Storyboard MainAnimation = new Storyboard();
        private List<SystemPanelBar> BarList;
        private bool CanBeDrag = false;
        private object LockObject = new object();
        /// <summary>
        /// BarIndex holds each bar's current ring slot. BarState is a copy taken when a drag
        /// starts, so PutBarOnPosition always offsets from the press-time slots rather than
        /// accumulating. Clicks, keys and flick releases shift every slot by one amount modulo the
        /// count, so BarIndex[BarList[i]] stays congruent to BarIndex[BarList[0]] + i, which
        /// PutBarAsIndex relies on.
        /// </summary>
        private Dictionary<SystemPanelBar, double> BarState;
        private Dictionary<SystemPanelBar, double> BarIndex;
        /// <summary>
        /// Press state that tells a click from a drag. MouseDownPos and MouseMoveTimes are reset on
        /// each press, and isMouseMove turns on after more than MOVETIMES move events or a move
        /// beyond MoveOffset pixels on either axis.
        /// </summary>
        private double MouseDownYPosition = 0;
        private bool isMouseMove = false;
        private Point MouseDownPos = new Point(0, 0);
        private int MouseMoveTimes = 0;
        private int MOVETIMES = 5;
        private double MoveOffset = 20;
        private Canvas Holder;
        private Dictionary<string, SystemPanelBar> BarNames;
        /// <summary>
        /// Last pointer Y, used to measure speed. PutBarOnPosition sets SpeedRate to the latest
        /// step in pixels, and DoSimpleAnimation turns each SpeedUnit of it into one slot of extra
        /// travel. PreIndex keeps BarList[0]'s fractional slot from the last drag update.
        /// </summary>
        private double? PreMousePosition = null;
        private double SpeedRate = 0;
        private double SpeedUnit = 60;
        private double DecelerationRatio = 1;
        private bool IsDoSimpleAnimation = false;
        private double PreIndex = 0;

        #region IndexNumProperty
        /// <summary>
        /// Fractional ring position animated by DoSimpleAnimation and RollBarUpDown. Each new value
        /// is pushed to PutBarAsIndex, which treats it as BarList[0]'s slot.
        /// </summary>
        public double IndexNum
        {
            get { return (double)GetValue(IndexNumProperty); }
            set { SetValue(IndexNumProperty, value); }
        }

        public static readonly DependencyProperty IndexNumProperty =
            DependencyProperty.Register(
            "IndexNum",
            typeof(double),
            typeof(RalriNexClass),
            new FrameworkPropertyMetadata(
                0.0d,
                FrameworkPropertyMetadataOptions.Inherits,
                new PropertyChangedCallback(OnIndexNumPropertyChanged)),
            new ValidateValueCallback(ValidateIndexNumValue)
        );

        /// <summary>
        /// Accepts every value, so any double reaches the change callback.
        /// </summary>
        private static bool ValidateIndexNumValue(object obj)
        {
            return true;

        }

        /// <summary>
        /// Called for each new IndexNum value, including every animated frame; the cast holds
        /// because the property is registered on RalriNexClass.
        /// </summary>
        private static void OnIndexNumPropertyChanged(
            DependencyObject obj,
            DependencyPropertyChangedEventArgs args)
        {
            RalriNexClass image3D = (RalriNexClass)obj;
            image3D.PutBarAsIndex((double)args.NewValue);
        }

        public void PutBarAsIndex(double index)
        {
            // Outside a running MainAnimation the call does nothing. Only the storyboard's
            // IndexNum animation moves bars through here, so setting IndexNum from elsewhere has
            // no visual effect.
            if (MainAnimation.GetCurrentState() != ClockState.Active)
                return;
            // The % operator keeps the dividend's sign, so the index can stay negative; the
            // corrections below move each result into [-0.5, N-0.5]. Example with four bars at
            // index 1.4: BarList[2] lands on 3.4 and BarList[3] on 0.4.
            index = index % BarList.Count;
            for (int i = 0; i < BarList.Count; i++)
            {
                var bar = BarList[i];
                double newIndex;

                newIndex = (index + i) % BarList.Count;
                if (newIndex < -0.5)
                    newIndex += BarList.Count;
                if (newIndex > BarList.Count - 0.5)
                    newIndex -= BarList.Count;

                // A bar within half a slot of the front counts as focused, so at 0.4 BarList[3]
                // from the example gets focus.
                if (newIndex >= -0.5 && newIndex < 0.5)
                    bar.BarFocus = true;
                else
                    bar.BarFocus = false;

                Canvas.SetTop(bar, itoY(newIndex));
                Canvas.SetLeft(bar, itoX(newIndex));
                bar.ScaleTrans.ScaleX = YtoScale(itoY(newIndex));
                bar.ScaleTrans.ScaleY = YtoScale(itoY(newIndex));
                // There are four opacity bands. Just past the front, the bar fades linearly, so
                // -0.25 gives 0.5. Just before the back wrap, it fades from ANIMATION_OPACITYBEGIN
                // plus half a unit down to 0 at N-0.5, so 3.4 gives 0.0325 with four bars. Between
                // slots 0 and 1 it blends from 1.0 to the slot-1 value, so 0.4 gives 0.79.
                // Elsewhere the plain per-slot line applies.
                if (newIndex > -0.5 && newIndex < 0)
                    bar.Opacity = 1.0 + newIndex / 0.5;
                else if (newIndex > BarList.Count - 1 && newIndex < BarList.Count - 0.5)
                    bar.Opacity = (ANIMATION_OPACITYBEGIN + ANIMATION_OPACITYUNIT * 0.5) * (BarList.Count - newIndex - 0.5) / 0.5;
                else if (newIndex < 1 && newIndex >= 0)
                    bar.Opacity = (1.0 - ANIMATION_OPACITYEND + ANIMATION_OPACITYUNIT) * (1.0 - newIndex) + ANIMATION_OPACITYEND - ANIMATION_OPACITYUNIT;
                else
                    bar.Opacity = ANIMATION_OPACITYEND - newIndex * ANIMATION_OPACITYUNIT;
            }
        }
        #endregion

        /// <summary>
        /// Order matters here. The optional bars are counted into BarNumbers before the per-slot
        /// units are divided by it. The geometry is computed before AddSystemPanelBars reads
        /// FADE_FROM_X and FADE_FROM_Y. The front-bar rotation finishes before FadeInAnimation
        /// sends each bar to its slot.
        /// </summary>
        public RalriNexClass()
        {
            InitializeComponent();
            try
            {
                // The cast throws if the application property is missing or is not a bool. The
                // empty catch below then leaves the optional bar out, as it does for any other
                // failure in the probe.
                if ((bool)Application.Current.Properties["64Bit"] == true)
                {
                    IntPtr ptr = new IntPtr();
                    Wow64DisableWow64FsRedirection(ref ptr);
                    // This branch checks only that the key exists, using OpenRegKey's 64-bit
                    // registry view; the other branch also requires a Path value.
                    if (OpenRegKey("HKEY_LOCAL_MACHINE", @"SOFTWARE\BRIVERIA\Fast Boot"))
                    {

                        IsFastBootAvailable = true;
                        // Each bar found adds one to the count the slot units are later divided
                        // by.
                        BarNumbers++;
                    }
                    Wow64RevertWow64FsRedirection(ptr);
                }
                else
                {
                    RegistryKey rootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\Fast Boot");
                    if (rootKey != null)
                    {
                        if (rootKey.GetValue("Path") != null)
                        {
                            IsFastBootAvailable = true;
                            BarNumbers++;
                        }
                        rootKey.Close();
                    }
                }

            }
            catch (Exception e)
            {
            }

            // Same probe for the second optional bar, with its own subkey and flag.
            try
            {
                if ((bool)Application.Current.Properties["64Bit"] == true)
                {
                    IntPtr ptr = new IntPtr();
                    Wow64DisableWow64FsRedirection(ref ptr);
                    if (OpenRegKey("HKEY_LOCAL_MACHINE", @"SOFTWARE\BRIVERIA\P4GHybrid"))
                    {

                        IsPower4GearAvailable = true;
                        BarNumbers++;
                    }
                    Wow64RevertWow64FsRedirection(ptr);
                }
                else
                {
                    RegistryKey rootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\P4GHybrid");
                    if (rootKey != null)
                    {
                        if (rootKey.GetValue("Path") != null)
                        {
                            IsPower4GearAvailable = true;
                            BarNumbers++;
                        }
                        rootKey.Close();
                    }
                }

            }
            catch (Exception e)
            {
            }

            // The saved front bar is read from the current user's hive. A failure is reported in a
            // message box, and start-up continues with the default name.
            try
            {
                RegistryKey rootKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\BRIVERIA\ControlDeck");
                if (rootKey != null)
                {
                    if (rootKey.GetValue("FrontBar") != null)
                    {
                        InitFrontBar = (string)rootKey.GetValue("FrontBar");
                    }
                    rootKey.Close();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Exception on Query ControlDeck Registry" + e, "ControlDeck Exception");
            }

            // The X bounds centre the bar. A full-size bar starts BAR_WIDTH/2 left of the canvas
            // centre, and a bar at scale 0.30 starts only 0.3 of that distance left. With
            // BAR_WIDTH 803, XBEGIN is width/2 - 401.5 and XEND is width/2 - 120.45.
            ANIMATION_XBEGIN = OUT_CANVAS_WIDTH / 2 - BAR_WIDTH * ANIMATION_SCALEEND / 2.0;
            ANIMATION_XEND = OUT_CANVAS_WIDTH / 2 - BAR_WIDTH * ANIMATION_SCALEBEGIN / 2.0;

            ANIMATION_YBEGIN = OUT_CANVAS_HEIGHT / 2 + Y_OFFSET;
            ANIMATION_YEND = OUT_CANVAS_HEIGHT / 2 + Y_OFFSET_END;

            // The fade pose sits at the back: XEND and YBEGIN are where the smallest, farthest bar
            // goes.
            FADE_FROM_X = ANIMATION_XEND;
            FADE_FROM_Y = ANIMATION_YBEGIN;


            // The units divide each span by BarNumbers, because BarList is still empty at this
            // point. That is why the optional bars must be counted first.
            ANIMATION_XUNIT = (ANIMATION_XEND - ANIMATION_XBEGIN) / BarNumbers;
            ANIMATION_YUNIT = (ANIMATION_YEND - ANIMATION_YBEGIN) / BarNumbers;
            ANIMATION_SCALEUNIT = (ANIMATION_SCALEEND - ANIMATION_SCALEBEGIN) / BarNumbers;
            ANIMATION_TIMEUNIT = ANIMATION_TIME / BarNumbers;
            ANIMATION_OPACITYUNIT = (ANIMATION_OPACITYEND - ANIMATION_OPACITYBEGIN) / BarNumbers;


            // The completion handler sets focus and z-order after every storyboard run, and snaps
            // the bars after index animations.
            MainAnimation.Completed += new EventHandler(MainAnimation_Completed);
            BarList = new List<SystemPanelBar>();
            BarIndex = new Dictionary<SystemPanelBar, double>();
            BarState = new Dictionary<SystemPanelBar, double>();
            BarNames = new Dictionary<string, SystemPanelBar>();

            // The bars go on their own Canvas inside LayoutRoot, so Canvas.Left and Canvas.Top
            // position them.
            Holder = new Canvas();
            LayoutRoot.Children.Add(Holder);


            AddSystemPanelBars();

            try
            {
                // Rotates the ring so the saved front bar gets slot 0. Slots at or past it move
                // down by its slot, and lower slots also wrap up by BarNumbers. With five bars and
                // a saved slot of 3, slot 4 becomes 1 and slot 1 becomes 3.
                if (BarNames.ContainsKey(InitFrontBar) == true)
                {
                    double FrontBarIndex = BarIndex[BarNames[InitFrontBar]];
                    foreach (SystemPanelBar bar in BarList)
                    {
                        if (BarIndex[bar] >= FrontBarIndex)
                        {
                            BarIndex[bar] = BarIndex[bar] - FrontBarIndex;
                        }
                        else
                            BarIndex[bar] = BarIndex[bar] - FrontBarIndex + BarNumbers;
                        if (BarIndex[bar] == 0)
                        {
                            bar.BarFocus = true;
                        }
                        else
                        {
                            bar.BarFocus = false;
                        }

                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Exception on Reset the front bar " + e, "ControlDeck Exception");
            }

            // The bars start at the fade pose set by AddSystemPanelBars and move to their slots
            // over FADE_IN_TIME seconds.
            FadeInAnimation(FADE_IN_TIME);
        }

        /// <summary>
        /// Shared by every instance and by the Test thread. TestDll sets isTestRunning and StopTest
        /// raises isStopping; Test clears both flags when it exits.
        /// </summary>
        public static bool isTestRunning = false;
        public static bool isStopping = false;

        /// <summary>
        /// Kernel32 file-system redirection switches placed around the 64-bit registry probes. The
        /// pointer filled by the disable call is the one passed back to the revert call.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public extern static bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public extern static bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        /// <summary>
        /// Raw registry open used by OpenRegKey, so that the access mask can carry the 64-bit view
        /// flag; a return value of 0 means success.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyEx")]
        public static extern UInt32 RegOpenKeyEx(UIntPtr hKey,
                                               string lpSubKey,
                                               uint ulOptions,
                                               int samDesired,
                                               out IntPtr phkResult);
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(IntPtr hKey);


        /// <summary>
        /// Instance accessors over static flags, so setting one on any control changes what every
        /// instance reads.
        /// </summary>
        public bool IsFastBootAvailable
        {
            get
            {
                return isFastBootAvailable;
            }

            set
            {
                isFastBootAvailable = value;
            }
        }

        public bool IsPower4GearAvailable
        {
            get
            {
                return isPower4GearAvailable;
            }

            set
            {
                isPower4GearAvailable = value;
            }
        }

        /// <summary>
        /// Count used for the geometry units; GetBarNum instead returns how many bars were actually
        /// built.
        /// </summary>
        public int BarNumbers
        {
            get
            {
                return ControlNum;
            }

            set
            {
                ControlNum = value;
            }
        }

        public int GetBarNum()
        {
            return BarList.Count;
        }

        /// <summary>
        /// Setting these alone changes only the stored size; SetOutCanvas also recomputes the
        /// geometry and places the bars again.
        /// </summary>
        public double OutCanvasHeight
        {
            get { return OUT_CANVAS_HEIGHT; }
            set { OUT_CANVAS_HEIGHT = value; }
        }

        public double OutCanvasWidth
        {
            get { return OUT_CANVAS_WIDTH; }
            set { OUT_CANVAS_WIDTH = value; }
        }

        public double MouseYPosition
        {
            // Starts a drag at screen Y value. The press is refused while the storyboard runs, and
            // CanBeDrag is cleared so that PutBarOnPosition ignores this drag. Otherwise CanBeDrag
            // is set and the drag proceeds.
            set
            {

                lock (LockObject)
                {
                    if (MainAnimation.Children.Count != 0 && MainAnimation.GetCurrentState() == ClockState.Active)
                    {
                        CanBeDrag = false;
                        return;
                    }

                    else
                    {
                        CanBeDrag = true;
                    }

                    // The current slots are copied into BarState as the fixed base that every
                    // later drag update offsets from.
                    if (BarList.Count > 0)
                    {
                        BarState.Clear();
                        foreach (SystemPanelBar bar in BarList)
                        {
                            BarState.Add(bar, BarIndex[bar]);
                        }
                    }
                    
                    // The press position is stored in screen space; the test converts it to canvas
                    // space by removing the centring offset between the primary screen and the
                    // canvas. A press above the back slot plus a quarter unit is moved below the
                    // front slot by itoY(0) - ANIMATION_YBEGIN plus half a unit, so Ytoi continues
                    // the ring smoothly. With four bars and a unit of 100, the shift is about
                    // 466.7 pixels.
                    PreMousePosition = value;
                    if (value - SystemParameters.PrimaryScreenHeight / 2 + OUT_CANVAS_HEIGHT / 2 < ANIMATION_YBEGIN + ANIMATION_YUNIT / 4)
                    {
                        MouseDownYPosition = ANIMATION_YUNIT * (BarList.Count + 1) * (BarList.Count + 1) / (BarList.Count + 2) + value + ANIMATION_YUNIT / 2;
                    }
                    else
                    {
                        MouseDownYPosition = value;
                    }
                }
                
            }

            // Returns the stored press value, including any wrap shift, still in screen space.
            get { return MouseDownYPosition; }
        }

        /// <summary>
        /// Recomputes the size-dependent bounds and units. The scale, opacity and time units depend
        /// only on BarNumbers and are left unchanged. Each bar is then placed directly at its
        /// integer slot: slot 0 is made fully opaque and the others use the per-slot line.
        /// </summary>
        public void SetOutCanvas(double width, double height)
        {
            OUT_CANVAS_HEIGHT = height;
            OUT_CANVAS_WIDTH = width;

            ANIMATION_XBEGIN = OUT_CANVAS_WIDTH / 2 - BAR_WIDTH * ANIMATION_SCALEEND / 2.0;
            ANIMATION_XEND = OUT_CANVAS_WIDTH / 2 - BAR_WIDTH * ANIMATION_SCALEBEGIN / 2.0;

            ANIMATION_YBEGIN = OUT_CANVAS_HEIGHT / 2 + Y_OFFSET;
            ANIMATION_YEND = OUT_CANVAS_HEIGHT / 2 + Y_OFFSET_END;

            FADE_FROM_X = ANIMATION_XEND;
            FADE_FROM_Y = ANIMATION_YBEGIN;

            ANIMATION_XUNIT = (ANIMATION_XEND - ANIMATION_XBEGIN) / BarNumbers;
            ANIMATION_YUNIT = (ANIMATION_YEND - ANIMATION_YBEGIN) / BarNumbers;
            // The stop is needed first because the storyboard's HoldEnd values would otherwise
            // override the local positions set below.
            MainAnimation.Stop();
            //重定位panel
            foreach(SystemPanelBar bar in BarList)
            {
                Canvas.SetLeft(bar, itoX(BarIndex[bar]));
                Canvas.SetTop(bar, itoY(BarIndex[bar]));
                bar.ScaleTrans.ScaleX = YtoScale(itoY(BarIndex[bar]));
                bar.ScaleTrans.ScaleY = YtoScale(itoY(BarIndex[bar]));
                if(BarIndex[bar] != 0)
                    bar.Opacity = ANIMATION_OPACITYEND - BarIndex[bar] * ANIMATION_OPACITYUNIT;
                else
                    bar.Opacity = 1;
            }
        }

        /// <summary>
        /// Saves the name of the slot-0 bar under the current-user key, the same key the
        /// constructor reads, since registry paths ignore case. Every bar then runs its own quit
        /// handling. A failed write is shown in a message box, and the remaining bars still quit.
        /// </summary>
        public void Space3DOnQuit()
        {
            foreach (SystemPanelBar bar in BarList)
            {
                if(BarIndex[bar] == 0)
                {
                    try
                    {
                        RegistryKey rootKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\BRIVERIA\ControlDeck");
                        if(rootKey != null)
                        {
                            rootKey.SetValue("FrontBar", bar.SystemPanelBarName);
                            rootKey.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Exception on Set FrontBar value in SystemPanelKey" + e, "ControlDeck");
                    }
                }
                bar.OnQuit();
            }
        }

        /// <summary>
        /// Forwards an update to the bar registered under that name in AddSystemPanelBars; unknown
        /// names are ignored.
        /// </summary>
        public void Space3DOnUpdate(string updateBarName)
        {
            if(BarNames.ContainsKey(updateBarName) == true)
            {
                BarNames[updateBarName].OnUpdate();
            }
        }

        /// <summary>
        /// True only when the pointer is over the slot-0 bar; the first slot-0 bar found in list
        /// order decides the result.
        /// </summary>
        public bool GetMouseOverState()
        {
            foreach(SystemPanelBar bar in BarList)
            {
                if(BarIndex[bar] == 0)
                {
                    if(bar.IsMouseOver == true)
                        return true;
                    else
                        return false;
                }
            }
            return false;
        }

        /// <summary>
        /// A release counts as a click only when the press did not turn into a drag. DoAnimation
        /// itself ignores a click on the front bar.
        /// </summary>
        private void Bar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!isMouseMove)
            {
                SystemPanelBar bar = sender as SystemPanelBar;
                DoAnimation(bar);
            }     
        }

        /// <summary>
        /// Resets the drag detector. The press point is taken relative to the bar, so the
        /// thresholds in Bar_MouseMove measure movement within that bar.
        /// </summary>
        private void Bar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            if (isMouseMove)
            {
                isMouseMove = false;
            }
            MouseDownPos = e.GetPosition(sender as SystemPanelBar);
            MouseMoveTimes = 0;
        }

        /// <summary>
        /// Every move event counts. After a press, the sixth move event marks a drag even if the
        /// pointer barely moved, because MOVETIMES is 5. A move of 21 pixels on either axis marks a
        /// drag at once.
        /// </summary>
        private void Bar_MouseMove(object sender, MouseEventArgs e)
        {
            Point pos = e.GetPosition(sender as SystemPanelBar);
            MouseMoveTimes = MouseMoveTimes + 1;

            if (!isMouseMove && (MouseMoveTimes > MOVETIMES || 
                Math.Abs(MouseDownPos.X - pos.X) > MoveOffset || 
                Math.Abs(MouseDownPos.Y - pos.Y) > MoveOffset))
            {
                isMouseMove = true;
            }

        }

        /// <summary>
        /// Runs after every storyboard. The slot-0 bar gets focus, and ZIndex is the count minus
        /// the slot, so with four bars the front bar draws at 4 and slot 3 at 1, with nearer bars
        /// on top.
        /// </summary>
        private void MainAnimation_Completed(object sender, EventArgs e)
        {
           foreach(SystemPanelBar bar in BarList)
           {
                if(BarIndex[bar] != 0)
                {
                    bar.BarFocus = false;
                }
                else
                {
                    bar.BarFocus = true;
                }
                bar.SetValue(Panel.ZIndexProperty, BarList.Count - (int)BarIndex[bar]);                
            }
            // After an IndexNum animation the storyboard is stopped, which ends the held IndexNum
            // value. The bars were moved by direct property sets, so they are set again here at
            // their integer slots with the same opacity bands as PutBarAsIndex. Slot 0 falls in
            // the [0, 1] band and gets 1.0.
            if(IsDoSimpleAnimation == true)
            {
                MainAnimation.Stop();
                foreach (SystemPanelBar bar in BarList)
                {
                    double index;
                    index = BarIndex[bar];
                    if (index < -0.5)
                        index += BarList.Count;
                    if (index > BarList.Count - 0.5)
                        index -= BarList.Count;
                    Canvas.SetTop(bar, itoY(index));
                    Canvas.SetLeft(bar, itoX(index));
                    bar.ScaleTrans.ScaleX = YtoScale(itoY(index));
                    bar.ScaleTrans.ScaleY = YtoScale(itoY(index));
                    if (index > -0.5 && index < 0)
                        bar.Opacity = 1.0 + index / 0.5;
                    else if (index > BarList.Count - 1 && index < BarList.Count - 0.5)
                        bar.Opacity = (ANIMATION_OPACITYBEGIN + ANIMATION_OPACITYUNIT * 0.5) * (BarList.Count - index - 0.5) / 0.5;
                    else if (index <= 1 && index >= 0)
                        bar.Opacity = (1.0 - ANIMATION_OPACITYEND + ANIMATION_OPACITYUNIT) * (1.0 - index) + ANIMATION_OPACITYEND - ANIMATION_OPACITYUNIT;
                    else
                        bar.Opacity = ANIMATION_OPACITYEND - index * ANIMATION_OPACITYUNIT;
                }
                IsDoSimpleAnimation = false;
            }
        }

        /// <summary>
        /// Builds the bars in a fixed ring order: three standard bars, then the optional ones whose
        /// flags are set, then the final bar, so slot numbers follow creation order. Each bar
        /// starts invisible at the fade pose and gets a TransformGroup whose first child is its
        /// ScaleTransform, matching the Children[0] animation paths. It is then wired to the three
        /// mouse handlers and registered in Holder, BarList, BarIndex and BarNames.
        /// </summary>
        private void AddSystemPanelBars()
        {
            int index = 0;

            ScaleTransform tempscaleTransform = null;
            TransformGroup transGroup = null;

            //亮度控制栏
            SP_BrightnessControlBar barBrightnessControlBar = new SP_BrightnessControlBar();
            barBrightnessControlBar.BarFocus = false;
            barBrightnessControlBar.Opacity = FADE_FROM_OPACITY;
            // A fresh transform for each bar; a shared transform object would scale every bar
            // together.
            tempscaleTransform = new ScaleTransform(FADE_FROM_SCALE, FADE_FROM_SCALE);
            transGroup = new TransformGroup();
            transGroup.Children.Add(tempscaleTransform);

            barBrightnessControlBar.ScaleTrans = tempscaleTransform;
            barBrightnessControlBar.RenderTransform = transGroup;

            barBrightnessControlBar.SetValue(Canvas.LeftProperty, FADE_FROM_X);
            barBrightnessControlBar.SetValue(Canvas.TopProperty, FADE_FROM_Y);

            barBrightnessControlBar.MouseLeftButtonDown += new MouseButtonEventHandler(this.Bar_MouseLeftButtonDown);
            barBrightnessControlBar.MouseLeftButtonUp += new MouseButtonEventHandler(this.Bar_MouseLeftButtonUp);
            barBrightnessControlBar.MouseMove += new MouseEventHandler(this.Bar_MouseMove);
            Holder.Children.Add(barBrightnessControlBar);
            BarList.Add(barBrightnessControlBar);
            BarIndex.Add(barBrightnessControlBar, index);
            // BarNames keys are what InitFrontBar and Space3DOnUpdate are matched against.
            BarNames.Add("BrightnessControlBar", barBrightnessControlBar);
            index++;

            //音量控制栏
            SP_VolumeControlBar barVolumeControlBar = new SP_VolumeControlBar();
            barVolumeControlBar.BarFocus = false;
            barVolumeControlBar.Opacity = FADE_FROM_OPACITY;
            tempscaleTransform = new ScaleTransform(FADE_FROM_SCALE, FADE_FROM_SCALE);
            transGroup = new TransformGroup();
            transGroup.Children.Add(tempscaleTransform);

            barVolumeControlBar.ScaleTrans = tempscaleTransform;
            barVolumeControlBar.RenderTransform = transGroup;

            barVolumeControlBar.SetValue(Canvas.LeftProperty, FADE_FROM_X);
            barVolumeControlBar.SetValue(Canvas.TopProperty, FADE_FROM_Y);

            barVolumeControlBar.MouseLeftButtonDown += new MouseButtonEventHandler(this.Bar_MouseLeftButtonDown);
            barVolumeControlBar.MouseLeftButtonUp += new MouseButtonEventHandler(this.Bar_MouseLeftButtonUp);
            barVolumeControlBar.MouseMove += new MouseEventHandler(this.Bar_MouseMove);
            Holder.Children.Add(barVolumeControlBar);
            BarList.Add(barVolumeControlBar);
            BarIndex.Add(barVolumeControlBar, index);
            BarNames.Add("VolumeControlBar", barVolumeControlBar);
            index++;

            //分辨率调整栏
            SP_ResolutionControlBar barResolutionControlBar = new SP_ResolutionControlBar();
            // This bar starts focused, but the completion handler after the fade-in resets focus
            // for every bar from its slot.
            barResolutionControlBar.BarFocus = true;
            barResolutionControlBar.Opacity = FADE_FROM_OPACITY;
            tempscaleTransform = new ScaleTransform(FADE_FROM_SCALE, FADE_FROM_SCALE);
            transGroup = new TransformGroup();
            transGroup.Children.Add(tempscaleTransform);

            barResolutionControlBar.ScaleTrans = tempscaleTransform;
            barResolutionControlBar.RenderTransform = transGroup;

            barResolutionControlBar.SetValue(Canvas.LeftProperty, FADE_FROM_X);
            barResolutionControlBar.SetValue(Canvas.TopProperty, FADE_FROM_Y);

            barResolutionControlBar.MouseLeftButtonDown += new MouseButtonEventHandler(this.Bar_MouseLeftButtonDown);
            barResolutionControlBar.MouseLeftButtonUp += new MouseButtonEventHandler(this.Bar_MouseLeftButtonUp);
            barResolutionControlBar.MouseMove += new MouseEventHandler(this.Bar_MouseMove);
            Holder.Children.Add(barResolutionControlBar);
            BarList.Add(barResolutionControlBar);
            BarIndex.Add(barResolutionControlBar, index);
            BarNames.Add("ResolutionControlBar", barResolutionControlBar);
            index++;

            //P4G标志检查
            if (IsPower4GearAvailable == true)
            {
                //Power4Gear
                SP_Power4GearControlBar barPower4Gear = new SP_Power4GearControlBar();
                barPower4Gear.BarFocus = false;
                barPower4Gear.Opacity = FADE_FROM_OPACITY;
                tempscaleTransform = new ScaleTransform(FADE_FROM_SCALE, FADE_FROM_SCALE);
                transGroup = new TransformGroup();
                transGroup.Children.Add(tempscaleTransform);

                barPower4Gear.ScaleTrans = tempscaleTransform;
                barPower4Gear.RenderTransform = transGroup;

                barPower4Gear.SetValue(Canvas.LeftProperty, FADE_FROM_X);
                barPower4Gear.SetValue(Canvas.TopProperty, FADE_FROM_Y);

                barPower4Gear.MouseLeftButtonDown += new MouseButtonEventHandler(this.Bar_MouseLeftButtonDown);
                barPower4Gear.MouseLeftButtonUp += new MouseButtonEventHandler(this.Bar_MouseLeftButtonUp);
                barPower4Gear.MouseMove += new MouseEventHandler(this.Bar_MouseMove);
                Holder.Children.Add(barPower4Gear);
                BarList.Add(barPower4Gear);
                BarIndex.Add(barPower4Gear, index);
                BarNames.Add("Power4GearControlBar", barPower4Gear);
                index++;
            }
            // The optional bars take the slots after the third standard bar, so each one found
            // pushes the final bar one slot further back.
            if (IsFastBootAvailable == true)
            {
                //FASTBOOT
                SP_FastBootControlBar barFastBoot = new SP_FastBootControlBar();
                barFastBoot.BarFocus = false;
                barFastBoot.Opacity = FADE_FROM_OPACITY;
                tempscaleTransform = new ScaleTransform(FADE_FROM_SCALE, FADE_FROM_SCALE);
                transGroup = new TransformGroup();
                transGroup.Children.Add(tempscaleTransform);

                barFastBoot.ScaleTrans = tempscaleTransform;
                barFastBoot.RenderTransform = transGroup;

                barFastBoot.SetValue(Canvas.LeftProperty, FADE_FROM_X);
                barFastBoot.SetValue(Canvas.TopProperty, FADE_FROM_Y);

                barFastBoot.MouseLeftButtonDown += new MouseButtonEventHandler(this.Bar_MouseLeftButtonDown);
                barFastBoot.MouseLeftButtonUp += new MouseButtonEventHandler(this.Bar_MouseLeftButtonUp);
                barFastBoot.MouseMove += new MouseEventHandler(this.Bar_MouseMove);
                Holder.Children.Add(barFastBoot);
                BarList.Add(barFastBoot);
                BarIndex.Add(barFastBoot, index);
                BarNames.Add("FastBootControlBar", barFastBoot);
                index++;
            }

            // The final bar always takes the last slot.
            SP_BriveriaApplicationControlBar barBRIVERIAApplication = new SP_BriveriaApplicationControlBar();
            barBRIVERIAApplication.BarFocus = false;
            barBRIVERIAApplication.Opacity = FADE_FROM_OPACITY;
            tempscaleTransform = new ScaleTransform(FADE_FROM_SCALE, FADE_FROM_SCALE);
            transGroup = new TransformGroup();
            transGroup.Children.Add(tempscaleTransform);

            barBRIVERIAApplication.ScaleTrans = tempscaleTransform;
            barBRIVERIAApplication.RenderTransform = transGroup;

            barBRIVERIAApplication.SetValue(Canvas.LeftProperty, FADE_FROM_X);
            barBRIVERIAApplication.SetValue(Canvas.TopProperty, FADE_FROM_Y);

            barBRIVERIAApplication.MouseLeftButtonDown += new MouseButtonEventHandler(this.Bar_MouseLeftButtonDown);
            barBRIVERIAApplication.MouseLeftButtonUp += new MouseButtonEventHandler(this.Bar_MouseLeftButtonUp);
            barBRIVERIAApplication.MouseMove += new MouseEventHandler(this.Bar_MouseMove);
            Holder.Children.Add(barBRIVERIAApplication);
            BarList.Add(barBRIVERIAApplication);
            BarIndex.Add(barBRIVERIAApplication, index);
            BarNames.Add("BriveriaApplicationControlBar", barBRIVERIAApplication);
            index++;
        }


        #region Animations

        /// <summary>
        /// Linear tween of one property. With no from value, the animation starts at the property's
        /// current value, so a bar in mid-move continues from where it is. HoldEnd keeps the target
        /// value after the storyboard ends, until the storyboard is stopped.
        /// </summary>
        private void AddAnimation(ParallelTimeline timeline, double timelength, double? from, double to, DependencyObject target, PropertyPath property)
        {
            DoubleAnimation da = new DoubleAnimation();
            da.Duration = new Duration(TimeSpan.FromSeconds(timelength));

            if (from.HasValue)
                da.From = from;

            da.To = to;
            da.FillBehavior = FillBehavior.HoldEnd;

            Storyboard.SetTarget(da, target);
            Storyboard.SetTargetProperty(da, property);
            timeline.Children.Add(da);

        }

        /// <summary>
        /// Two spline key frames with default linear splines make a straight run from from to to.
        /// DecelerationRatio then slows the timeline's progress: at 1 the whole run decelerates,
        /// and at 0 it moves at a uniform pace. A frame rate of 50 per second is requested.
        /// </summary>
        private void AddAnimaDeceler(ParallelTimeline timeline, double timelength, double? from, double to, double decelerationRatio, DependencyObject target, PropertyPath property)
        {
            DoubleAnimationUsingKeyFrames aniDeceler = new DoubleAnimationUsingKeyFrames();
            aniDeceler.Duration = new Duration(TimeSpan.FromSeconds(timelength));
            if (from.HasValue)
            {
                aniDeceler.KeyFrames.Add(new SplineDoubleKeyFrame((double)from, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.0d))));
            }
            aniDeceler.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(timelength))));
            Timeline.SetDesiredFrameRate(aniDeceler, 50);
            aniDeceler.DecelerationRatio = decelerationRatio;
            aniDeceler.FillBehavior = FillBehavior.HoldEnd;
            Storyboard.SetTarget(aniDeceler, target);
            Storyboard.SetTargetProperty(aniDeceler, property);
            timeline.Children.Add(aniDeceler);
        }

        /// <summary>
        /// Builds the same linear tween with held end value as AddAnimation.
        /// </summary>
        private void AddAnimationEx(ParallelTimeline timeline, double timelength, double? from, double to, DependencyObject target, PropertyPath property)
        {
            DoubleAnimation da = new DoubleAnimation();
            da.Duration = new Duration(TimeSpan.FromSeconds(timelength));

            if (from.HasValue)
                da.From = from;

            da.To = to;
            da.FillBehavior = FillBehavior.HoldEnd;

            Storyboard.SetTarget(da, target);
            Storyboard.SetTargetProperty(da, property);
            timeline.Children.Add(da);

        }

        /// <summary>
        /// No Duration is set, so the timeline lasts until its last key time, timelength. The
        /// optional from key makes the value reach from at fromTime and then interpolate to to by
        /// the end. DoAnimation uses this to keep a little opacity partway through an exit before
        /// reaching zero.
        /// </summary>
        private void AddAnimaKeyFrames(ParallelTimeline timeline, double timelength, double? from, double fromTime, double to, DependencyObject target, PropertyPath property)
        {
            DoubleAnimationUsingKeyFrames da = new DoubleAnimationUsingKeyFrames();

            if (from.HasValue)
                da.KeyFrames.Add(new SplineDoubleKeyFrame((double)from, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(fromTime))));

            da.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(timelength))));
            da.FillBehavior = FillBehavior.HoldEnd;

            Storyboard.SetTarget(da, target);
            Storyboard.SetTargetProperty(da, property);
            timeline.Children.Add(da);
        }

        /// <summary>
        /// Drives the property from the Y coordinate of a point travelling along the path over
        /// timelength, holding the final value.
        /// </summary>
        private void AddAnimationUsingPath(ParallelTimeline timeline, double timelength, PathGeometry path, DependencyObject target, PropertyPath property)
        {
            DoubleAnimationUsingPath da = new DoubleAnimationUsingPath();
            da.Duration = new Duration(TimeSpan.FromSeconds(timelength));
            da.PathGeometry = path;
            da.Source = System.Windows.Media.Animation.PathAnimationSource.Y;
            da.FillBehavior = FillBehavior.HoldEnd;

            Storyboard.SetTarget(da, target);
            Storyboard.SetTargetProperty(da, property);
            timeline.Children.Add(da);
        }

        /// <summary>
        /// Returns a geometry with one figure that starts at the origin and has no segments.
        /// </summary>
        private PathGeometry CreatePath()
        {
            PathGeometry pg = new PathGeometry();

            PathFigure pf = new PathFigure();
            pg.Figures.Add(pf);
            pf.StartPoint = new Point();
            return pg;
        }

        /// <summary>
        /// With a slowDownTime, an extra key frame at timelength - slowDownTime places the value
        /// slowDownFrom short of to, so the last stretch takes the final slowDownTime seconds. In
        /// DoAnimation, slowDownFrom is 30% of one slot. With a 0.4-second run and 0.21 seconds of
        /// slow-down, the bar covers all but that 30% in 0.19 seconds and the rest in 0.21 seconds.
        /// </summary>
        private void AddAnimaKeyFramesEx(ParallelTimeline timeline, double timelength, double? from, double fromTime, double to, double? slowDownTime, double slowDownFrom, DependencyObject target, PropertyPath property)
        {
            DoubleAnimationUsingKeyFrames da = new DoubleAnimationUsingKeyFrames();

            if (from.HasValue)
                da.KeyFrames.Add(new SplineDoubleKeyFrame((double)from, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(fromTime))));

            if (!slowDownTime.HasValue)
                da.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(timelength))));
            else
            {
                da.KeyFrames.Add(new SplineDoubleKeyFrame(to - slowDownFrom, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(timelength - (double)slowDownTime))));
                da.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(timelength))));
            }
            da.FillBehavior = FillBehavior.HoldEnd;

            Storyboard.SetTarget(da, target);
            Storyboard.SetTargetProperty(da, property);
            timeline.Children.Add(da);
        }

        /// <summary>
        /// Brings a clicked bar at slot c to slot 0 by moving every bar forward c slots. Bars
        /// already in front of it cannot move further forward, so each runs out past the front to
        /// slot -0.5 while fading, then restarts behind the back at N - 0.5 and slides to N - c +
        /// slot. The clicked bar and the bars behind it move straight to slot - c. BarIndex is
        /// updated as the timelines are built, so after the call it already holds the final slots.
        /// </summary>
        private void DoAnimation(SystemPanelBar clickBar)
        {
            Storyboard story = MainAnimation;

            // Ignored while a move is running, and when the front bar itself is clicked.
            if (MainAnimation.Children.Count != 0 && story.GetCurrentState() == ClockState.Active)
            {
                return;
            }
            double clickBarIndex = BarIndex[clickBar];
            if (clickBarIndex == 0)
                return;

            //Animation
            double subAniTimelength = ANIMATION_TIME + ((int)clickBarIndex / 2) * ANIMATION_TIME_UNIT;
            // The run lengthens by ANIMATION_TIME_UNIT for every two slots skipped, so clicking
            // slot 3 gives 0.3 + 1 * 0.1 = 0.4 seconds. The slow-down always takes the final 0.3 *
            // 0.7 = 0.21 seconds.
            double beginTimeSlowDown = ANIMATION_TIME * SLOWDOWN_TIME_PART;
            // Stopping releases the previous run's held values before its timelines are discarded.
            story.Stop();
            story.Children.Clear();

            for(int i = 0; i < BarList.Count; i++)
            {
                SystemPanelBar bar = BarList[i];
                double barIndex = BarIndex[bar];
                if (barIndex < clickBarIndex)
                {
                    // The front bar's exit covers half a slot, at the same pace as the other bars:
                    // the fast part of the run (its length minus the slow-down) is spread over c -
                    // 0.3 slots. Clicking slot 3 gives (0.4 - 0.21) * 0.5 / 2.7, about 0.035
                    // seconds to leave. The return from the back then fills the remaining 0.365
                    // seconds.
                    if (barIndex == 0)
                    {
                        double newsubTime = (subAniTimelength - beginTimeSlowDown) * 0.5 / (clickBarIndex - SLOWDOWN_PART);
                        double newBeginTimeSlowDownTime = subAniTimelength - newsubTime;

                        ParallelTimeline pt1 = new ParallelTimeline();
                        // Every moving timeline starts SHOW_FOCUS_TIME late, which gives the
                        // clicked bar's opacity rise (pt3, starting at 0) a head start.
                        pt1.BeginTime = TimeSpan.FromSeconds(SHOW_FOCUS_TIME);
                        AddAnimaKeyFramesEx(pt1, newsubTime, null, 0, itoX(-0.5), null, 0, bar, new PropertyPath(Canvas.LeftProperty));
                        AddAnimaKeyFramesEx(pt1, newsubTime, null, 0, itoY(-0.5), null, 0, bar, new PropertyPath(Canvas.TopProperty));
                        AddAnimaKeyFramesEx(pt1, newsubTime, null, 0, YtoScale(itoY(-0.5)), null, 0, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                        AddAnimaKeyFramesEx(pt1, newsubTime, null, 0, YtoScale(itoY(-0.5)), null, 0, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                        // Opacity reaches 0.1 a third of the way through the exit and 0 at slot
                        // -0.5.
                        AddAnimaKeyFrames(pt1, newsubTime, 0.1, newsubTime/3, 0, bar, new PropertyPath(UIElement.OpacityProperty));
                        story.Children.Add(pt1);

                        ParallelTimeline pt2 = new ParallelTimeline();
                        pt2.BeginTime = TimeSpan.FromSeconds(newsubTime + SHOW_FOCUS_TIME);
                        AddAnimaKeyFramesEx(pt2, newBeginTimeSlowDownTime, itoX(BarList.Count - 0.5), 0, itoX(BarList.Count - clickBarIndex), beginTimeSlowDown, (itoX(BarList.Count - clickBarIndex) - itoX(BarList.Count - clickBarIndex + 1)) * SLOWDOWN_PART, bar, new PropertyPath(Canvas.LeftProperty));
                        AddAnimaKeyFramesEx(pt2, newBeginTimeSlowDownTime, itoY(BarList.Count - 0.5), 0, itoY(BarList.Count - clickBarIndex), beginTimeSlowDown, (itoY(BarList.Count - clickBarIndex) - itoY(BarList.Count - clickBarIndex + 1)) * SLOWDOWN_PART, bar, new PropertyPath(Canvas.TopProperty));
                        AddAnimaKeyFramesEx(pt2, newBeginTimeSlowDownTime, YtoScale(itoY(BarList.Count - 0.5)), 0, YtoScale(itoY(BarList.Count - clickBarIndex)), beginTimeSlowDown, (YtoScale(itoY(BarList.Count - clickBarIndex)) - YtoScale(itoY(BarList.Count - clickBarIndex + 1))) * SLOWDOWN_PART, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                        AddAnimaKeyFramesEx(pt2, newBeginTimeSlowDownTime, YtoScale(itoY(BarList.Count - 0.5)), 0, YtoScale(itoY(BarList.Count - clickBarIndex)), beginTimeSlowDown, (YtoScale(itoY(BarList.Count - clickBarIndex)) - YtoScale(itoY(BarList.Count - clickBarIndex + 1))) * SLOWDOWN_PART, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                        AddAnimaKeyFrames(pt2, newBeginTimeSlowDownTime, null, 0, ANIMATION_OPACITYBEGIN + ANIMATION_OPACITYUNIT * clickBarIndex, bar, new PropertyPath(UIElement.OpacityProperty));
                        bar.BarFocus = false;
                        story.Children.Add(pt2);
                        // The new slot is N - c; with five bars and c = 3, the old front bar lands
                        // on slot 2.
                        BarIndex[bar] = BarList.Count - clickBarIndex;
                    }

                    else
                    {
                        // A bar at slot b < c reaches the front after b / (c - 0.3) of the fast
                        // part, and reaches slot -0.5 after (b + 0.5) / (c - 0.3). It wraps there,
                        // and its slide from the back uses whatever time is left.
                        double preSubDuration = (subAniTimelength - beginTimeSlowDown) * barIndex / (clickBarIndex - SLOWDOWN_PART);

                        double newSubDuration = (subAniTimelength - beginTimeSlowDown) * 0.5 / (clickBarIndex - SLOWDOWN_PART);
                        double newBeginTimeSlowDownTime = (subAniTimelength - beginTimeSlowDown) * (barIndex + 0.5) / (clickBarIndex - SLOWDOWN_PART);
                        double restDuration = subAniTimelength - newBeginTimeSlowDownTime;

                        ParallelTimeline pt1 = new ParallelTimeline();
                        pt1.BeginTime = TimeSpan.FromSeconds(SHOW_FOCUS_TIME);
                        AddAnimaKeyFramesEx(pt1, newBeginTimeSlowDownTime, null, 0, itoX(-0.5),null, 0, bar, new PropertyPath(Canvas.LeftProperty));
                        AddAnimaKeyFramesEx(pt1, newBeginTimeSlowDownTime, null, 0, itoY(-0.5), null, 0, bar, new PropertyPath(Canvas.TopProperty));
                        AddAnimaKeyFramesEx(pt1, newBeginTimeSlowDownTime, null, 0, YtoScale(itoY(-0.5)), null, 0, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                        AddAnimaKeyFramesEx(pt1, newBeginTimeSlowDownTime, null, 0, YtoScale(itoY(-0.5)), null, 0, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                        // Opacity reaches OPACITY_END_FADEOUT when the bar passes the front and 0
                        // at slot -0.5.
                        AddAnimaKeyFrames(pt1, newBeginTimeSlowDownTime, OPACITY_END_FADEOUT, preSubDuration, 0, bar, new PropertyPath(UIElement.OpacityProperty));
                        story.Children.Add(pt1);

                        //滑动到最右侧
                        ParallelTimeline pt2 = new ParallelTimeline();
                        pt2.BeginTime = TimeSpan.FromSeconds(newBeginTimeSlowDownTime + SHOW_FOCUS_TIME);
                        AddAnimaKeyFramesEx(pt2, restDuration, itoX(BarList.Count - 0.5), 0, itoX(BarList.Count - clickBarIndex + barIndex), beginTimeSlowDown, (itoX(BarList.Count - clickBarIndex + barIndex) - itoX(BarList.Count - clickBarIndex + barIndex + 1)) * SLOWDOWN_PART, bar, new PropertyPath(Canvas.LeftProperty));
                        AddAnimaKeyFramesEx(pt2, restDuration, itoY(BarList.Count - 0.5), 0, itoY(BarList.Count - clickBarIndex + barIndex), beginTimeSlowDown, (itoY(BarList.Count - clickBarIndex + barIndex) - itoY(BarList.Count - clickBarIndex + barIndex + 1)) * SLOWDOWN_PART, bar, new PropertyPath(Canvas.TopProperty));
                        AddAnimaKeyFramesEx(pt2, restDuration, YtoScale(itoY(BarList.Count - 0.5)), 0, YtoScale(itoY(BarList.Count - clickBarIndex + barIndex)), beginTimeSlowDown, (YtoScale(itoY(BarList.Count - clickBarIndex + barIndex)) - YtoScale(itoY(BarList.Count - clickBarIndex + barIndex + 1))) * SLOWDOWN_PART, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                        AddAnimaKeyFramesEx(pt2, restDuration, YtoScale(itoY(BarList.Count - 0.5)), 0, YtoScale(itoY(BarList.Count - clickBarIndex + barIndex)), beginTimeSlowDown, (YtoScale(itoY(BarList.Count - clickBarIndex + barIndex)) - YtoScale(itoY(BarList.Count - clickBarIndex + barIndex + 1))) * SLOWDOWN_PART, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                        // The target equals the plain per-slot opacity of slot N - c + b, because
                        // ANIMATION_OPACITYUNIT times BarNumbers spans from ANIMATION_OPACITYEND
                        // down to ANIMATION_OPACITYBEGIN.
                        AddAnimaKeyFrames(pt2, restDuration, ANIMATION_OPACITYBEGIN, newSubDuration, ANIMATION_OPACITYBEGIN + ANIMATION_OPACITYUNIT * (clickBarIndex - barIndex), bar, new PropertyPath(UIElement.OpacityProperty));
                        story.Children.Add(pt2);
                        //刷新索引位置
                        BarIndex[bar] = BarList.Count - (clickBarIndex - barIndex);
                    }
                }
                else if (barIndex == clickBarIndex)
                {
                    // The clicked bar's opacity rises to 1.0 over OPACITY_END_FADEOUT seconds from
                    // time 0, while its move to slot 0 starts with the others.
                    ParallelTimeline pt3 = new ParallelTimeline();
                    pt3.BeginTime = TimeSpan.FromSeconds(0);
                    AddAnimaKeyFrames(pt3, OPACITY_END_FADEOUT, null, 0, 1.0, bar, new PropertyPath(UIElement.OpacityProperty));
                    story.Children.Add(pt3);

                    ParallelTimeline pt2 = new ParallelTimeline();
                    pt2.BeginTime = TimeSpan.FromSeconds(SHOW_FOCUS_TIME);
                    AddAnimaKeyFramesEx(pt2, subAniTimelength, null, 0, itoX(barIndex - clickBarIndex), beginTimeSlowDown, (itoX(barIndex - clickBarIndex) - itoX(barIndex - clickBarIndex + 1)) * SLOWDOWN_PART, bar, new PropertyPath(Canvas.LeftProperty));
                    AddAnimaKeyFramesEx(pt2, subAniTimelength, null, 0, itoY(barIndex - clickBarIndex), beginTimeSlowDown, (itoY(barIndex - clickBarIndex) - itoY(barIndex - clickBarIndex + 1)) * SLOWDOWN_PART, bar, new PropertyPath(Canvas.TopProperty));
                    AddAnimaKeyFramesEx(pt2, subAniTimelength, null, 0, YtoScale(itoY(barIndex - clickBarIndex)), beginTimeSlowDown, (YtoScale(itoY(barIndex - clickBarIndex)) - YtoScale(itoY(barIndex - clickBarIndex + 1))) * SLOWDOWN_PART, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                    AddAnimaKeyFramesEx(pt2, subAniTimelength, null, 0, YtoScale(itoY(barIndex - clickBarIndex)), beginTimeSlowDown, (YtoScale(itoY(barIndex - clickBarIndex)) - YtoScale(itoY(barIndex - clickBarIndex + 1))) * SLOWDOWN_PART, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                    //位置不变的选项不需要透明度动画
                    if (barIndex != clickBarIndex)
                        AddAnimaKeyFrames(pt2, subAniTimelength, null, 0, ANIMATION_OPACITYEND - (barIndex - clickBarIndex) * ANIMATION_OPACITYUNIT, bar, new PropertyPath(UIElement.OpacityProperty));
                    story.Children.Add(pt2);
                    BarIndex[bar] = barIndex - clickBarIndex;
                }
                else
                {
                    // Bars behind the clicked one shift forward c slots over the full run, with
                    // the slow-down on the final 30% of the last slot. Their opacity target is the
                    // plain per-slot value of the new slot.
                    ParallelTimeline pt2 = new ParallelTimeline();
                    pt2.BeginTime = TimeSpan.FromSeconds(SHOW_FOCUS_TIME);
                    AddAnimaKeyFramesEx(pt2, subAniTimelength, null, 0, itoX(barIndex - clickBarIndex), beginTimeSlowDown, (itoX(barIndex - clickBarIndex) - itoX(barIndex - clickBarIndex + 1)) * SLOWDOWN_PART, bar, new PropertyPath(Canvas.LeftProperty));
                    AddAnimaKeyFramesEx(pt2, subAniTimelength, null, 0, itoY(barIndex - clickBarIndex), beginTimeSlowDown, (itoY(barIndex - clickBarIndex) - itoY(barIndex - clickBarIndex + 1)) * SLOWDOWN_PART, bar, new PropertyPath(Canvas.TopProperty));
                    AddAnimaKeyFramesEx(pt2, subAniTimelength, null, 0, YtoScale(itoY(barIndex - clickBarIndex)), beginTimeSlowDown, (YtoScale(itoY(barIndex - clickBarIndex)) - YtoScale(itoY(barIndex - clickBarIndex + 1))) * SLOWDOWN_PART, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                    AddAnimaKeyFramesEx(pt2, subAniTimelength, null, 0, YtoScale(itoY(barIndex - clickBarIndex)), beginTimeSlowDown, (YtoScale(itoY(barIndex - clickBarIndex)) - YtoScale(itoY(barIndex - clickBarIndex + 1))) * SLOWDOWN_PART, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                    //位置不变的选项不需要透明度动画
                    if (barIndex != clickBarIndex)
                        AddAnimaKeyFrames(pt2, subAniTimelength, null, 0, ANIMATION_OPACITYEND - (barIndex - clickBarIndex) * ANIMATION_OPACITYUNIT, bar, new PropertyPath(UIElement.OpacityProperty));
                    story.Children.Add(pt2);
                    BarIndex[bar] = barIndex - clickBarIndex;
                }
            }
            
            // MainAnimation_Completed fixes focus and z-order once the run ends.
            story.Begin();
        }

        /// <summary>
        /// Ends a drag with momentum. SpeedRate holds the last pointer step, whose sign is opposite
        /// to the slot change, so it is negated, and every SpeedUnit (60) pixels add one slot of
        /// travel. A step of +130 pixels becomes -130, and (int)(-130 / 60) gives -2 more slots.
        /// The slots are shifted at once, and IndexNum is animated with deceleration from PreIndex
        /// to BarList[0]'s shifted slot over time seconds.
        /// </summary>
        public void DoSimpleAnimation(double time)
        {
            lock (LockObject)
            {
                // Clearing PreMousePosition makes the next PutBarOnPosition call start a fresh
                // speed measurement.
                PreMousePosition = null;
                if (MainAnimation.Children.Count != 0 && MainAnimation.GetCurrentState() == ClockState.Active)
                {
                    return;
                }
                SpeedRate *= -1;
                int index = (int)(SpeedRate / SpeedUnit);
                // A slow release. If the drag has carried BarList[0] past its rounded slot in the
                // direction of the last step, one slot is added to finish the step. If there was
                // no movement at all, nothing happens. Otherwise index stays 0, and the animation
                // just settles onto the rounded slots.
                if(index == 0)
                {
                    if(SpeedRate > 0 && (PreIndex - BarIndex[BarList[0]]) > 0)
                    {
                        index = 1;
                    }
                    else if(SpeedRate < 0 && (BarIndex[BarList[0]] - PreIndex) > 0)
                    {
                        index = -1;
                    }
                    else if(SpeedRate == 0)
                    {
                        return;
                    }
                }
                SpeedRate = 0;
                // The IndexNum target is BarList[0]'s slot plus index before wrapping.
                // PutBarAsIndex wraps each frame, so a run from 0.3 to -2 sweeps continuously
                // through the wrap.
                double tempIndex = BarIndex[BarList[0]] + index;

                foreach (SystemPanelBar bar in BarList)
                {
                    double node = BarIndex[bar];
                    // The % operator keeps the dividend's sign, so negative results are lifted by
                    // the count: slot 1 with index -2 gives -1, which becomes 3 with four bars.
                    node = (node + index) % BarList.Count;
                    if (node < 0)
                        node += BarList.Count;
                    BarIndex[bar] = node;
                    if (node == 0)
                    {
                        bar.BarFocus = true;
                    }
                    else
                    {
                        bar.BarFocus = false;
                    }
                }

                Storyboard story = MainAnimation;
                story.Stop();
                story.Children.Clear();

                ParallelTimeline pt = new ParallelTimeline();
                AddAnimaDeceler(pt, time, PreIndex, tempIndex, DecelerationRatio, this, new PropertyPath(IndexNumProperty));
                // Marks the run so that MainAnimation_Completed stops it and lays the bars on
                // their integer slots.
                IsDoSimpleAnimation = true;
                story.Children.Add(pt);

                story.Begin();
            }

        }

        /// <summary>
        /// Staggers the entry by slot: each bar starts time * slot / N late and runs for the rest
        /// of time, so all bars arrive together. With time 1.0 and four bars, slot 2 starts at 0.5
        /// seconds and moves for 0.5 seconds. Because no from value is given, each bar moves from
        /// wherever it currently is.
        /// </summary>
        public void FadeInAnimation(double time)
        {
            Storyboard story = MainAnimation;

            story.Children.Clear();
            for (int i = 0; i < BarList.Count; i++)
            {
                SystemPanelBar bar = BarList[i];
                double barIndex = BarIndex[bar];


                ParallelTimeline pt = new ParallelTimeline();
                pt.BeginTime = TimeSpan.FromSeconds(time * barIndex / BarList.Count);
                double newTime = time - time * barIndex / BarList.Count;
                AddAnimation(pt, newTime, null, itoX(barIndex), bar, new PropertyPath(Canvas.LeftProperty));
                AddAnimation(pt, newTime, null, itoY(barIndex), bar, new PropertyPath(Canvas.TopProperty));
                AddAnimaKeyFrames(pt, newTime, null, 0, YtoScale(itoY(barIndex)), bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                AddAnimaKeyFrames(pt, newTime, null, 0, YtoScale(itoY(barIndex)), bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                // Slot 0 ends fully opaque; the others end on the per-slot line.
                if (barIndex != 0)
                    AddAnimaKeyFrames(pt, newTime, null, 0, ANIMATION_OPACITYEND - barIndex * ANIMATION_OPACITYUNIT, bar, new PropertyPath(UIElement.OpacityProperty));
                else
                    AddAnimaKeyFrames(pt, newTime, null, 0, 1.0, bar, new PropertyPath(UIElement.OpacityProperty));
                story.Children.Add(pt);
            }

           
            story.Begin();
        }

        /// <summary>
        /// All bars begin at once, and slot s finishes after time * (1 - s / N), so the front bar
        /// takes the whole time and back bars vanish sooner. Every bar returns to the fade pose
        /// used at start-up. A running move is stopped first.
        /// </summary>
        public void FadeOutAnimation(double time)
        {
            Storyboard story = MainAnimation;

            if (MainAnimation.Children.Count != 0 && MainAnimation.GetCurrentState() == ClockState.Active)
            {
                MainAnimation.Stop();
            }
            story.Children.Clear();

            for (int i = 0; i < BarList.Count; i++)
            {
                SystemPanelBar bar = BarList[i];
                double barIndex = BarIndex[bar];
                ParallelTimeline pt = new ParallelTimeline();
                double newTime = time - time * barIndex / BarList.Count;
                AddAnimation(pt, newTime, null, FADE_FROM_X, bar, new PropertyPath(Canvas.LeftProperty));
                AddAnimation(pt, newTime, null, FADE_FROM_Y, bar, new PropertyPath(Canvas.TopProperty));
                AddAnimaKeyFrames(pt, newTime, null, 0, FADE_FROM_SCALE, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
                AddAnimaKeyFrames(pt, newTime, null, 0, FADE_FROM_SCALE, bar, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)"));
                AddAnimaKeyFrames(pt, newTime, null, 0, FADE_FROM_OPACITY, bar, new PropertyPath(UIElement.OpacityProperty));
                story.Children.Add(pt);
            }
            story.Begin();
        }

        /// <summary>
        /// Drag update at screen Y; it needs the snapshot taken by the MouseYPosition setter. Steps
        /// under 5 pixels are ignored, which also keeps SpeedRate from holding a tiny value.
        /// Otherwise the slot distance between the press Y and this Y, both converted through Ytoi,
        /// is added to or subtracted from every snapshot slot, and each bar is placed at its
        /// fractional slot.
        /// </summary>
        public void PutBarOnPosition(double yPosition)
        {
            lock (LockObject)
            {
                if (BarState.Count == 0)
                {
                    return;
                }
                // Refused only when the press was itself refused during an animation and that
                // animation is still running. A drag that started normally stops the storyboard
                // below and takes over.
                if (!CanBeDrag && MainAnimation.Children.Count != 0 && MainAnimation.GetCurrentState() == ClockState.Active)
                {
                    return;
                }
                if (PreMousePosition != null)
                {
                    if (Math.Abs((double)PreMousePosition - yPosition) < 5)
                        return;
                    SpeedRate = yPosition - (double)PreMousePosition;
                    PreMousePosition = yPosition;

                }
                else
                {
                    PreMousePosition = yPosition;
                    SpeedRate = 0;
                }
                
                // Stopping releases held animation values so that the direct position sets below
                // take effect.
                MainAnimation.Stop();
                bool direction = false;
                // Applies the same above-the-back wrap as the MouseYPosition setter, so press and
                // pointer are measured in one space.
                if (yPosition - SystemParameters.PrimaryScreenHeight / 2 + OUT_CANVAS_HEIGHT / 2 < ANIMATION_YBEGIN + ANIMATION_YUNIT / 4)
                {
                    yPosition = yPosition + ANIMATION_YUNIT * (BarList.Count + 1) * (BarList.Count + 1) / (BarList.Count + 2) + ANIMATION_YUNIT / 2;
                }
                // A pointer below the press point means movement toward the viewer, so the slots
                // decrease.
                if (yPosition > MouseDownYPosition)
                {
                    direction = true;
                }
                else
                {
                    direction = false;
                }
                for (int i = 0; i < BarList.Count; i++)
                {
                    SystemPanelBar bar = BarList[i];
                    double preIndex = BarState[bar];
                    // Distance in slots, always positive; direction supplies the sign. With four
                    // bars and a unit of 100, a press 266.7 pixels below the back top (slot 1) and
                    // a pointer 416.7 pixels below it (slot 0) give itemp 1.
                    double itemp = Math.Abs(Ytoi(MouseDownYPosition - SystemParameters.PrimaryScreenHeight / 2 + OUT_CANVAS_HEIGHT / 2) - Ytoi(yPosition - SystemParameters.PrimaryScreenHeight / 2 + OUT_CANVAS_HEIGHT / 2));
                    double tempIndex = 0;
                    if (direction)
                    {
                        // Moving a slot below -0.5 wraps it to the back end of the ring, and
                        // moving it past N - 0.5 wraps it to the front.
                        if (preIndex - itemp < -0.5)
                        {
                            tempIndex = BarList.Count - (itemp - preIndex);
                        }
                        else
                        {
                            tempIndex = preIndex - itemp;
                        }
                    }
                    else
                    {
                        if (preIndex + itemp > BarList.Count - 0.5)
                        {
                            tempIndex = preIndex + itemp - BarList.Count;
                        }
                        else
                        {
                            tempIndex = preIndex + itemp;
                        }
                    }
                    if (tempIndex < -0.5)
                        tempIndex += BarList.Count;
                    if (tempIndex > BarList.Count - 0.5)
                        tempIndex -= BarList.Count;

                    // Past the front, the bar fades as it leaves, but its slot is recorded as 0
                    // and it keeps focus until it crosses -0.5 and wraps to the back.
                    if (tempIndex > -.5 && tempIndex < 0)
                    {
                        Canvas.SetTop(bar, itoY(tempIndex));
                        Canvas.SetLeft(bar, itoX(tempIndex));
                        bar.ScaleTrans.ScaleX = YtoScale(itoY(tempIndex));
                        bar.ScaleTrans.ScaleY = YtoScale(itoY(tempIndex));
                        bar.Opacity = 1.0 + tempIndex / 0.5;
                        BarIndex[bar] = 0;
                        bar.BarFocus = true;
                        
                    }
                    else
                    {
                        Canvas.SetTop(bar, itoY(tempIndex));
                        Canvas.SetLeft(bar, itoX(tempIndex));
                        bar.ScaleTrans.ScaleX = YtoScale(itoY(tempIndex));
                        bar.ScaleTrans.ScaleY = YtoScale(itoY(tempIndex));
                        if (tempIndex > BarList.Count - 1 && tempIndex < BarList.Count - 0.5)
                            bar.Opacity = (ANIMATION_OPACITYBEGIN + ANIMATION_OPACITYUNIT * 0.5) * (BarList.Count - tempIndex - 0.5) / 0.5;
                        else if (tempIndex < 1 && tempIndex > 0)
                            bar.Opacity = (1.0 - ANIMATION_OPACITYEND + ANIMATION_OPACITYUNIT) * (1.0 - tempIndex) + ANIMATION_OPACITYEND - ANIMATION_OPACITYUNIT;
                        else
                            bar.Opacity = ANIMATION_OPACITYEND - tempIndex * ANIMATION_OPACITYUNIT;

                        // The slot is rounded to the nearest integer, so 0.4 records 0 and 0.6
                        // records 1. A bar rounded to 0 is forced to full opacity and focus.
                        int actualIndex = (int)(tempIndex + 0.5);
                        BarIndex[bar] = actualIndex;
                        if (actualIndex == 0)
                        {
                            bar.Opacity = 1.0;
                            bar.BarFocus = true;
                        }
                        else
                        {
                            bar.BarFocus = false;
                        }
                    }
                    // PreIndex tracks only BarList[0]; the ring relation between slots lets
                    // DoSimpleAnimation derive the rest from it.
                    if(i == 0)
                    {
                        PreIndex = tempIndex;
                    }
                }
            }
           
        }

        /// <summary>
        /// Linear in Y: ANIMATION_YBEGIN gives 0.30 and ANIMATION_YEND gives 1.0. Slot 0 lies
        /// slightly beyond YEND, so the front bar ends up a little over full size, about 1.03 with
        /// four bars.
        /// </summary>
        public double YtoScale(double Y)
        {
            return ANIMATION_SCALEBEGIN + (ANIMATION_SCALEEND - ANIMATION_SCALEBEGIN) * ((Y - ANIMATION_YBEGIN) / (ANIMATION_YEND - ANIMATION_YBEGIN));
        }

        /// <summary>
        /// Inverse of YtoScale: scale 0.30 maps back to ANIMATION_YBEGIN and 1.0 to ANIMATION_YEND.
        /// </summary>
        public double ScaletoY(double Scale)
        {
            return (Scale - ANIMATION_SCALEBEGIN) * (ANIMATION_YEND - ANIMATION_YBEGIN) / (ANIMATION_SCALEEND - ANIMATION_SCALEBEGIN) + ANIMATION_YBEGIN;
        }

        /// <summary>
        /// Maps X linearly onto Y, with XEND going to YBEGIN and XBEGIN to YEND.
        /// </summary>
        public double XtoY(double X)
        {
            return (ANIMATION_XEND - X) * (ANIMATION_YEND - ANIMATION_YBEGIN) / (ANIMATION_XEND - ANIMATION_XBEGIN) + ANIMATION_YBEGIN;
        }

        /// <summary>
        /// Slot to top: t = N - i + 1 runs from N + 1 at the front to 1 at the back, and Y grows
        /// with t squared, so slots crowd together near the back. With four bars and a unit of 100,
        /// slots 0 to 4 sit 416.7, 266.7, 150, 66.7 and 16.7 below ANIMATION_YBEGIN.
        /// </summary>
        public double itoY(double i)
        {
            double tempIndex = BarList.Count - i + 1;
            double tempY = ANIMATION_YUNIT * tempIndex * tempIndex / (BarList.Count + 2) + ANIMATION_YBEGIN;
            return tempY;
        }

        /// <summary>
        /// Uses the same t-squared term as itoY. This makes canvas centre minus X equal to half of
        /// BAR_WIDTH times the scale YtoScale gives for that slot, so a bar scaled from its left
        /// edge is centred horizontally.
        /// </summary>
        public double itoX(double i)
        {
            double tempIndex = BarList.Count - i + 1;
            double tempX = ANIMATION_XEND - tempIndex * ANIMATION_XUNIT * tempIndex / (BarList.Count + 2);
            return tempX;
        }

        /// <summary>
        /// Inverse of itoY: i = N + 1 - sqrt((Y - YBEGIN) * (N + 2) / unit). With four bars, a Y
        /// 150 below the back top gives sqrt(9) = 3, so slot 2. Points above itoY(N) are first
        /// shifted past the front by itoY(0) - YBEGIN plus half a unit, so the ring continues; a
        /// result above N is taken modulo N.
        /// </summary>
        public double Ytoi(double Y)
        {
            double i;
            if (Y < ANIMATION_YBEGIN + ANIMATION_YUNIT / (BarList.Count + 2))
            {
                Y = Y + ANIMATION_YUNIT * (BarList.Count + 1) * (BarList.Count + 1) / (BarList.Count + 2) + ANIMATION_YUNIT / 2;
            }
            i = BarList.Count + 1 - Math.Sqrt((Y - ANIMATION_YBEGIN) * (BarList.Count + 2) / ANIMATION_YUNIT);
            if (i > BarList.Count)
                i = i % BarList.Count;
            return i;
        }

        /// <summary>
        /// Keyboard step of one slot. Down moves every slot down by 1, with 0 wrapping to N - 1, so
        /// the slot-1 bar comes to the front. Up moves every slot up by 1, so the back bar comes to
        /// the front. IndexNum runs at an even pace (deceleration 0) from BarList[0]'s old slot,
        /// and the completion handler snaps the result.
        /// </summary>
        public void RollBarUpDown(bool isDown, bool isRepeat)
        {
            if (MainAnimation.Children.Count != 0 && MainAnimation.GetCurrentState() == ClockState.Active)
            {
                return;
            }
            MainAnimation.Stop();
            MainAnimation.Children.Clear();
            // Held keys speed up: each repeat shortens the step by 0.02 seconds while it is above
            // 0.08, so from 0.3 it nears 0.08 after about eleven repeats. A fresh press restores
            // ANIMATION_TIME.
            if (isRepeat)
            {
                if (ANIMATION_TIME_KEYDOWN > 0.08)
                {
                    ANIMATION_TIME_KEYDOWN -= 0.02;
                }                   
            }
            else
            {
                ANIMATION_TIME_KEYDOWN = ANIMATION_TIME;
            }

            if (isDown)
            {
                if(BarList != null)
                {
                    foreach(SystemPanelBar panelBar in BarList)
                    {
                        if(BarIndex != null)
                        {
                            // Finding the slot-1 bar only gates the step and runs it once, thanks
                            // to the break; the shift itself applies to every bar.
                            if(BarIndex[panelBar] == 1)
                            {
                                Storyboard story = MainAnimation;
                                ParallelTimeline pt = new ParallelTimeline();
                                AddAnimaDeceler(pt, ANIMATION_TIME_KEYDOWN, BarIndex[BarList[0]], BarIndex[BarList[0]] - 1, 0, this, new PropertyPath(IndexNumProperty));
                                for (int i = 0; i < BarList.Count; i++)
                                {
                                    BarIndex[BarList[i]] = BarIndex[BarList[i]] - 1;
                                    if (BarIndex[BarList[i]] < 0)
                                    {
                                        BarIndex[BarList[i]] = BarIndex[BarList[i]] + BarList.Count;
                                    }
                                }
                                IsDoSimpleAnimation = true;
                                story.Children.Add(pt);
                                story.Begin();
                                break;
                            }
                        }
                    }
                }

            }
            else
            {
                if (BarList != null)
                {
                    foreach (SystemPanelBar panelBar in BarList)
                    {
                        if (BarIndex != null)
                        {
                            if (BarIndex[panelBar] == 1)
                            {
                                Storyboard story = MainAnimation;
                                ParallelTimeline pt = new ParallelTimeline();
                                AddAnimaDeceler(pt, ANIMATION_TIME_KEYDOWN, BarIndex[BarList[0]], BarIndex[BarList[0]] + 1, 0, this, new PropertyPath(IndexNumProperty));
                                for (int i = 0; i < BarList.Count; i++)
                                {
                                    BarIndex[BarList[i]] = BarIndex[BarList[i]] + 1;
                                    if (BarIndex[BarList[i]] >= BarList.Count)
                                    {
                                        BarIndex[BarList[i]] = BarIndex[BarList[i]] - BarList.Count;
                                    }
                                }
                                IsDoSimpleAnimation = true;
                                story.Children.Add(pt);
                                story.Begin();
                                break;
                            }
                        }
                    }
                }
            }

        }

        #endregion

        /// <summary>
        /// Maps a root key name to its predefined handle value for RegOpenKeyEx; names not listed
        /// fall back to the classes root.
        /// </summary>
        private static UIntPtr TransferKeyName(string keyName)
        {
            UIntPtr HKEY_CLASSES_ROOT = new UIntPtr(0x80000000u);
            UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
            UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
            UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);
            UIntPtr HKEY_CURRENT_CONFIG = new UIntPtr(0x80000005u);
            switch (keyName)
            {
                case "HKEY_CLASSES_ROOT":
                    return HKEY_CLASSES_ROOT;
                case "HKEY_CURRENT_USER":
                    return HKEY_CURRENT_USER;
                case "HKEY_LOCAL_MACHINE":
                    return HKEY_LOCAL_MACHINE;
                case "HKEY_USERS":
                    return HKEY_USERS;
                case "HKEY_CURRENT_CONFIG":
                    return HKEY_CURRENT_CONFIG;
            }
            return HKEY_CLASSES_ROOT;
        }

        /// <summary>
        /// Returns true only if the key opens for query in the 64-bit registry view. The opened
        /// handle is closed again.
        /// </summary>
        public static bool OpenRegKey(string keyName, string subKeyName)
        {
            UIntPtr rootKey = TransferKeyName(keyName);
            IntPtr resultKey;
            // Query access in the 64-bit view, so on a 64-bit system the probe sees the native
            // keys rather than the redirected 32-bit ones.
            int KEY_QUERY_VALUE = 0x0001;
            int KEY_WOW64_64KEY = 0x0100;
            int samDesired = KEY_QUERY_VALUE | KEY_WOW64_64KEY;
            if (RegOpenKeyEx(rootKey, subKeyName, 0, samDesired, out resultKey) == 0)
            {
                // Only the key's existence matters, so the handle is closed at once.
                RegCloseKey(resultKey);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the Test loop on a new thread, passing this control, unless a loop is already
        /// marked as running.
        /// </summary>
        public void TestDll()
        {
            if (!isTestRunning)
            {
                Thread testThread = new Thread(new ParameterizedThreadStart(Test));
                testThread.Start(this);
                isTestRunning = true;
            }
        }

        /// <summary>
        /// Only requests a stop; the loop sees the flag before its next bar and clears both flags
        /// as it exits.
        /// </summary>
        public void StopTest()
        {
            if (isTestRunning)
            {
                isStopping = true;
            }
        }

        /// <summary>
        /// Calls OnTestDll on each bar in list order, over and over, until isStopping is seen. The
        /// bar in progress finishes before the loop returns.
        /// </summary>
        private static void Test(object data)
        {
            RalriNexClass image3D = data as RalriNexClass;
            while (true)
            {
                foreach (SystemPanelBar bar in image3D.BarList)
                {
                    if (isStopping)
                    {
                        isStopping = false;
                        isTestRunning = false;
                        return;
                    }
                    bar.OnTestDll();
                }
            }
        }
    }
}
