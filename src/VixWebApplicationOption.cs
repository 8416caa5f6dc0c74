using System;

namespace VixBuilderBusiness
{
    /// <summary>
    /// The option attribute of a manifest's WebApplication element.
    /// </summary>
    public enum VixWebApplicationOption
    {
        tomcat
    }
}
