using System;

namespace VixBuilderBusiness
{
    /// <summary>
    /// The version control systems a build or deploy project can come from. The names are the
    /// values of a manifest's Repository repositoryType attribute.
    /// </summary>
    public enum RepositoryEnum
    {
        none,
        ConcurrentVersionsSystem,
        TeamFoundationServer,
        ClearCase,
        VisualSourceSafe
    }
}
