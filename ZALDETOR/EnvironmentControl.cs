/*
 * Implements IEnvironment by ending the whole process with exit code 1.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ZALDETOR
{
    [ExcludeFromCodeCoverage]
    public class EnvironmentControl : IEnvironment
    {
        public void Exit()
        {
            Environment.Exit(1);
        }
    }
}
