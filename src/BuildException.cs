using System;

namespace VixBuilderBusiness
{
    /// <summary>
    /// Thrown when the manifest does not give what the build needs.
    /// </summary>
    public class BuildException : Exception
    {
        public BuildException(string message) : base(message)
        {
        }
    }
}
