/*
 * Declares one Start method that takes a url string.
 */
namespace ZALDETOR.Wrapper
{
    public interface IProcess
    {
        void Start(string url);
    }
}
