/*
 * Shows a bar of launcher icons, one for each tool found under local-machine registry keys, with a
 * name bubble over the hovered icon, and starts the clicked tool's executable. The constructor
 * creates the collections, then Init fills parallel name and path lists, copies them into
 * BriveriaToolArray, and places image i at i * 120 + 240, hiding icons that fall outside the
 * 220–740 window. Each image is the key into BriveriaToolPosition and BriveriaToolInformation and
 * sits at the same index in BriveriaToolImage, so handlers go from the sender to its x position
 * and tool record. An arrow click sets a direction and a counter and attaches TimeTick to a timer
 * that runs at 24 frames per second; TimeTick shifts every icon by one slot and detaches itself
 * when the counter reaches zero. Launching a tool turns off hit testing and asks the main window
 * to quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RalriNex
{
    public class SP_BriveriaApplicationControlBar : SystemPanelBar
	{
		#region PublicConstant

		/// <summary>
		/// Sets the fixed buffer size, in characters, of both string fields of BriveriaTool when
		/// the struct is marshalled.
		/// </summary>
		public const int MAX_PATH = 260;

		#endregion

		#region PrivateConstant

		/// <summary>
		/// Every image is loaded through a relative Uri built by appending a file name to this
		/// folder.
		/// </summary>
		private static readonly string IMAGE_PATH = "./images/BriveriaApp/";

		private static readonly string BRIVERIA_TOOL_ICON = "briveria_tool.png";

		private static readonly string BUBBLE_LEFT = "bubble_left.png";
		private static readonly string BUBBLE_MIDDLE = "bubble_middle.png";
		private static readonly string BUBBLE_RIGHT = "bubble_right.png";
		private static readonly string BUBBLE_REPEAT = "bubble_repeat.png";

		private static string[] BriveriaToolNames = new string[] { "Splendid", "LifeFrame3", "Live Update", "SmartLogon" };

		/// <summary>
		/// The bubble is built from five pieces in a row: left cap, stretched strip, middle,
		/// stretched strip, right cap. All pieces are 53 px high, and each strip is 1 px wide times
		/// the stretch value computed from the text width.
		/// </summary>
		private static readonly double BUBBLE_LEFT_WIDTH = 14;
		private static readonly double BUBBLE_LEFT_HEIGHT = 53;

		private static readonly double BUBBLE_RIGHT_WIDTH = 20;
		private static readonly double BUBBLE_RIGHT_HEIGHT = 53;

		private static readonly double BUBBLE_MIDDLE_WIDTH = 31;
		private static readonly double BUBBLE_MIDDLE_HEIGHT = 53;

		private static readonly double BUBBLE_REPEAT_WIDTH = 1;
		private static readonly double BUBBLE_REPEAT_HEIGHT = 53;

		private static readonly double ICON_WIDTH = 100;
		private static readonly double ICON_HEIGHT = 100;

		/// <summary>
		/// An icon is shown only while its left edge is at least 220 and its right edge (x + 100)
		/// is at most 740.
		/// </summary>
		private static readonly double LEFT_RANGE = 220;
		private static readonly double RIGHT_RANGE = 740;

		/// <summary>
		/// The arrows sit just outside the visible window, at 202 on the left and 742 on the right.
		/// </summary>
		private static readonly double LEFTARROW_X = 202;
		private static readonly double RIGHTARROW_X = 742;
		private static readonly double ARROW_Y = 105;

		/// <summary>
		/// Icon left edges are 120 px apart, and the first icon starts at 240.
		/// </summary>
		private static readonly double UNIT_IMAGE = 120;

		private static readonly double DELTA_X = 240;

		private static readonly int FramePerSecond = 24;

		#endregion

		#region BriveriaToolStruct

		/// <summary>
		/// Sequential layout with fixed-length Unicode strings gives the struct a fixed marshalled
		/// size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct BriveriaTool
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
			public string ToolName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
			public string ToolPath;
		}

		#endregion

		#region Common

		/// <summary>
		/// Built from the name and path lists, so entry i matches BriveriaToolImage[i].
		/// </summary>
		private BriveriaTool[] BriveriaToolArray;

		private List<string> BriveriaToolNameList;

		private List<string> BriveriaToolPathList;

		private List<BriveriaTool> BriveriaToolList;

		/// <summary>
		/// Incremented once per detected tool. It sizes the array and bounds every loop over the
		/// icons.
		/// </summary>
		private int BriveriaToolCount = 0;

		#endregion

		#region MainBarUIElement

		private List<Image> BriveriaToolImage;

		private Dictionary<string, string> BriveriaToolImageName;

		/// <summary>
		/// Current left x of each icon. TimeTick updates this value and then sets Canvas.Left from
		/// it, so this dictionary, not the canvas, holds the position.
		/// </summary>
		private Dictionary<Image, double> BriveriaToolPosition;

		private Dictionary<Image, BriveriaTool> BriveriaToolInformation;

		private Canvas BriveriaAPCanvas;

		/// <summary>
		/// Kept at zero size, so its pieces draw outside its bounds, placed relative to its left
		/// edge.
		/// </summary>
		private Canvas BubbleCanvas;

		private Image BackgroundBar;

		private Image BubbleLeft;
		private Image BubbleRight;
		private Image BubbleMiddle;
		private Image BubbleRepeatL;
		private Image BubbleRepeatR;
		private Image ToolImage;

		private TextBlock BubbleText;

		private Label BubbleLabel;

		private Polygon LeftArrow = new Polygon();
		private Polygon RightArrow = new Polygon();

		/// <summary>
		/// The arrow highlighted by the last accepted click. Its fill is restored when the
		/// animation ends.
		/// </summary>
		private Polygon PreArrow;

		/// <summary>
		/// 20 ticks of 6 px each make one full 120 px slot.
		/// </summary>
		private int ANIMATION_TIME = 20;
		private int ANIMATION_STEP = 6;
		/// <summary>
		/// A nonzero value means an animation is running, and arrow clicks are ignored while it
		/// lasts.
		/// </summary>
		private int AnimationCounter = 0;
		/// <summary>
		/// 1-based index of the leftmost visible icon, changed by one on each accepted arrow click.
		/// </summary>
		private int FirstImage = 1;

		/// <summary>
		/// Set on mouse-down over an icon, so a launch happens only when both the press and the
		/// release land on an icon.
		/// </summary>
		private bool IsClickOnTool = false;

		/// <summary>
		/// True shifts the icons to the right, toward larger x.
		/// </summary>
		private bool IsLeft;

		private DispatcherTimer ApMoveTimer;

		#endregion

		/// <summary>
		/// Hides the title and the bubble when focus is lost. Regaining focus shows only the title;
		/// the bubble comes back on the next mouse-enter over an icon.
		/// </summary>
		public override void FocusChanged()
		{
			if (BarFocus)
			{
				BarTitleLabel.Visibility = Visibility.Visible;
			}
			else
			{
				BarTitleLabel.Visibility = Visibility.Hidden;
				BubbleCanvas.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// The collections must exist before Init, because Init fills them.
		/// </summary>
		public SP_BriveriaApplicationControlBar()
		{
			BriveriaToolImage = new List<Image>();
			BriveriaToolPosition = new Dictionary<Image, double>();
			BriveriaToolInformation = new Dictionary<Image, BriveriaTool>();
			BriveriaToolNameList = new List<string>();
			BriveriaToolPathList = new List<string>();
			BriveriaToolList = new List<BriveriaTool>();
			BriveriaToolImageName = new Dictionary<string, string>();
			Init();
		}

		private void Init()
		{

			SystemPanelBarName = "BriveriaApplicationControlBar";

			/* BriveriaApps detect*/
			try
			{
				// Each key is read on its own. A tool is added only when both values exist, and
				// its name and path are appended together so the two lists keep the same index.
				Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\BRIVERIA Splendid");
				

				if (k != null && k.GetValue("InstalledDir") !=null && k.GetValue("DisplayName") != null)
				{
					BriveriaToolNameList.Add((string)k.GetValue("DisplayName"));
					string ToolPath = k.GetValue("InstalledDir").ToString();

					// The executable name is appended directly to InstalledDir, so the result is a
					// valid path only if that value ends with a separator.
					ToolPath += @"Backbone.exe";

					BriveriaToolPathList.Add(ToolPath);
					// The image-name map is keyed by display name, and Add throws on a duplicate
					// name. The catch then reports the error, and any keys not yet read are
					// skipped.
					BriveriaToolImageName.Add((string)k.GetValue("DisplayName"), "Splendid.png");
					BriveriaToolCount++;
				}
				if (k != null) k.Close();

				k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\LifeFrame");
				if (k != null && k.GetValue("Path") != null && k.GetValue("DisplayName") != null)
				{
					BriveriaToolNameList.Add((string)k.GetValue("DisplayName"));
					BriveriaToolPathList.Add((string)k.GetValue("Path"));
					BriveriaToolImageName.Add((string)k.GetValue("DisplayName"), "LifeFrame.png");
					BriveriaToolCount++;
				}
				if (k != null) k.Close();

				// If this key exists but lacks either value, a fixed name is used with one of two
				// install paths. The choice comes from the boolean "64Bit" application property,
				// and the cast throws if that property is absent.
				k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\SmartCore");
				if (k != null)
				{
					if (k.GetValue("Path") != null && k.GetValue("DisplayName") != null)
					{
						BriveriaToolNameList.Add((string)k.GetValue("DisplayName"));
						BriveriaToolPathList.Add((string)k.GetValue("Path"));
						BriveriaToolImageName.Add((string)k.GetValue("DisplayName"), "Smart Logon.png");
						BriveriaToolCount++;
					}
					else
					{
						BriveriaToolNameList.Add("SmartLogon");
						if ((bool)Application.Current.Properties["64Bit"])
						{
							BriveriaToolPathList.Add(@"C:\Program Files (X86)\BRIVERIA\SmartLogon\logonmgr.exe");
						}
						else
						{
							BriveriaToolPathList.Add(@"C:\Program Files\BRIVERIA\SmartLogon\logonmgr.exe");
						}
						BriveriaToolImageName.Add("SmartLogon", "Smart Logon.png");
						BriveriaToolCount++;
					}
					k.Close();
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Exception on Initial BriveriaToolList" + e, "ControlDeck Exception");
			}

			try
			{

				// Only the first BriveriaToolCount entries are used. Names and paths share an
				// index because each detected tool adds to both lists together.
				BriveriaToolArray = new BriveriaTool[BriveriaToolCount];

				for (int counter = 0; counter < BriveriaToolCount; counter++)
				{
					BriveriaTool tool = new BriveriaTool();

					tool.ToolName = BriveriaToolNameList[counter];
					tool.ToolPath = BriveriaToolPathList[counter];

					BriveriaToolArray[counter] = tool;
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Exception on Initial BriveriaToolArray" + e, "ControlDeck Exception");
			}

			/*Canvas*/
			BriveriaAPCanvas = new Canvas();
			// The canvas takes the bar size defined by the base class.
			BriveriaAPCanvas.Width = BAR_WIDTH;
			BriveriaAPCanvas.Height = BAR_HEIGHT;

			// A release anywhere on the canvas clears a pending icon press.
			BriveriaAPCanvas.MouseLeftButtonUp += new MouseButtonEventHandler(BriveriaAPCanvas_MouseLeftButtonUp);

			String imgPath = IMAGE_PATH + "Base_Application.png";
			BackgroundBar = new Image();
			BackgroundBar.Width = BAR_WIDTH;
			BackgroundBar.Height = BAR_HEIGHT;
			BackgroundBar.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
			// Added first, so it draws beneath every later child.
			BriveriaAPCanvas.Children.Add(BackgroundBar);
			Canvas.SetLeft(BackgroundBar, 0);
			Canvas.SetTop(BackgroundBar, 0);

			/* BriveriaTool Icon */
			for (int i = 0; i < BriveriaToolCount; i++)
			{
				
				ToolImage = new Image();

				// The icon file is looked up by the registry display name, so the name stored in
				// BriveriaToolArray must match the key added during detection.
				imgPath = IMAGE_PATH + BriveriaToolImageName[BriveriaToolArray[i].ToolName];

				try
				{
					// If this image cannot be created, the generic tool icon is used instead.
					ToolImage.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));

				}
				catch (Exception e)
				{
					MessageBox.Show(e.ToString(), "Fail to initial the BriveriaTool Icon");
					imgPath = IMAGE_PATH + BRIVERIA_TOOL_ICON;

					ToolImage.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
				}

				ToolImage.Stretch = System.Windows.Media.Stretch.Fill;
				ToolImage.Cursor = System.Windows.Input.Cursors.Hand;
				ToolImage.Width = ICON_WIDTH;
				ToolImage.Height = ICON_HEIGHT;

				// For example, i = 0 gives x = 240 and i = 3 gives 600, with its right edge at
				// 700, so both are visible. i = 4 gives 720, and its right edge at 820 exceeds
				// 740, so it starts hidden.
				double x = i * UNIT_IMAGE + DELTA_X;
				if (x < LEFT_RANGE || x + ICON_WIDTH > RIGHT_RANGE)
				{
					ToolImage.Visibility = Visibility.Hidden;
				}

				ToolImage.MouseLeftButtonDown += new MouseButtonEventHandler(ToolImage_MouseLeftButtonDown);
				ToolImage.MouseLeftButtonUp += new MouseButtonEventHandler(ToolImage_MouseLeftButtonUp);
				ToolImage.MouseEnter += new MouseEventHandler(ToolImage_MouseEnter);
				ToolImage.MouseLeave += new MouseEventHandler(ToolImage_MouseLeave);


				Canvas.SetLeft(ToolImage, x);
				Canvas.SetTop(ToolImage, 40);

				BriveriaAPCanvas.Children.Add(ToolImage);

				// The position and the tool record are keyed by the image object itself. The list
				// keeps creation order, so index i still matches BriveriaToolArray[i].
				BriveriaToolPosition.Add(ToolImage, x);
				BriveriaToolImage.Add(ToolImage);
				BriveriaToolInformation.Add(ToolImage, BriveriaToolArray[i]);
			}

			BubbleCanvas = new Canvas();
			BubbleCanvas.Width = 0;
			BubbleCanvas.Height = 0;

			BubbleText = new TextBlock();
			BubbleLabel = new Label();

			BubbleText.FontSize = 20;
			BubbleText.Foreground = Brushes.GhostWhite;
			BubbleText.FontFamily = new FontFamily("Segoe UI");
			BubbleText.TextAlignment = TextAlignment.Center;

			BubbleText.Text = "BriveriaApp";

			BubbleLabel.Content = BubbleText;

			// Measures the text with GDI+ on the screen device, using the same font and pixel size
			// as the TextBlock. Both objects are disposed right after measuring.
			System.Drawing.Graphics gObj = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
			System.Drawing.Font fontObj = new System.Drawing.Font("Segoe UI", (float)BubbleText.FontSize, System.Drawing.GraphicsUnit.Pixel);

			double TextWidth = gObj.MeasureString(BubbleText.Text, fontObj).Width;
			fontObj.Dispose();
			gObj.Dispose();

			// The text width beyond the middle piece is split between the two strips, so the
			// bubble grows evenly on both sides. For example, 131 px of text gives (131 − 31) / 2
			// = 50 px per strip.
			double BUBBLE_REPEAT_DEL = (TextWidth - BUBBLE_MIDDLE_WIDTH) / 2;

			imgPath = IMAGE_PATH + BUBBLE_LEFT;
			BubbleLeft = new Image();
			BubbleLeft.Width = BUBBLE_LEFT_WIDTH;
			BubbleLeft.Height = BUBBLE_LEFT_HEIGHT;
			BubbleLeft.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
			BubbleCanvas.Children.Add(BubbleLeft);

			imgPath = IMAGE_PATH + BUBBLE_REPEAT;
			BubbleRepeatL = new Image();
			BubbleRepeatL.Width = BUBBLE_REPEAT_DEL;
			BubbleRepeatL.Height = BUBBLE_REPEAT_HEIGHT;
			BubbleRepeatL.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
			BubbleRepeatL.Stretch = Stretch.Fill;
			BubbleCanvas.Children.Add(BubbleRepeatL);

			imgPath = IMAGE_PATH + BUBBLE_MIDDLE;
			BubbleMiddle = new Image();
			BubbleMiddle.Width = BUBBLE_MIDDLE_WIDTH;
			BubbleMiddle.Height = BUBBLE_MIDDLE_HEIGHT;
			BubbleMiddle.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
			BubbleCanvas.Children.Add(BubbleMiddle);

			imgPath = IMAGE_PATH + BUBBLE_REPEAT;
			BubbleRepeatR = new Image();
			BubbleRepeatR.Width = (BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL);
			BubbleRepeatR.Height = BUBBLE_REPEAT_HEIGHT;
			BubbleRepeatR.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
			BubbleRepeatR.Stretch = Stretch.Fill;
			BubbleCanvas.Children.Add(BubbleRepeatR);

			imgPath = IMAGE_PATH + BUBBLE_RIGHT;
			BubbleRight = new Image();
			BubbleRight.Width = BUBBLE_RIGHT_WIDTH;
			BubbleRight.Height = BUBBLE_RIGHT_HEIGHT;
			BubbleRight.Source = new BitmapImage(new Uri(imgPath, UriKind.Relative));
			BubbleCanvas.Children.Add(BubbleRight);

			Canvas.SetLeft(BubbleLeft, 0);
			Canvas.SetTop(BubbleLeft, 0);

			// Each joint overlaps the previous piece by 0.5 px, which is why the offsets subtract
			// 0.5, 1, 1.5 and 2. With 50 px strips, the left edges are 0, 13.5, 63, 93.5 and 143.
			Canvas.SetLeft(BubbleRepeatL, BUBBLE_LEFT_WIDTH - 0.5);
			Canvas.SetTop(BubbleRepeatL, 0);

			Canvas.SetLeft(BubbleMiddle, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL - 1);
			Canvas.SetTop(BubbleMiddle, 0);

			Canvas.SetLeft(BubbleRepeatR, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL + BUBBLE_MIDDLE_WIDTH - 1.5);
			Canvas.SetTop(BubbleRepeatR, 0);

			Canvas.SetLeft(BubbleRight, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL + BUBBLE_MIDDLE_WIDTH + BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL - 2);
			Canvas.SetTop(BubbleRight, 0);

			BubbleCanvas.Children.Add(BubbleLabel);

			// The text begins just after the left cap.
			Canvas.SetLeft(BubbleLabel, BUBBLE_LEFT_WIDTH);

			BriveriaAPCanvas.Children.Add(BubbleCanvas);
			Canvas.SetLeft(BubbleCanvas, 0);
			// The bubble is lifted 15 px above the top of the bar.
			Canvas.SetTop(BubbleCanvas, -15);
			BubbleCanvas.Visibility = System.Windows.Visibility.Hidden;

			BarTitleTextBlock = new TextBlock();
			BarTitleLabel = new Label();

			BarTitleTextBlock.FontSize = 30;
			BarTitleTextBlock.Foreground = Brushes.GhostWhite;
			BarTitleTextBlock.FontFamily = new FontFamily("Segoe UI");
			BarTitleTextBlock.TextAlignment = TextAlignment.Center;

			// The title text is read from an application property.
			BarTitleTextBlock.Text = (String)Application.Current.Properties["TITLE_ASUSAPPLICATION"];

			BarTitleLabel.Content = BarTitleTextBlock;

			BriveriaAPCanvas.Children.Add(BarTitleLabel);

			Canvas.SetLeft(BarTitleLabel, 20);
			// A negative bottom offset lets the title hang 20 px below the canvas edge.
			Canvas.SetBottom(BarTitleLabel, -20);

			/*Timer*/
			ApMoveTimer = new DispatcherTimer();
			// One frame period: 1000 / 24 = 41 ms. The timer starts here but moves nothing until
			// an arrow click attaches TimeTick.
			ApMoveTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000 / FramePerSecond);
			// The timer runs from here on, but it moves nothing until an arrow click attaches
			// TimeTick.
			ApMoveTimer.Start();

			this.Content = BriveriaAPCanvas;
		}

		/// <summary>
		/// Mouse-up bubbles from an icon to the canvas, so the icon handler runs first. This
		/// handler clears the flag only for releases the icon handler did not handle.
		/// </summary>
		private void BriveriaAPCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (BarFocus)
			{
				IsClickOnTool = false;
			}
		}

		#region SystemPanel Function

		/// <summary>
		/// Only delegates to the base class.
		/// </summary>
		public override void OnQuit()
		{
			base.OnQuit();
		}
		#endregion

		#region MainBarFunction

		/// <summary>
		/// Both arrows share one mouse-down handler, which tells them apart by comparing the sender
		/// with these fields.
		/// </summary>
		private void AddArrows()
		{
			LeftArrow.Fill = System.Windows.Media.Brushes.GhostWhite;
			LeftArrow.Stroke = System.Windows.Media.Brushes.Gray;

			LeftArrow.Points = new System.Windows.Media.PointCollection();
			// Three points form each triangle inside an 18 by 17 px box, drawn as mirror images of
			// each other.
			LeftArrow.Points.Add(new System.Windows.Point(18, 0));
			LeftArrow.Points.Add(new System.Windows.Point(0, 6));
			LeftArrow.Points.Add(new System.Windows.Point(10, 17));

			LeftArrow.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(Image_MouseLeftButtonDown);
			LeftArrow.Cursor = System.Windows.Input.Cursors.Hand;

			Canvas.SetLeft(LeftArrow, LEFTARROW_X);
			Canvas.SetTop(LeftArrow, ARROW_Y);

			BriveriaAPCanvas.Children.Add(LeftArrow);

			RightArrow.Fill = System.Windows.Media.Brushes.GhostWhite;
			RightArrow.Stroke = System.Windows.Media.Brushes.Gray;

			RightArrow.Points = new System.Windows.Media.PointCollection();
			RightArrow.Points.Add(new System.Windows.Point(0, 0));
			RightArrow.Points.Add(new System.Windows.Point(18, 6));
			RightArrow.Points.Add(new System.Windows.Point(10, 17));

			RightArrow.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(Image_MouseLeftButtonDown);
			RightArrow.Cursor = System.Windows.Input.Cursors.Hand;

			Canvas.SetLeft(RightArrow, RIGHTARROW_X);
			Canvas.SetTop(RightArrow, ARROW_Y);

			BriveriaAPCanvas.Children.Add(RightArrow);
		}

		private void ToolImage_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (BarFocus)
			{
				// Hidden only while focused. When focus is lost, FocusChanged has already hidden
				// the bubble.
				BubbleCanvas.Visibility = System.Windows.Visibility.Hidden;
			}
		}

		private void ToolImage_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (BarFocus)
			{
				Image ImageSenderPointer = sender as Image;

				// The hovered image is the key into its tool record, so the bubble shows the
				// registry display name.
				BubbleText.Text = BriveriaToolInformation[ImageSenderPointer].ToolName;

				System.Drawing.Graphics gObj = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
				System.Drawing.Font fontObj = new System.Drawing.Font("Segoe UI", (float)BubbleText.FontSize, System.Drawing.GraphicsUnit.Pixel);

				double TextWidth = gObj.MeasureString(BubbleText.Text, fontObj).Width;
				fontObj.Dispose();
				gObj.Dispose();

				// Recomputed for this tool's name, using the same layout as Init.
				double BUBBLE_REPEAT_DEL = (TextWidth - BUBBLE_MIDDLE_WIDTH) / 2;

				BubbleRepeatL.Width = (BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL);
				BubbleRepeatR.Width = (BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL);

				Canvas.SetLeft(BubbleLeft, 0);
				Canvas.SetTop(BubbleLeft, 0);

				Canvas.SetLeft(BubbleRepeatL, BUBBLE_LEFT_WIDTH - 0.5);
				Canvas.SetTop(BubbleRepeatL, 0);

				Canvas.SetLeft(BubbleMiddle, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL - 1);
				Canvas.SetTop(BubbleMiddle, 0);

				Canvas.SetLeft(BubbleRepeatR, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL + BUBBLE_MIDDLE_WIDTH - 1.5);
				Canvas.SetTop(BubbleRepeatR, 0);

				Canvas.SetLeft(BubbleRight, BUBBLE_LEFT_WIDTH + BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL + BUBBLE_MIDDLE_WIDTH + BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL - 2);
				Canvas.SetTop(BubbleRight, 0);

				// Centres the middle piece over the icon, offset by about 1 px because of the
				// overlap. For example, an icon at 240 with 50 px strips gives 240 + 50 − 15.5 −
				// 50 − 14 = 210.5.
				Canvas.SetLeft(BubbleCanvas, BriveriaToolPosition[ImageSenderPointer] + ICON_WIDTH / 2 - BUBBLE_MIDDLE_WIDTH / 2 - BUBBLE_REPEAT_WIDTH * BUBBLE_REPEAT_DEL - BUBBLE_LEFT_WIDTH);

				BubbleCanvas.Visibility = System.Windows.Visibility.Visible;
			}
		}

		private void ToolImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (BarFocus)
			{
				IsClickOnTool = true;
			}
		}

		private void ToolImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (BarFocus)
			{
				if (IsClickOnTool)
				{
					// The flag is cleared and the bubble hidden before the launch.
					IsClickOnTool = false;
					BubbleCanvas.Visibility = System.Windows.Visibility.Hidden;
					Image ImageSenderPointer = sender as Image;
					int ImageNumberInList = BriveriaToolImage.IndexOf(ImageSenderPointer);

					foreach (Image image in BriveriaToolImage)
					{
						// Hit testing is turned off on every icon and on the main window, so
						// further clicks are ignored while the window quits. IgnoreDeactive is set
						// to true before the launched process can take focus.
						image.IsHitTestVisible = false;
					}
					Application.Current.MainWindow.IsHitTestVisible = false;
					Application.Current.Properties["IgnoreDeactive"] = true;

					try
					{
						// Only FileName is set. If the start fails, a message is shown, and the
						// quit below still runs.
						Process Proc = new Process();
						Proc.StartInfo.FileName = BriveriaToolInformation[ImageSenderPointer].ToolPath;
						Proc.Start();
					}
					catch (Exception err)
					{
						MessageBox.Show("Exception on Run BriveriaTool" + err, "ControlDeck");
					}

					// The cast throws if the main window is not a SystemPanel.Window1.
					SystemPanel.Window1 Win = (SystemPanel.Window1)Application.Current.MainWindow;
					Win.QuitOnOtherToolsRun();
				}

				// Also clears the flag when the release had no matching press on an icon.
				IsClickOnTool = false;
			}
		}

		private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (BarFocus)
			{
				// Clicks are accepted only when no animation is running.
				if (AnimationCounter == 0)
				{
					Polygon arrow = sender as Polygon;



					// FirstImage counts from 1. Left is allowed while it is above 1, right while
					// it is below BriveriaToolCount - 2. With three or fewer tools, right never
					// moves.
					if (arrow == LeftArrow && FirstImage > 1)
					{
						IsLeft = true;

						AnimationCounter = ANIMATION_TIME;
						// The left arrow moves the icons right, showing earlier tools. For
						// example, with five tools, the right arrow is accepted twice in a row
						// (FirstImage goes from 1 to 3), and a third click is ignored.
						FirstImage--;

					}
					else if (arrow == RightArrow && FirstImage < BriveriaToolCount - 2)
					{
						IsLeft = false;

						AnimationCounter = ANIMATION_TIME;
						FirstImage++;
					}
					else
					{
						return;
					}
					// The handler is attached once per accepted click. TimeTick removes it on the
					// tick after the counter reaches zero.
					ApMoveTimer.Tick += new EventHandler(TimeTick);
					// The clicked arrow is highlighted until the animation ends.
					arrow.Fill = System.Windows.Media.Brushes.SkyBlue;

					PreArrow = arrow;
				}
			}
		}

		/// <summary>
		/// Each tick moves every icon ANIMATION_STEP px. ANIMATION_TIME ticks give 20 * 6 = 120 px,
		/// exactly one UNIT_IMAGE slot, so icons land on the same grid they started on.
		/// </summary>
		private void TimeTick(object sender, System.EventArgs e)
		{
			//Set Move Image
			int i;

			// At 1000 / 24 = 41 ms per tick, a full 20-tick shift takes about 0.8 s.
			if (AnimationCounter > 0)
			{
				if (IsLeft)
				{
					for (i = 0; i < BriveriaToolCount; i++)
					{
						BriveriaToolPosition[BriveriaToolImage[i]] += ANIMATION_STEP;

						Canvas.SetLeft(BriveriaToolImage[i], BriveriaToolPosition[BriveriaToolImage[i]]);

						// This is the same visibility test as in Init, written as x > 740 − 100.
						if (BriveriaToolPosition[BriveriaToolImage[i]] < LEFT_RANGE || BriveriaToolPosition[BriveriaToolImage[i]] > RIGHT_RANGE - ICON_WIDTH)
						{
							BriveriaToolImage[i].Visibility = Visibility.Hidden;
						}
						else
						{
							BriveriaToolImage[i].Visibility = Visibility.Visible;
						}
					}
				}
				else
				{
					for (i = 0; i < BriveriaToolCount; i++)
					{
						BriveriaToolPosition[BriveriaToolImage[i]] -= ANIMATION_STEP;

						Canvas.SetLeft(BriveriaToolImage[i], BriveriaToolPosition[BriveriaToolImage[i]]);

						// The test is the same as in the left branch; icons leaving the window
						// here are collapsed rather than hidden. The canvas places children
						// absolutely, so neither state moves the other icons.
						if (BriveriaToolPosition[BriveriaToolImage[i]] < LEFT_RANGE || BriveriaToolPosition[BriveriaToolImage[i]] > RIGHT_RANGE - ICON_WIDTH)
						{
							BriveriaToolImage[i].Visibility = Visibility.Collapsed;
						}
						else
						{
							BriveriaToolImage[i].Visibility = Visibility.Visible;
						}
					}
				}
				AnimationCounter--;
			}
			else
			{
				// Removing a newly created delegate works, because delegates compare equal when
				// they have the same target and method.
				ApMoveTimer.Tick -= new EventHandler(TimeTick);
				PreArrow.Fill = System.Windows.Media.Brushes.GhostWhite;
			}
		}

		#endregion
	}
}
