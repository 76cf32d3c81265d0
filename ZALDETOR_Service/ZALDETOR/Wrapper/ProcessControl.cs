/*
 * ProcessControl hands the given string to Process.Start; IProcess lets callers use another
 * implementation.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace ZALDETOR.Wrapper
{
    public interface IProcess
    {
        void Start(string url);
    }

    [ExcludeFromCodeCoverage]
    public class ProcessControl : IProcess
    {
        public void Start(string url)
        {
            Process.Start(url);
        }
    }
}
