namespace ZALDETOR_Themes
{
    /// <summary>
    /// Display theme of the card window, kept in the desk's settings as its number.
    /// </summary>
    public enum ThemeTypes
    {
        Default = 0
    }
}
