using System;

namespace VixBuilderBusiness
{
    /// <summary>
    /// The dependencyType attribute of a manifest's BuildProject and DeploymentArtifact elements.
    /// </summary>
    public enum VixDependencyType
    {
        vix
    }
}
