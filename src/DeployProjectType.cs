using System;

namespace VixBuilderBusiness
{
    /// <summary>
    /// The type attribute of a manifest's DeployProject element.
    /// </summary>
    public enum DeployProjectType
    {
        payload,
        installer
    }
}
