/*
 * Shows a topmost popup with one check-in card and closes it after Countdown seconds. A label
 * shows the seconds that remain. ShowCard fills the card, shows the window and starts a new
 * one-second WinForms timer, whose ticks count down and then save the position and close the
 * window. A left click pauses or resumes the countdown. Dragging moves the window and resumes the
 * countdown when the mouse is released. The position is written to the current user's registry key
 * and read back when the window loads, and a horizontal position that fits no screen is moved onto
 * the primary screen.
 */
using PelbeLia;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ZALDETOR_Themes
{
    /// <summary>
    /// Interaktionslogik für CardWindow.xaml
    /// </summary>
    public partial class CardWindow : Window
    {
        /// <summary>
        /// Seconds left on the running countdown. It is reset from countdown whenever a card is
        /// shown.
        /// </summary>
        private int counter = 10;
        private int countdown = 10;
        /// <summary>
        /// A WinForms timer raises Tick on the thread that created it, so the tick handler can
        /// update WPF controls directly.
        /// </summary>
        private System.Windows.Forms.Timer timer1;
        private SolidColorBrush gray = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240));
        private SolidColorBrush white = new SolidColorBrush(Colors.White);
        private string registryRoot = @"Software\Examplesoft\ZALDETOR\Settings";
        private bool mouseDown;
        private System.Windows.Point posold;
        private bool pop = false;
        /// <summary>
        /// Starts true, so the first timeout saves the position even if the window was never
        /// dragged.
        /// </summary>
        private bool positionsChanged = true;
        private bool isOpen = false;
        private bool mouseMoving = false;
        private bool timerStopped = false;

        public CardWindow()
        {
            InitializeComponent();
            this.Topmost = true;
            // The window stays hidden until ShowCard is called.
            this.Hide();            
        }

        public int Countdown
        {
            get
            {
                return countdown;
            }
            set
            {
                countdown = value;
            }
        }

        public bool IsOpen
        {
            get
            {
                return isOpen;
            }
        }

        public bool? ShowCard(Authorize authorization)
        {
            cardControl.Authorization(authorization);
            // Setting Pop to true both shows the window and restarts the countdown. ShowCard
            // always returns true.
            Pop = true;
            return true;
        }

        private bool Pop
        {
            set
            {
                this.pop = value;
                if (pop)
                {
                    this.Show();
                    this.CountdownWindow();
                }
            }
        }

        [ExcludeFromCodeCoverage]
        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void CountdownWindow()
        {
            // The last card's timer is stopped, so a new card does not count down twice.
            timer1?.Stop();
            timer1 = new System.Windows.Forms.Timer();
            timer1.Tick += new System.EventHandler(timer1_Tick);
            timer1.Interval = 1000; // in miliseconds
            timer1.Start();
            // The reset can follow Start because the first Tick only comes 1000 ms later.
            counter = countdown;
            timerlbl.Content = counter;
        }

        [ExcludeFromCodeCoverage]
        private void timer1_Tick(object sender, EventArgs e)
        {            
            // With Countdown 10, the tenth tick brings counter to 0, so the window closes about
            // ten seconds after it was shown.
            counter--;
            timerlbl.Content = counter.ToString();

            if (counter == 0)
            {
                timer1.Stop();
                if (positionsChanged)
                {
                    this.SaveWindowPositionInRegistry();
                }
                // Close raises Window_Closing, which saves the position again regardless of
                // positionsChanged.
                Close();
                counter = this.Countdown;
                
            }
        }

        [ExcludeFromCodeCoverage]
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mouseDown = true;
            // The anchor for dragging, in screen coordinates, as Window_MouseMove measures in the
            // same space.
            posold = this.PointToScreen(Mouse.GetPosition(this));

            // Each press toggles the pause. After a plain click the countdown stays paused until
            // the next press, while a drag is resumed in Window_MouseUp. For example: running,
            // press (paused), move, release gives running again.
            if (this.timerStopped)
            {
                this.timer1.Start();
                this.timerStopped = false;
            } else
            {
                this.timer1.Stop();
                this.timerStopped = true;
            }
        }

        [ExcludeFromCodeCoverage]
        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (mouseMoving)
            {
                if (timerStopped)
                {
                    this.timer1.Start();
                    this.timerStopped = false;
                }
            }

            mouseMoving = false;
            mouseDown = false;
        }

        [ExcludeFromCodeCoverage]
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            System.Windows.Point posnew = this.PointToScreen(Mouse.GetPosition(this));

            if (mouseDown)
            {
                this.mouseMoving = true;
                
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    if (Mouse.LeftButton == MouseButtonState.Pressed)
                    {
                        // Only the change since the last move event is added, and posold moves
                        // with it, so the window follows the pointer step by step.
                        double dx = posnew.X - posold.X;
                        this.Left += dx;
                        double dy = posnew.Y - posold.Y;
                        this.Top += dy;
                        positionsChanged = true;
                    }
                }
                posold = posnew;
            }
        }

        [ExcludeFromCodeCoverage]
        private void closewindow_MouseUp(object sender, MouseButtonEventArgs e)
        {
            timer1.Stop();
            Close();
        }

        [ExcludeFromCodeCoverage]
        private void Window_Closing(object sender, CancelEventArgs e)
        {            
            // A closed WPF Window cannot be shown again, so IsOpen is the way to tell that this
            // instance has finished.
            this.SaveWindowPositionInRegistry();
            this.isOpen = false;
        }

        [ExcludeFromCodeCoverage]
        private void SaveWindowPositionInRegistry()
        {
            try 
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(registryRoot, true);
                // Writes only when the key already exists and already holds at least one value,
                // because OpenSubKey does not create it. Any exception is swallowed and the
                // position is not saved.
                if (key != null && key.ValueCount != 0)
                {
                    key.SetValue("dlgx", this.Left);
                    key.SetValue("dlgy", this.Top);
                    key.Close();
                    this.positionsChanged = false;
                }
            } catch(Exception ex)
            {
                string s = ex.Message;
            }            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.isOpen = true;
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(registryRoot, true);
                this.Top = System.Convert.ToDouble(key.GetValue("dlgy"));
                if (key != null && key.ValueCount != 0)
                {
                    double posx =System.Convert.ToDouble(key.GetValue("dlgx").ToString());
                    System.Windows.Forms.Screen[] allScreens = System.Windows.Forms.Screen.AllScreens;
                    System.Windows.Forms.Screen currentScreen = System.Windows.Forms.Screen.PrimaryScreen;
                    bool posFound = false;

                    foreach(var screen in allScreens) 
                    {
                        // A saved x counts as valid if the screen has at least 600 pixels to its
                        // right. For example, with screens at 0–1920 and 1920–3840, x = 3500 fits
                        // neither.
                        if (posx >= screen.Bounds.Left && posx < (screen.Bounds.Right - 600))
                        {
                            posFound = true;
                        }
                    }

                    this.Left = posx;
                    // With more than one screen, an x that fits no screen is moved to 600 pixels
                    // left of the primary screen's right edge, which gives 1320 in the example
                    // above. With a single screen the saved x is kept.
                    if (!posFound && allScreens.Count() > 1)
                    {
                        this.Left = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Right - 600);
                    }

                    key.Close();
                }
            } catch
            {
                
            }
        }

        private void closewindow_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void closewindow_MouseLeave(object sender, MouseEventArgs e)
        {

        }
    }    
}
