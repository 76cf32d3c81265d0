/*
 * Declares one parameterless check, IsAdministator, that returns a bool.
 */
namespace ZALDETOR
{
    public interface IPrincipal
    {
        bool IsAdministator();
    }
}
