/*
 * Provides an integer spinner in which a text box and a scroll bar both edit one Value dependency
 * property, kept within Min and Max. Typing goes through valueTxtbx_TextChanged, which parses and
 * clamps the number before assigning Value, and dragging goes through ScrollBar_ValueChanged. Any
 * real change of Value reaches OnPropertyChanged, which writes the number back to both inputs and
 * raises the bubbling ValueChanged routed event for listeners higher in the tree.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ZALDETOR.TrayIconMenu.Helpers
{
    /// <summary>
    /// Interaction logic for NumericUpDown.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class NumericUpDown : UserControl
    {

        public NumericUpDown()
        {
            // The named parts scrollbar and valueTxtbx are only assigned by InitializeComponent,
            // so it must run before they are touched here.
            InitializeComponent();
            // The scroll bar steps through the same range, one at a time.
            scrollbar.Minimum = Min;
            scrollbar.Maximum = Max;
        }

        #region Events

        //The event signature must be the following:
        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        //Don't forgot to register the events you create
        //And an associatd procedure to raise the event
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            name: "ValueChanged",
            routingStrategy: RoutingStrategy.Bubble,
            handlerType: typeof(RoutedEventHandler),
            ownerType: typeof(NumericUpDown)
            );


        #endregion

        #region Dependency Properties

        /// <summary>
        /// The defaults give a range of 0 to 30 and a starting Value of 0; only Value has a change
        /// callback, while Min and Max do not.
        /// </summary>
        public static readonly DependencyProperty MaxProperty =
        DependencyProperty.Register("Max", typeof(int), typeof(NumericUpDown),
            new PropertyMetadata(30));
       
        public static readonly DependencyProperty MinProperty =
        DependencyProperty.Register("Min", typeof(int), typeof(NumericUpDown),
            new PropertyMetadata(0));

        public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Value", typeof(int), typeof(NumericUpDown),
            new PropertyMetadata(0, (d, e) => ((NumericUpDown)d).OnPropertyChanged(d, e)));

        public int Max
        {
            get { return (int)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }
        public int Min
        {
            get { return (int)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }
        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        #endregion

        public void RaiseValueChangedEvent()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(ValueChangedEvent);
            RaiseEvent(newEventArgs);
        }

        /// <summary>
        /// WPF calls this only when Value actually changes, so writing the same number back into
        /// the text box, which re-enters valueTxtbx_TextChanged and sets Value again, stops there
        /// instead of looping.
        /// </summary>
        public void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if(e.Property.Name == "Value")
            {
                // A Value set in code shows in the text box and the scroll bar too.
                valueTxtbx.Text = Value.ToString();
                scrollbar.Value = Value;
                RaiseValueChangedEvent();
            }            
        }

        private void valueTxtbx_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Text that is not an integer, or is too large for int, makes Convert.ToInt32
                // throw, and the empty catch then leaves Value as it was.
                int val = Convert.ToInt32(valueTxtbx.Text);

                // Out-of-range input is pulled to the nearest bound: with Min 0 and Max 30, typing
                // 45 sets Value to 30 and the text is rewritten as 30.
                if (val < Min)
                    Value = Min;
                else if (val > Max)
                    Value = Max;
                else
                    Value = val;
                valueTxtbx.Text = Value.ToString();
                RaiseValueChangedEvent();
            }
            catch { }
        }

        private void ScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast drops the fraction, so a scroll bar position of 12.7 becomes 12.
            Value = (int)scrollbar.Value;
            RaiseValueChangedEvent();
        }
    }    
}
