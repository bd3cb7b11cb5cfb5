/*
 * A WPF user control whose Value dependency property defaults to 0 and binds two-way by default,
 * so a binding that gives no Mode gets each button step written back to its source.
 */
using System.Windows;
using System.Windows.Controls;

namespace OpticalLaserControl
{
    /// <summary>
    /// A text box with up/down buttons that step Value by 1.
    /// </summary>
    public partial class NumericSpinner : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumericSpinner),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public NumericSpinner()
        {
            InitializeComponent();
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            // Goes through the Value setter, so SetValue notifies bindings; no lower or upper
            // bound is applied.
            Value++;
        }

        private void Down_Click(object sender, RoutedEventArgs e)
        {
            Value--;
        }
    }
}
