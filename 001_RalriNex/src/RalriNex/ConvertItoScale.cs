/*
 * WPF value converter that shifts a bar index by a fixed offset, wraps it by the bar count, and
 * maps it through a Y position to a scale; ConvertBack reverses that chain.
 */
namespace RalriNex
{
    class ConvertItoScale : System.Windows.Data.IValueConverter
    {
        RalriNexClass Space3D = null;
        double OffsetI = 0;
        public ConvertItoScale(RalriNexClass space3d, double offSetI)
        {
            Space3D = space3d;
            OffsetI = offSetI;
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The sum wraps into range, e.g. with 10 bars and offset 3, value 8 gives 11 % 10 = 1.
            double i = ((double)value + OffsetI) % Space3D.GetBarNum();
            double y = Space3D.itoY(i);
            return Space3D.YtoScale(y);
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double y = Space3D.ScaletoY((double)value);
            double i = Space3D.Ytoi(y);
            double result = i - OffsetI;
            // A zero or negative result gets the bar count added, so exactly 0 comes back as the
            // bar count.
            if (result > 0) return result;
            return result + Space3D.GetBarNum();
        }
    }
}
