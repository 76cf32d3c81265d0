using PelbeLia;

namespace ZALDETOR_Themes
{
    /// <summary>
    /// Shows each authorization in the card window. A closed window cannot be shown again, so a
    /// new one is made after the last has closed itself.
    /// </summary>
    public class ThemeManager
    {
        private CardWindow cardWindow;
        private int countdown = 10;

        public ThemeManager()
        {
        }

        /// <summary>
        /// Seconds the card window stays open.
        /// </summary>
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

        public bool? Show(Authorize authorize)
        {
            if (cardWindow == null)
            {
                cardWindow = new CardWindow();
                cardWindow.Closed += (sender, e) => cardWindow = null;
            }

            cardWindow.Countdown = countdown;
            return cardWindow.ShowCard(authorize);
        }
    }
}
