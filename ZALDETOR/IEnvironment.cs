/*
 * Declares one parameterless Exit method for implementations to provide.
 */
namespace ZALDETOR
{
    public interface IEnvironment
    {
        void Exit();
    }
}
