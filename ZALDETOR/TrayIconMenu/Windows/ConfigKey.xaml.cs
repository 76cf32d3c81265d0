/*
 * Collects a product key in a fixed letter format and checks it before accepting it. On each key
 * release, configKeyTxt_KeyUp regroups the letters into three blocks of four separated by dashes.
 * Pressing Enter or clicking OK runs ValidateInput. ValidateInput reads the twelve letters as a
 * base-26 number and writes it in hex. It then compares the first four hex digits with a CRC-16
 * CCITT checksum of the remaining ten. Only a matching key is stored, uppercased, in StartCode,
 * and then the window closes.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZALDETOR.Utilities;

namespace ZALDETOR.TrayIconMenu.Windows
{
    public partial class ConfigKey : Window
    {
        private string startCode = "";
        private SolidColorBrush redBrush = new SolidColorBrush( Colors.LightPink );
        private bool isValid = true;

        public ConfigKey()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stays empty until SendCode stores a validated key, so callers read it after the window
        /// has closed.
        /// </summary>
        public virtual string StartCode => startCode;

        private void okBtn_Click( object sender , RoutedEventArgs e )
        {
            isValid = ValidateInput( configKeyTxt.Text );

            if (isValid) {
                SendCode();
            }
        }

        private void SendCode()
        {
            try {
                // An exception from uppercasing or closing is caught here and not rethrown.
                startCode = configKeyTxt.Text.ToUpper();
                Close();
            }
            catch (System.Exception ex) {
                string message = ex.Message;
            }
        }

        public void configKeyTxt_KeyUp( object sender , KeyEventArgs e )
        {
            // Enter submits only a full 14-character key (12 letters plus 2 dashes) whose checksum
            // matches.
            if (e.Key == Key.Return && configKeyTxt.Text.Length >= 14 && ValidateInput( configKeyTxt.Text )) {
                okBtn_Click( okBtn , new RoutedEventArgs() );
            }
            // Returning on Backspace skips the reformatting below, so a trailing dash can be
            // deleted instead of being put back at once.
            if (e.Key == Key.Back)
                return;

            // Keys that are not a single letter A–Z, and any key once 14 characters are present,
            // mark the event handled; the arrow keys are exempt.
            if (!Regex.IsMatch( e.Key.ToString().ToUpper() , "^[A-Z]$" ) || configKeyTxt.Text.Length == 14) {
                if (e.Key != Key.Left && e.Key != Key.Right)
                    e.Handled = true;
            }

            // Rebuilds the grouping from the bare letters, e.g. "ABCDEFGHIJ" becomes
            // "ABCD-EFGH-IJ".
            string strValue = configKeyTxt.Text.Replace( "-" , string.Empty );
            string newValue = "";
            for (int i = 0; i < strValue.Length; i++) {
                if (i == 4 || i == 8)
                    newValue += "-";
                newValue += strValue[i].ToString();
            }

            // Adds a dash in advance once a block is complete, e.g. "ABCD" becomes "ABCD-" and
            // "ABCD-EFGH" becomes "ABCD-EFGH-".
            if (newValue.Length == 4 || newValue.Length == 9)
                newValue += "-";

            configKeyTxt.Text = newValue.ToUpper();
            // Reassigning Text moves the caret, so it is put back at the end for further typing.
            configKeyTxt.SelectionStart = configKeyTxt.Text.Length;

            if (configKeyTxt.Text.Length == 14 && !ValidateInput( configKeyTxt.Text ))
                e.Handled = false;
        }

        /// <summary>
        /// Hides errorLabel before comparing and shows it only on a checksum mismatch; an exception
        /// returns false without touching the label.
        /// </summary>
        public bool ValidateInput( string text )
        {
            try {
                string noDashes = text.Replace( "-" , string.Empty );
                ulong iMask = toDeci( noDashes , 26 );
                string hexResult = uIntToHex( iMask );
                if (hexResult == null)
                    return false;
                // Left-padding to 14 hex digits puts the checksum in characters 0–3 and the data
                // in the characters after them.
                hexResult = hexResult.PadLeft( 14 , '0' );
                string data = hexResult.Substring( 4 , hexResult.Length - 4 );
                string compareChecksum = getPartOfHexCode( hexResult , 0 , 4 );

                Crc16Ccitt crc16 = new Crc16Ccitt();
                ulong checksum = crc16.ComputeChecksum( data );
                // The checksum passes through its decimal text and back to a number, then becomes
                // uppercase hex padded to 4 digits to match compareChecksum.
                string checksumHex = checksum.ToString().PadLeft( 4 , '0' );
                checksumHex = uIntToHex( System.Convert.ToUInt64( checksumHex ) ).PadLeft( 4 , '0' );
                errorLabel.Visibility = Visibility.Hidden;
                if (checksumHex == compareChecksum) {
                    return true;
                }
                else {
                    errorLabel.Visibility = Visibility.Visible;
                }
            }
            catch (System.Exception) {
                return false;
            }
            return false;
        }

        public string ByteArrayToString( byte[] ba )
        {
            // BitConverter gives "0A-FF" for {0x0A, 0xFF}; dropping the dashes yields "0AFF".
            return System.BitConverter.ToString( ba ).Replace( "-" , "" );
        }

        private ulong getStartcode( string value )
        {
            // Parses the first 12 characters as one base-16 number.
            return System.Convert.ToUInt64( getPartOfHexCode( value , 0 , 12 ) , 16 );
        }

        private uint getCrcFromStartcode( string value )
        {
            // Takes characters 12–15; if they do not parse as hex, fromHexToInt yields 0.
            return fromHexToInt( getPartOfHexCode( value , 12 , 4 ) );
        }

        private string getPartOfHexCode( string value , int start , int length )
        {
            string data = "";
            // Keeps characters whose index lies in [start, start+length), so a short input yields
            // a shorter result instead of throwing, e.g. ("ABCDEF", 0, 4) gives "ABCD".
            for (int i = 0; i < value.Length; i++) {
                if (i >= start && i < start + length) {
                    data += value[ i ].ToString();
                }
            }
            return data;
        }

        private uint fromHexToInt( string hex )
        {
            uint i = 0;
            try {
                i = System.Convert.ToUInt32( hex , 16 );
            }
            catch (System.Exception) {
            }
            return i;
        }

        /// <summary>
        /// Reads letters as digits with A=0, working from the rightmost, e.g. "BA" in base 26 is
        /// 1·26 + 0 = 26; a letter whose value reaches the base makes the result 0.
        /// </summary>
        private ulong toDeci( string str , int b_ase )
        {
            int len = str.Length;
            ulong power = 1;
            ulong num = 0;
            for (int i = len - 1; i >= 0; i--) {
                if (val( str[ i ] ) >= b_ase) {
                    System.Console.WriteLine( "Invalid Number" );
                    return 0;
                }
                num += (ulong)val( str[ i ] ) * power;
                power = power * (ulong)b_ase;
            }
            return num;
        }

        private string toBase26( string text )
        {
            ulong value = toDeci( text , 16 );
            return IntToString( value , new[] { 'A' , 'B' , 'C' , 'D' , 'E' , 'F' , 'G' , 'H' , 'I' , 'J' , 'K' , 'L' , 'M' ,
                                                 'N' , 'O' , 'P' , 'Q' , 'R' , 'S' , 'T' , 'U' , 'V' , 'W' , 'X' , 'Y' , 'Z' } );
        }

        public string IntToString( ulong value , char[] baseChars )
        {
            string result = string.Empty;
            int targetBase = baseChars.Length;

            // The do-while emits at least one character, so 0 becomes "A"; 27 with the 26 letters
            // gives "BB" (27 % 26 = 1, then 1).
            do {
                result = baseChars[ value % (ulong)targetBase ] + result;
                value = value / (ulong)targetBase;
            }
            while (value > 0);


            return result;
        }

        private int val( char c )
        {
            return (c - 'A');
        }

        private string uIntToHex( ulong number )
        {
            try {
                // Uppercase hex without leading zeros, e.g. 255 gives "FF".
                return number.ToString( "X" );
            }
            catch (System.Exception) {
                return null;
            }
        }
    }
}
