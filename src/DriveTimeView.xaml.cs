using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DriveTime.ViewModel;
using MapInfo.Types;

namespace DriveTime
{
    /// <summary>The drive-time panel; its DataContext is a DriveTimeViewModel.</summary>
    public partial class DriveTimeView : UserControl
    {
        // A dependency property, so that the Close button sees the panel even when the host lays
        // the view out before the add-in sets it.
        public static readonly DependencyProperty WindowInfoProperty = DependencyProperty.Register(
            nameof(WindowInfo), typeof(IWindowInfo), typeof(DriveTimeView));

        public DriveTimeView()
        {
            InitializeComponent();
        }

        /// <summary>The docked panel that shows this view, which the Close button closes.</summary>
        public IWindowInfo WindowInfo
        {
            get => (IWindowInfo)GetValue(WindowInfoProperty);
            set => SetValue(WindowInfoProperty, value);
        }

        private void OnColorGroupSelected(object sender, RoutedEventArgs e)
        {
            ((DriveTimeViewModel)DataContext).ColorPaletteColorChangedCommand.Execute(e);
        }
    }

    /// <summary>True when the bound enum value equals the parameter; checking a radio button sets the parameter.</summary>
    public sealed class EnumEqualsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Equals(value, parameter);

        // Unchecking says nothing about which value is wanted; the other button sets it.
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            true.Equals(value) ? parameter : Binding.DoNothing;
    }

    /// <summary>A zone cost as text: NaN is an empty box, and text that is no number is a conversion error.</summary>
    public sealed class CostConverter : IValueConverter
    {
        private string _typedText;
        private double _typedCost = double.NaN;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var cost = (double)value;
            // The cost read back after the box set it keeps the text as typed, e.g. "1." while the
            // user goes on to type "1.5".
            if (_typedText != null && cost.Equals(_typedCost))
            {
                return _typedText;
            }
            return double.IsNaN(cost) ? string.Empty : cost.ToString(culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = (string)value;
            double cost;
            if (string.IsNullOrWhiteSpace(text))
            {
                cost = double.NaN;
            }
            else if (!double.TryParse(text, NumberStyles.Float, culture, out cost))
            {
                // Makes the binding report that the text could not be converted.
                return DependencyProperty.UnsetValue;
            }
            _typedText = text;
            _typedCost = cost;
            return cost;
        }
    }
}
