using System;

namespace VixBuilderBusiness
{
    /// <summary>
    /// Thrown when the build configuration names a repository that a lookup does not support.
    /// </summary>
    public class BuildConfigurationException : Exception
    {
        public BuildConfigurationException(string message) : base(message)
        {
        }
    }
}
