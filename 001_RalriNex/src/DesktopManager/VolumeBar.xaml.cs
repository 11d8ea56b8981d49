/*
 * Code-behind for a volume slider that gives itself its own name scope, shows a localized title,
 * and beeps when the slider is released.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Media;

namespace DesktopManager
{
	/// <summary>
	/// Interaction logic for VolumeBar.xaml
	/// </summary>
	public partial class VolumeBar : UserControl
	{
		public VolumeBar()
		{
            InitializeComponent();

            // The slider is registered in a new scope so it can be looked up by name within this
            // control.
            NameScope.SetNameScope(this, new NameScope());
            this.RegisterName(this.SliderVolume.Name, this.SliderVolume);

            this.BarTitleVolume.Text = ((App)Application.Current).MUI.GetString("ID_Volume");
		}

        /// <summary>
        /// PreviewMouseUp tunnels, so the beep plays even when the thumb handles the release.
        /// </summary>
        private void SliderVolume_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            System.Media.SystemSounds.Beep.Play();
        }
	}
}
