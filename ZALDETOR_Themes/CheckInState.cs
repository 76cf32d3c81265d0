namespace ZALDETOR_Themes
{
    /// <summary>
    /// The result a card shows.
    /// </summary>
    public enum CheckInState
    {
        Checkin,
        Checkout,
        Denied
    }
}
