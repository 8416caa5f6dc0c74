/*
 * Builds a BuildConfiguration from fixed root folders and a repository named on the command line,
 * loads the manifest file through BuildManifest, and prints each of its values and lists to
 * standard output. The exit code is 2 when the manifest argument is missing, 1 when a
 * BuildException or BuildConfigurationException is caught, and 0 after everything has printed. Any
 * other exception propagates out of Main.
 */
using System;
using VixBuilderBusiness;

namespace VixBuilderExample
{
    /// <summary>
    /// Loads a manifest as a build would and prints what each public call of BuildManifest returns.
    /// Usage: Example manifest.xml [RepositoryEnum name, TeamFoundationServer when absent]
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Example <manifest.xml> [repository]");
                return 2;
            }
            try
            {
                BuildConfiguration config = new BuildConfiguration();
                // Enum.Parse with this overload matches the member name case-sensitively, so
                // "clearcase" fails where "ClearCase" works. When no second argument is given, the
                // default is TeamFoundationServer.
                config.BuildRepository = (RepositoryEnum)Enum.Parse(typeof(RepositoryEnum), (args.Length > 1) ? args[1] : "TeamFoundationServer");
                config.DeployRepository = config.BuildRepository;
                config.CvsProjectRoot = "/build/cvs";
                config.TfsRootDirspec = "/build/tfs";
                config.TfsWorkspaceWorkingFolder = "/build/workspace";
                config.ClearCaseRootDirspec = "/build/clearcase";
                config.Maven2RepoDirspec = "/build/m2";
                config.VixPayloadRootDirspec = "/build/payload";
                config.ApacheTomcatDirspec = "/opt/tomcat";
                config.VssRootDirspec = "/build/vss";
                config.VixConfigDir = "/etc/vixconfig";

                // The manifest path and the configuration are passed together, so every later
                // getter resolves its paths against the roots set above.
                BuildManifest manifest = new BuildManifest(args[0], config);
                Console.WriteLine("FullyQualifiedPatchNumber: " + manifest.FullyQualifiedPatchNumber);
                Console.WriteLine("MsiFilename: " + manifest.MsiFilename);
                Console.WriteLine("MajorPatchNumber: " + manifest.MajorPatchNumber);
                Console.WriteLine("TfsMsiVersionNumberFilespec: " + manifest.TfsMsiVersionNumberFilespec);
                Console.WriteLine("BuildProjectBranch: " + manifest.BuildProjectBranch);
                Console.WriteLine("BuildProjectLabel: " + manifest.BuildProjectLabel);
                foreach (BuildProject bp in manifest.GetBuildProjects())
                {
                    Console.WriteLine("BuildProject: " + bp.ProjectName + " " + bp.DependencyType + " repository=" + bp.RepositoryDirspec + " working=" + bp.WorkingFolderDirspec);
                }
                foreach (DeployProject dp in manifest.GetDeployProjects())
                {
                    Console.WriteLine("DeployProject: " + dp.ProjectName + " " + dp.DeployProjectType + " recurse=" + dp.Recurse + " relative=" + dp.GetProjectRepositoryRelativeDirspec(config.DeployRepository));
                }
                Console.WriteLine("PayloadDeployProject: " + manifest.GetPayloadDeployProject().ProjectName);
                Console.WriteLine("VixInstallerSolutionRootDeployProject: " + manifest.GetVixInstallerSolutionRootDeployProject().ProjectName);
                PrintArtifacts("DeploymentArtifact", manifest.GetDeploymentArtifacts());
                PrintArtifacts("RepositoryDeploymentArtifact", manifest.GetRepositoryDeploymentArtifacts());
                foreach (VixWebApplication app in manifest.GetVixWebApplications())
                {
                    Console.WriteLine("WebApplication: " + app.War + " " + app.WebApplicationOption + " path=" + app.Path + " docBase=" + app.DocBase + " useContextFile=" + app.UseContextFolder + " axis2=" + app.IsAxis2WebApplication());
                }
                return 0;
            }
            catch (BuildException be)
            {
                Console.Error.WriteLine(be.Message);
                return 1;
            }
            catch (BuildConfigurationException bce)
            {
                Console.Error.WriteLine(bce.Message);
                return 1;
            }
        }

        /// <summary>
        /// Prints one line per artifact for both artifact lists. An empty array prints nothing.
        /// </summary>
        private static void PrintArtifacts(string label, DeploymentArtifact[] artifacts)
        {
            foreach (DeploymentArtifact da in artifacts)
            {
                Console.WriteLine(label + ": " + da.SourceFilespec + " -> " + da.DestinationFilespec + " dev=" + da.DevDestinationFilespec + " " + da.DependencyType + " " + da.repositoryType);
            }
        }
    }
}
