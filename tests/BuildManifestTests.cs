/*
 * These xUnit tests write a Build manifest to a temporary file, load it with a configuration of
 * fixed root folders, and check the results. They cover how BuildManifest trims attribute and
 * element text, joins repository roots with manifest paths, replaces %token% values, and rejects
 * incomplete artifact entries. Each test builds its manifest from a small body string through
 * Load, and most share the Patch and BuildProjects fragments. Some tests adjust one configuration
 * field before loading to reach a particular case.
 */
using System;
using System.IO;
using VixBuilderBusiness;
using Xunit;

namespace VixBuilderBusiness.Tests
{
    public class BuildManifestTests
    {
        /// <summary>
        /// The attributes are padded with spaces so that trimming is checked. PatchIdentity expects
        /// 185 from "30.185.1" as MajorPatchNumber, and SubstitutesTokens expects "30.185.1" for
        /// %buildversion%.
        /// </summary>
        private const string Patch = "<Patch number=' 30.185.1 ' msiName=' Vix.msi '/>";

        /// <summary>
        /// The padded branch, label and " B " content check trimming. The tfsPath value "Vix/Java"
        /// is the subpath the TeamFoundationServer cases expect between the root and the project
        /// name.
        /// </summary>
        private const string BuildProjects = "<BuildProjects branch=' main ' label=' P185 ' tfsPath='Vix/Java' ccPath='vix/java'>"
            + "<BuildProject dependencyType='vix'>A</BuildProject><BuildProject dependencyType='vix'> B </BuildProject></BuildProjects>";

        /// <summary>
        /// Sets the same repository for build and deploy, and leaves TfsWorkspaceWorkingFolder and
        /// VixConfigDir null. Tests that depend on those two fields set them after calling this.
        /// </summary>
        private static BuildConfiguration Config(RepositoryEnum repository)
        {
            BuildConfiguration config = new BuildConfiguration();
            config.BuildRepository = repository;
            config.DeployRepository = repository;
            config.CvsProjectRoot = "/cvs";
            config.TfsRootDirspec = "/tfs";
            config.ClearCaseRootDirspec = "/cc";
            config.Maven2RepoDirspec = "/m2";
            config.VixPayloadRootDirspec = "/payload";
            config.ApacheTomcatDirspec = "/tomcat";
            config.VssRootDirspec = "/vss";
            return config;
        }

        /// <summary>
        /// Writes the elements inside a Build element to a temporary file and loads it.
        /// </summary>
        private static BuildManifest Load(string body, BuildConfiguration config)
        {
            // GetTempFileName creates an empty file that is then overwritten. The finally block
            // deletes it even when the constructor throws. Getters are only called after the file
            // is gone, so these tests rely on the constructor having read the whole manifest.
            string filespec = Path.GetTempFileName();
            try
            {
                // Wraps every body in the same Build root element, so an empty body yields a
                // manifest with no sections.
                File.WriteAllText(filespec, "<Build>" + body + "</Build>");
                return new BuildManifest(filespec, config);
            }
            finally
            {
                File.Delete(filespec);
            }
        }

        [Fact]
        public void PatchIdentity()
        {
            BuildManifest manifest = Load(Patch, Config(RepositoryEnum.TeamFoundationServer));
            Assert.Equal("30.185.1", manifest.FullyQualifiedPatchNumber);
            Assert.Equal("Vix.msi", manifest.MsiFilename);
            Assert.Equal(185, manifest.MajorPatchNumber);
        }

        /// <summary>
        /// The first case trims the tfsPath and joins it to the root with "/". A null
        /// TfsRootDirspec, a missing tfsPath attribute, or a missing MsiVersion element each give
        /// null rather than an exception.
        /// </summary>
        [Theory]
        [InlineData("<MsiVersion tfsPath=' Installer/Version.txt '/>", "/tfs", "/tfs/Installer/Version.txt")]
        [InlineData("<MsiVersion tfsPath='Installer/Version.txt'/>", null, null)]
        [InlineData("<MsiVersion/>", "/tfs", null)]
        [InlineData("", "/tfs", null)]
        public void TfsMsiVersionNumberFilespec(string body, string tfsRoot, string expected)
        {
            BuildConfiguration config = Config(RepositoryEnum.TeamFoundationServer);
            config.TfsRootDirspec = tfsRoot;
            Assert.Equal(expected, Load(body, config).TfsMsiVersionNumberFilespec);
        }

        [Fact]
        public void BuildProjectBranchAndLabel()
        {
            BuildManifest manifest = Load(BuildProjects, Config(RepositoryEnum.TeamFoundationServer));
            Assert.Equal("main", manifest.BuildProjectBranch);
            Assert.Equal("P185", manifest.BuildProjectLabel);
        }

        /// <summary>
        /// For ConcurrentVersionsSystem the dirspec is CvsProjectRoot plus the name, and tfsPath is
        /// ignored. For TeamFoundationServer it is "/tfs" + "Vix/Java" + "B" = "/tfs/Vix/Java/B".
        /// The working folder equals the repository dirspec unless TfsWorkspaceWorkingFolder is
        /// set, in which case it becomes "/workspace/B".
        /// </summary>
        [Theory]
        [InlineData(RepositoryEnum.ConcurrentVersionsSystem, null, "/cvs/B", "/cvs/B")]
        [InlineData(RepositoryEnum.TeamFoundationServer, null, "/tfs/Vix/Java/B", "/tfs/Vix/Java/B")]
        [InlineData(RepositoryEnum.TeamFoundationServer, "/workspace", "/tfs/Vix/Java/B", "/workspace/B")]
        public void GetBuildProjects(RepositoryEnum repository, string workingFolder, string repositoryDirspec, string workingFolderDirspec)
        {
            BuildConfiguration config = Config(repository);
            config.TfsWorkspaceWorkingFolder = workingFolder;
            BuildProject[] projects = Load(BuildProjects, config).GetBuildProjects();
            Assert.Equal(2, projects.Length);
            Assert.Equal("A", projects[0].ProjectName);
            Assert.Equal("B", projects[1].ProjectName);
            Assert.Equal(VixDependencyType.vix, projects[1].DependencyType);
            Assert.Equal(repositoryDirspec, projects[1].RepositoryDirspec);
            Assert.Equal(workingFolderDirspec, projects[1].WorkingFolderDirspec);
        }

        /// <summary>
        /// ClearCase has a ccPath in the manifest, yet GetBuildProjects is expected to throw
        /// NotImplementedException for it.
        /// </summary>
        [Fact]
        public void GetBuildProjectsHasNoClearCaseWorkingFolder()
        {
            BuildManifest manifest = Load(BuildProjects, Config(RepositoryEnum.ClearCase));
            Assert.Throws<NotImplementedException>(() => manifest.GetBuildProjects());
        }

        [Fact]
        public void GetDeployProjects()
        {
            // The recurse values "True" and "false" are both read, so case does not matter. The
            // type attribute selects which project each lookup returns. The relative dirspec joins
            // the trimmed vssPath, tfsPath or ccPath with the trimmed name, and
            // ConcurrentVersionsSystem has no such path.
            BuildManifest manifest = Load("<DeployProjects>"
                + "<DeployProject recurse='True' type='installer' vssPath='vss' tfsPath='tfs' ccPath='cc'>Installer</DeployProject>"
                + "<DeployProject recurse='false' type='payload' vssPath=' vss ' tfsPath=' tfs ' ccPath=' cc '> Payload </DeployProject>"
                + "</DeployProjects>", Config(RepositoryEnum.TeamFoundationServer));
            DeployProject[] projects = manifest.GetDeployProjects();
            Assert.Equal(2, projects.Length);
            Assert.True(projects[0].Recurse);
            Assert.False(projects[1].Recurse);
            Assert.Equal("Payload", manifest.GetPayloadDeployProject().ProjectName);
            Assert.Equal("Installer", manifest.GetVixInstallerSolutionRootDeployProject().ProjectName);
            Assert.Equal("vss/Payload", projects[1].GetProjectRepositoryRelativeDirspec(RepositoryEnum.VisualSourceSafe));
            Assert.Equal("tfs/Payload", projects[1].GetProjectRepositoryRelativeDirspec(RepositoryEnum.TeamFoundationServer));
            Assert.Equal("cc/Payload", projects[1].GetProjectRepositoryRelativeDirspec(RepositoryEnum.ClearCase));
            Assert.Throws<BuildConfigurationException>(() => projects[1].GetProjectRepositoryRelativeDirspec(RepositoryEnum.ConcurrentVersionsSystem));
            // A manifest with no DeployProjects gives null for the payload project rather than
            // throwing.
            Assert.Null(Load("", Config(RepositoryEnum.TeamFoundationServer)).GetPayloadDeployProject());
        }

        [Fact]
        public void GetDeploymentArtifacts()
        {
            // For the first artifact, the source is trimmed, %mavenrepo% becomes "/m2", and the
            // trimmed content is appended: "/m2/lib/a/b.jar". The destination and devDest take
            // only the file name "b.jar". A dest of "/dest/c.jar" is kept unchanged, a missing
            // devDest or blank dest gives "", and plain artifacts report repositoryType none.
            DeploymentArtifact[] artifacts = Load("<DeploymentArtifacts>"
                + "<DeploymentArtifact source=' %mavenrepo%/lib ' dest='%payload%/bin' devDest='%tomcat%/lib' dependencyType='vix'> a/b.jar </DeploymentArtifact>"
                + "<DeploymentArtifact source='/src' dest='/dest/c.jar' dependencyType='vix'>b.jar</DeploymentArtifact>"
                + "<DeploymentArtifact source='/src' dest=' ' dependencyType='vix'>b.jar</DeploymentArtifact>"
                + "</DeploymentArtifacts>", Config(RepositoryEnum.TeamFoundationServer)).GetDeploymentArtifacts();
            Assert.Equal(3, artifacts.Length);
            Assert.Equal("/m2/lib/a/b.jar", artifacts[0].SourceFilespec);
            Assert.Equal("/payload/bin/b.jar", artifacts[0].DestinationFilespec);
            Assert.Equal("/tomcat/lib/b.jar", artifacts[0].DevDestinationFilespec);
            Assert.Equal(RepositoryEnum.none, artifacts[0].repositoryType);
            Assert.Equal("/dest/c.jar", artifacts[1].DestinationFilespec);
            Assert.Equal("", artifacts[1].DevDestinationFilespec);
            Assert.Equal("", artifacts[2].DestinationFilespec);
        }

        [Fact]
        public void GetRepositoryDeploymentArtifacts()
        {
            // The build comes from TeamFoundationServer and the deploy goes to VisualSourceSafe.
            // The source is taken from the entry matching the build repository, and the
            // destination from the dest of the entry matching the deploy repository. Both use the
            // file name "MyNid.dll", so "Unused.dll" and both "/unused" paths are never read.
            BuildConfiguration config = Config(RepositoryEnum.TeamFoundationServer);
            config.DeployRepository = RepositoryEnum.VisualSourceSafe;
            DeploymentArtifact[] artifacts = Load("<RepositoryDeploymentArtifacts><DeploymentArtifact dependencyType='vix'>"
                + "<Repository repositoryType='TeamFoundationServer' source='%tfs%/MyNid2' dest='/unused'>MyNid.dll</Repository>"
                + "<Repository repositoryType='VisualSourceSafe' source='/unused' dest='%vss%/bin'>Unused.dll</Repository>"
                + "</DeploymentArtifact></RepositoryDeploymentArtifacts>", config).GetRepositoryDeploymentArtifacts();
            Assert.Single(artifacts);
            Assert.Equal("/tfs/MyNid2/MyNid.dll", artifacts[0].SourceFilespec);
            Assert.Equal("/vss/bin/MyNid.dll", artifacts[0].DestinationFilespec);
            Assert.Equal(RepositoryEnum.TeamFoundationServer, artifacts[0].repositoryType);
        }

        /// <summary>
        /// The path is trimmed and DocBase drops a leading "/", so " /Vix " gives "Vix" while
        /// "axis2" stays as it is. useContextFile counts only for the exact value "true", since
        /// "True" reads as false. IsAxis2WebApplication is expected to be false for Vix.war and
        /// true for Service.AAR and Service.jar.
        /// </summary>
        [Fact]
        public void GetVixWebApplications()
        {
            VixWebApplication[] apps = Load("<WebApplications>"
                + "<WebApplication option='tomcat' path=' /Vix ' useContextFile='true'> Vix.war </WebApplication>"
                + "<WebApplication option='tomcat' path='axis2' useContextFile='True'>Service.AAR</WebApplication>"
                + "<WebApplication option='tomcat' path='/lib' useContextFile='false'>Service.jar</WebApplication>"
                + "</WebApplications>", Config(RepositoryEnum.TeamFoundationServer)).GetVixWebApplications();
            Assert.Equal(3, apps.Length);
            Assert.Equal(VixWebApplicationOption.tomcat, apps[0].WebApplicationOption);
            Assert.Equal("/Vix", apps[0].Path);
            Assert.Equal("Vix.war", apps[0].War);
            Assert.True(apps[0].UseContextFolder);
            Assert.False(apps[1].UseContextFolder);
            Assert.Equal("Vix", apps[0].DocBase);
            Assert.Equal("axis2", apps[1].DocBase);
            Assert.False(apps[0].IsAxis2WebApplication());
            Assert.True(apps[1].IsAxis2WebApplication());
            Assert.True(apps[2].IsAxis2WebApplication());
        }

        /// <summary>
        /// Patch and BuildProjects are included so that %buildversion% and %workspace% have values;
        /// %workspace% becomes "/tfs/Vix/Java". %vixconfig% falls back to "C:\VixConfig" when
        /// VixConfigDir is null. The file name is joined with "/" in every case.
        /// </summary>
        [Theory]
        [InlineData("%buildversion%", "/vixconfig", "30.185.1/a.jar")]
        [InlineData("%workspace%/out", "/vixconfig", "/tfs/Vix/Java/out/a.jar")]
        [InlineData("%vixconfig%", "/vixconfig", "/vixconfig/a.jar")]
        [InlineData("%vixconfig%", null, "C:\\VixConfig/a.jar")]
        [InlineData("%vss%/lib", "/vixconfig", "/lib/a.jar")]
        public void SubstitutesTokens(string source, string vixConfigDir, string expected)
        {
            BuildConfiguration config = Config(RepositoryEnum.TeamFoundationServer);
            config.VixConfigDir = vixConfigDir;
            // With a null VSS root, %vss% is replaced by nothing, turning "%vss%/lib" into "/lib".
            config.VssRootDirspec = null;
            DeploymentArtifact[] artifacts = Load(Patch + BuildProjects + "<DeploymentArtifacts><DeploymentArtifact source='" + source
                + "' dest='' dependencyType='vix'>a.jar</DeploymentArtifact></DeploymentArtifacts>", config).GetDeploymentArtifacts();
            Assert.Equal(expected, artifacts[0].SourceFilespec);
        }

        /// <summary>
        /// An unknown token in source or dest, empty content, a missing or blank source, or a
        /// missing dest each raise a BuildException. A dest that is present but blank does not
        /// fail, as GetDeploymentArtifacts shows.
        /// </summary>
        [Theory]
        [InlineData("<DeploymentArtifact source='%bogus%' dest='/d' dependencyType='vix'>a.jar</DeploymentArtifact>")]
        [InlineData("<DeploymentArtifact source='/s' dest='%bogus%' dependencyType='vix'>a.jar</DeploymentArtifact>")]
        [InlineData("<DeploymentArtifact source='/s' dest='/d' dependencyType='vix'></DeploymentArtifact>")]
        [InlineData("<DeploymentArtifact dest='/d' dependencyType='vix'>a.jar</DeploymentArtifact>")]
        [InlineData("<DeploymentArtifact source=' ' dest='/d' dependencyType='vix'>a.jar</DeploymentArtifact>")]
        [InlineData("<DeploymentArtifact source='/s' dependencyType='vix'>a.jar</DeploymentArtifact>")]
        public void InvalidDeploymentArtifactThrows(string artifact)
        {
            BuildManifest manifest = Load("<DeploymentArtifacts>" + artifact + "</DeploymentArtifacts>", Config(RepositoryEnum.TeamFoundationServer));
            BuildException be = Assert.Throws<BuildException>(() => manifest.GetDeploymentArtifacts());
            // The message is expected to hold the offending element as re-serialized, with
            // double-quoted attributes, so the single quotes of the input are swapped before
            // matching.
            Assert.Contains(artifact.Replace('\'', '"'), be.Message);
        }

        /// <summary>
        /// In the first case, the only Repository entry is for ClearCase while the build uses
        /// TeamFoundationServer. In the second, the matching entry has an empty dest. Both are
        /// expected to raise a BuildException.
        /// </summary>
        [Theory]
        [InlineData("<DeploymentArtifact dependencyType='vix'><Repository repositoryType='ClearCase' source='/s' dest='/d'>a.jar</Repository></DeploymentArtifact>")]
        [InlineData("<DeploymentArtifact dependencyType='vix'><Repository repositoryType='TeamFoundationServer' source='/s' dest=''>a.jar</Repository></DeploymentArtifact>")]
        public void InvalidRepositoryDeploymentArtifactThrows(string artifact)
        {
            BuildManifest manifest = Load("<RepositoryDeploymentArtifacts>" + artifact + "</RepositoryDeploymentArtifacts>", Config(RepositoryEnum.TeamFoundationServer));
            BuildException be = Assert.Throws<BuildException>(() => manifest.GetRepositoryDeploymentArtifacts());
            Assert.Contains(artifact.Replace('\'', '"'), be.Message);
        }
    }
}
