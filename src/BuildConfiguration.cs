using System;

namespace VixBuilderBusiness
{
    /// <summary>
    /// The settings of one build: which repository the build and deploy projects come from, and
    /// the root folders that the manifest's paths and %token% values are resolved against. The
    /// library's caller sets these and hands the object to BuildManifest.
    /// </summary>
    public class BuildConfiguration
    {
        public RepositoryEnum BuildRepository { get; set; }
        public RepositoryEnum DeployRepository { get; set; }
        public string CvsProjectRoot { get; set; }
        public string TfsRootDirspec { get; set; }
        public string TfsWorkspaceWorkingFolder { get; set; }
        public string ClearCaseRootDirspec { get; set; }
        public string Maven2RepoDirspec { get; set; }
        public string VixPayloadRootDirspec { get; set; }
        public string ApacheTomcatDirspec { get; set; }
        public string VssRootDirspec { get; set; }
        public string VixConfigDir { get; set; }
    }
}
