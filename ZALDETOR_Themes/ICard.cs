using System.Windows.Media;

namespace ZALDETOR_Themes
{
    /// <summary>
    /// One card style: what CardControl fills in from an authorization result.
    /// </summary>
    public interface ICard
    {
        string Message { get; set; }
        CheckInState State { get; set; }
        string Username { get; set; }
        ImageSource Image { get; set; }
    }
}
