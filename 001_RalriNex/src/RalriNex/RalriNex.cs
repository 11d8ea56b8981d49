/*
 * Two WPF value converters turn a bar position, shifted by a fixed offset and wrapped by
 * RalriNexClass.GetBarNum, into a Y or X coordinate through that class, and turn a coordinate back
 * into a position.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RalriNex
{
    internal class ConvertItoY : System.Windows.Data.IValueConverter
    {
        private RalriNexClass Space3D = null;
        private double OffsetI = 0;

        public ConvertItoY(RalriNexClass space3d, double offSetI)
        {
            Space3D = space3d;
            OffsetI = offSetI;
        }
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // With 5 bars and offset 2, value 4 gives (4 + 2) % 5 = 1.
            double i = ((double)value + OffsetI) % Space3D.GetBarNum();
            return Space3D.itoY(i);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double i = Space3D.Ytoi((double)value) - OffsetI;
            // Removes the offset and wraps: 1 with offset 2 gives -1, returned as 4 with 5 bars;
            // an exact 0 also comes back as the bar count.
            if (i > 0) return i;
            else return i + Space3D.GetBarNum();
        }
    }

    internal class ConvertItoX : System.Windows.Data.IValueConverter
    {
        private RalriNexClass Space3D = null;
        private double OffsetI = 0;

        public ConvertItoX(RalriNexClass space3d, double offSetI)
        {
            Space3D = space3d;
            OffsetI = offSetI;
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double i = ((double)value + OffsetI) % Space3D.GetBarNum();
            return Space3D.itoX(i);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // X goes through XtoY first, then takes the same path as ConvertItoY.ConvertBack.
            double Y = Space3D.XtoY((double)value);
            double i = Space3D.Ytoi(Y) - OffsetI;
            if (i > 0) return i;
            else return i + Space3D.GetBarNum();
        }
    }
}
