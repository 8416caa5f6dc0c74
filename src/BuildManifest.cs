/*
 * Reads an XML build manifest and turns its elements into typed objects for a build: build
 * projects, deploy projects, deployment artifacts, web applications, and patch and MSI values. The
 * XML is loaded once in the constructor, and every property or method queries it again with XPath,
 * combining what it finds with paths from the BuildConfiguration passed in. Artifact paths go
 * through token substitution, where each %name% token is mapped through SubstitutionType to a
 * configuration value, an environment variable or a manifest value. Artifacts under
 * RepositoryDeploymentArtifacts take their paths from a child Repository element chosen by the
 * configured repository type, while other artifacts use their own attributes and inner text.
 * Missing or empty required values raise BuildException with the offending XML in the message. The
 * remaining classes hold the parsed values, with small derived values on DeployProject and
 * VixWebApplication.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;
using System.CodeDom.Compiler;

namespace VixBuilderBusiness
{
    /// <summary>
    /// Answers questions about one loaded manifest. Results are recomputed on each call rather than
    /// cached, so repeated calls parse the same XML again and return new arrays and objects.
    /// </summary>
    public class BuildManifest
    {
        /// <summary>
        /// Supplies repository types, repository root paths and tool directories used when building
        /// paths and resolving substitution tokens.
        /// </summary>
        private BuildConfiguration config;

        /// <summary>
        /// Loaded once by the constructor and only read afterwards.
        /// </summary>
        private XmlDocument manifest;

        // And the Constructor....
        public BuildManifest(string manifestFilespec, BuildConfiguration config)
        {
        	this.manifest = new XmlDocument();
            // With no resolver, external resources referenced by the manifest, such as DTDs or
            // external entities, are not fetched while loading.
            this.manifest.XmlResolver = null;
            // Load throws if the file is missing or is not well-formed XML. Nothing else is
            // checked here, so a missing element or attribute only shows up when the member that
            // reads it is called, usually as a NullReferenceException.
            this.manifest.Load(manifestFilespec);
            this.config = config;
        }

        #region Public Properties

        /// <summary>
        /// Trimmed number attribute of Build/Patch, returned as-is. It is also the value that
        /// replaces the %buildversion% token.
        /// </summary>
        public string FullyQualifiedPatchNumber
        {
            get
            {
                XmlNode patchNode = manifest.SelectSingleNode("Build/Patch");
                string fullPatchNumber = patchNode.Attributes["number"].Value.Trim();
                return fullPatchNumber;
            }
        }


        /// <summary>
        /// Trimmed msiName attribute of Build/Patch.
        /// </summary>
        public string MsiFilename
        {
            get
            {
                XmlNode patchNode = manifest.SelectSingleNode("Build/Patch");
                string msiFilename = patchNode.Attributes["msiName"].Value.Trim();
                return msiFilename;
            }
        }


        /// <summary>
        /// Null when no TFS root is configured. Otherwise it is the TFS root combined with the
        /// MsiVersion tfsPath attribute, which can still be null if that element or attribute is
        /// absent.
        /// </summary>
        public string TfsMsiVersionNumberFilespec
        {
            get
            {
                    if (this.config.TfsRootDirspec != null)
                    {
                        return GetMsiVersionNumberFilespec(config.TfsRootDirspec, "tfsPath");
                    }
                    return null;
            }
        }

        /// <summary>
        /// Takes the second dot-separated part of the patch number, not the first. For example,
        /// "1.2.3" splits into ["1","2","3"] and returns 2.
        /// </summary>
        public int MajorPatchNumber
        {
            get
            {
                XmlNode patchNode = manifest.SelectSingleNode("Build/Patch");
                string patchNumber = patchNode.Attributes["number"].Value.Trim();
                string[] numberParts = patchNumber.Split('.');
                // A number with no dot throws IndexOutOfRangeException, and a non-numeric second
                // part throws FormatException.
                int major = Int32.Parse(numberParts[1]);
                return major;
            }
        }

        /// <summary>
        /// Trimmed branch attribute of Build/BuildProjects.
        /// </summary>
        public string  BuildProjectBranch
        {
            get
            {
                XmlNode projectsNode = manifest.SelectSingleNode("Build/BuildProjects");
                string buildBranch = projectsNode.Attributes["branch"].Value.Trim();
                return buildBranch;
            }
        }

        /// <summary>
        /// Trimmed label attribute of Build/BuildProjects.
        /// </summary>
        public string BuildProjectLabel
        {
            get
            {
                XmlNode projectsNode = manifest.SelectSingleNode("Build/BuildProjects");
                string buildLabel = projectsNode.Attributes["label"].Value.Trim();
                return buildLabel;
            }
        }

        /// <summary>
        /// Relative project path under the TFS root. It is used by WorkspaceWorkingFolder and
        /// GetProjectRepositoryDirspec when the build repository is TFS.
        /// </summary>
        private string TfsRelativeBuildProjectPath
        {
            get
            {
                XmlNode projectsNode = manifest.SelectSingleNode("Build/BuildProjects");
                string relativeProjectPath = projectsNode.Attributes["tfsPath"].Value.Trim();
                return relativeProjectPath;
            }
        }

        /// <summary>
        /// Relative project path under the ClearCase root. It is read only by
        /// GetProjectRepositoryDirspec for ClearCase builds.
        /// </summary>
        private string ClearCaseRelativeBuildProjectPath
        {
            get
            {
                XmlNode projectsNode = manifest.SelectSingleNode("Build/BuildProjects");
                string relativeProjectPath = projectsNode.Attributes["ccPath"].Value.Trim();
                return relativeProjectPath;
            }
        }

        /// <summary>
        /// Base folder under which build projects are worked on, and the value of the %workspace%
        /// token. The choice depends on config.BuildRepository.
        /// </summary>
        private string WorkspaceWorkingFolder
        {
            get
            {
                string workingFolder;
                if (this.config.BuildRepository == RepositoryEnum.ConcurrentVersionsSystem)
                {
                    workingFolder = this.config.CvsProjectRoot;
                }
                else if (this.config.BuildRepository == RepositoryEnum.TeamFoundationServer)
                {
                    // An explicitly configured TFS working folder takes precedence. Otherwise the
                    // folder is derived from the TFS root and the manifest's tfsPath.
                    if (string.IsNullOrEmpty(this.config.TfsWorkspaceWorkingFolder))
                    {
                        // Example: a root of "C:\tfs" and a tfsPath of "Vix\Build" give
                        // "C:\tfs\Vix\Build".
                        workingFolder = Path.Combine(this.config.TfsRootDirspec, this.TfsRelativeBuildProjectPath);
                    }
                    else
                    {
                        workingFolder = this.config.TfsWorkspaceWorkingFolder;
                    }
                }
                else
                {
                    // Any repository type other than CVS or TFS ends here, including ClearCase.
                    // This reaches GetBuildProjects through GetProjectWorkingFolderDirspec and
                    // reaches the %workspace% token.
                    throw new NotImplementedException("Manifest.WorkspaceWorkingFolder unsupported build repository " + this.config.BuildRepository);
                }
                return workingFolder;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Builds one BuildProject per Build/BuildProjects/BuildProject element, in document order.
        /// The inner text is the project name, and both the repository path and the working folder
        /// end in that name. If there are no elements, the result is an empty array.
        /// </summary>
        public BuildProject[] GetBuildProjects()
        {
            List<BuildProject> buildProjects = new List<BuildProject>();

            XmlNodeList xmlBuildProjects = manifest.SelectNodes("Build/BuildProjects/BuildProject");

            foreach ( XmlNode node in xmlBuildProjects )
            {
                string projectName = node.InnerText.Trim();
                // Enum.Parse is called without ignoreCase, so the dependencyType attribute must
                // match a VixDependencyType member name exactly. An unknown name throws
                // ArgumentException, and a missing attribute throws NullReferenceException.
                VixDependencyType dependencyType = (VixDependencyType)Enum.Parse(typeof(VixDependencyType), node.Attributes["dependencyType"].Value.Trim());
                // Each call recomputes the repository root and working folder from config, so an
                // unsupported repository type throws on the first project.
                BuildProject bp = new BuildProject(projectName, dependencyType, GetProjectRepositoryDirspec(projectName), GetProjectWorkingFolderDirspec(projectName));
                buildProjects.Add(bp);
            }
            return buildProjects.ToArray();
        }

        /// <summary>
        /// One DeployProject per Build/DeployProjects/DeployProject element, in document order.
        /// Each element must carry recurse, type, vssPath, tfsPath and ccPath attributes, even when
        /// only one repository path will be used.
        /// </summary>
        public DeployProject[] GetDeployProjects()
        {
            List<DeployProject> deployProjects = new List<DeployProject>();

            XmlNodeList xmlDeployProjects = manifest.SelectNodes("Build/DeployProjects/DeployProject");

            foreach ( XmlNode node in xmlDeployProjects )
            {
                string prjName = node.InnerText.Trim();
                // Boolean.Parse ignores case, so "True" and "false" are both accepted. Any other
                // text throws FormatException.
                bool prjRecurse = Boolean.Parse(node.Attributes["recurse"].Value.Trim());
                DeployProjectType deployProjectType = (DeployProjectType)Enum.Parse(typeof(DeployProjectType), node.Attributes["type"].Value.Trim());
                string vssRelativePrjPath = node.Attributes["vssPath"].Value.Trim();
                string tfsRelativePrjPath = node.Attributes["tfsPath"].Value.Trim();
                string ccRelativePrjPath = node.Attributes["ccPath"].Value.Trim();
                DeployProject dp = new DeployProject(prjName, prjRecurse, deployProjectType, vssRelativePrjPath, tfsRelativePrjPath, ccRelativePrjPath);
                deployProjects.Add(dp);
            }
            return deployProjects.ToArray();
        }
        /// <summary>
        /// Iterative through the Deploy Projects and return the configured VIX payload deploy project
        /// </summary>
        /// <returns>The DeployProject for the VIX payload</returns>
        public DeployProject GetPayloadDeployProject()
        {
            // Parses every deploy project again and returns the first one whose type is payload in
            // document order. Returns null if there is none, so callers must check.
            DeployProject payloadDeployProject = null;
            DeployProject[] deployProjects = this.GetDeployProjects();
            foreach (DeployProject dp in deployProjects)
            {
                if (dp.DeployProjectType == DeployProjectType.payload)
                {
                    payloadDeployProject = dp;
                    break;
                }
            }
            return payloadDeployProject;
        }
        /// <summary>
        /// Iterative through the Deploy Projects and return the configured VIX install deploy project
        /// </summary>
        /// <returns>The DeployProject for the VIX installer</returns>
        public DeployProject GetVixInstallerSolutionRootDeployProject()
        {
            // Same search as GetPayloadDeployProject, but for the first installer-type project.
            // Returns null when the manifest has none.
            DeployProject vixInstallerProject = null;
            DeployProject[] deployProjects = this.GetDeployProjects();
            foreach (DeployProject dp in deployProjects)
            {
                if (dp.DeployProjectType == DeployProjectType.installer)
                {
                    vixInstallerProject = dp;
                    break;
                }
            }
            return vixInstallerProject;
        }

        /// <summary>
        /// Artifacts listed directly under DeploymentArtifacts are the plain form: paths come from
        /// the artifact's own inner text and source and dest attributes.
        /// </summary>
        public DeploymentArtifact[] GetDeploymentArtifacts()
        {
        	XmlNodeList xmlDeploymentArtifacts = manifest.SelectNodes("Build/DeploymentArtifacts/DeploymentArtifact");
            return GetDeploymentArtifacts(xmlDeploymentArtifacts);
        }

        public DeploymentArtifact[] GetRepositoryDeploymentArtifacts()
        {
            // Artifacts under RepositoryDeploymentArtifacts are the repository form. The helpers
            // below detect this through the parent element's name and read paths from a matching
            // Repository child instead.
            XmlNodeList xmlDeploymentArtifacts = manifest.SelectNodes("Build/RepositoryDeploymentArtifacts/DeploymentArtifact");
            return GetDeploymentArtifacts(xmlDeploymentArtifacts);
        }

        /// <summary>
        /// Shared by both public artifact getters. The helpers check the node's ParentNode.Name, so
        /// the list must come straight from one of the two manifest sections.
        /// </summary>
        private DeploymentArtifact[] GetDeploymentArtifacts(XmlNodeList xmlDeploymentArtifacts)
        {
            List<DeploymentArtifact> deployArtifacts = new List<DeploymentArtifact>();

            foreach (XmlNode node in xmlDeploymentArtifacts)
            {
                // The source is resolved first because both destination helpers append the source
                // file name when their target is a directory.
                string sourceFilespec = GetDeploymentArtifactSourceFilespec(node);
                string destFilespec = GetDeploymentArtifactDestinationFilespec(node, sourceFilespec);
                string devDestFilespec = GetDeploymentArtifactDevDestinationFilespec(node, sourceFilespec);
                // Throws BuildException for a repository-form artifact with no Repository child
                // for the build repository. The source lookup before it checks the same thing.
                RepositoryEnum repositoryType = GetDeploymentArtifactRepositoryType(node);

                // Parsed after all paths, so a path error is reported before a bad dependencyType.
                VixDependencyType dependencyType = (VixDependencyType)Enum.Parse(typeof(VixDependencyType), node.Attributes["dependencyType"].Value.Trim());
                DeploymentArtifact deployArtifact = new DeploymentArtifact(sourceFilespec, destFilespec, devDestFilespec, dependencyType, repositoryType);
                deployArtifacts.Add(deployArtifact);
            }
            return deployArtifacts.ToArray();
        }

        /// <summary>
        /// One VixWebApplication per Build/WebApplications/WebApplication element. The path
        /// attribute becomes Path and the inner text becomes War.
        /// </summary>
        public VixWebApplication[] GetVixWebApplications()
        {
            List<VixWebApplication> vixWebApps = new List<VixWebApplication>();

            XmlNodeList xmlVixWebApps = manifest.SelectNodes("Build/WebApplications/WebApplication");

            foreach (XmlNode node in xmlVixWebApps)
            {
                // Unlike most attributes here, option is passed to Enum.Parse without Trim, and
                // the match is case-sensitive.
                string webApplicationOptionString = node.Attributes["option"].Value;
                VixWebApplicationOption vixWebApplicationOption = (VixWebApplicationOption)Enum.Parse(typeof(VixWebApplicationOption), webApplicationOptionString);
                // Only the exact lowercase text "true" turns the flag on. "True" or "yes" leave it
                // false, which differs from how Boolean.Parse treats recurse.
                string useContextFile = node.Attributes["useContextFile"].Value.Trim();
                VixWebApplication vixWebApp = new VixWebApplication(vixWebApplicationOption
                                              , node.Attributes["path"].Value.Trim()
                                              , node.InnerText.Trim()
                                              , (useContextFile == "true"));
                vixWebApps.Add(vixWebApp);
            }
            return vixWebApps.ToArray();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Returns null if Build/MsiVersion, its attributes or the named attribute is missing.
        /// Otherwise it returns the root combined with the trimmed attribute. If that attribute
        /// holds a rooted path, Path.Combine ignores the root.
        /// </summary>
        private string GetMsiVersionNumberFilespec(string repositoryRootDirspec, string attributeName)
        {
            string msiVersionFilespec = null;

            XmlNode msiVersionNode = manifest.SelectSingleNode("Build/MsiVersion");
            if (msiVersionNode != null)
            {
                if (msiVersionNode.Attributes != null)
                {
                    XmlAttribute msiVersionFilespecAttribute = msiVersionNode.Attributes[attributeName];
                    if (msiVersionFilespecAttribute != null)
                    {
                        msiVersionFilespec = Path.Combine(repositoryRootDirspec, msiVersionFilespecAttribute.Value.Trim());
                    }
                }
            }
            return msiVersionFilespec;
        }

        /// <summary>
        /// search the specified string for configuration tokens and replace with
        /// the dynammic or configuration specific value
        /// </summary>
        /// <param name="source">The source string</param>
        /// <returns>The source string with the tokens replaced with interpreted values</returns>
        private string PerformStringSubstitution(string source)
        {
            // Matches a percent sign, any run of letters, digits or underscores, and another
            // percent sign. "%%" is a match with an empty token, and that later fails as an
            // invalid SubstitutionType. Example: with a TFS root of "C:\tfs", "%tfs%\Vix" becomes
            // "C:\tfs\Vix".
            Regex searchForTokens = new Regex(@"%\w*%");
            if (searchForTokens.IsMatch(source)) {
                MatchCollection mc = searchForTokens.Matches(source);
                // Matches are taken from the string as it was before any replacement. A token that
                // repeats is fully replaced on its first match, and its later matches replace
                // nothing.
                for(int i = 0; i < mc.Count; i++)
                {
                    Match match = mc[i];
                    string sub = GetSubstituteValue(match.Value);
                    // When the substitute is null, for example an unset configuration path,
                    // string.Replace removes the token and leaves the rest of the text.
                    source = source.Replace(match.Value, sub);
                }
            }

            return source;
        }
        /// <summary>
        /// based on passed string return interpreted value to use in string substitution
        /// </summary>
        /// <param name="str">The string to interpret (e.g., %cvs%</param>
        /// <returns>the interpreted value</returns>
        private string GetSubstituteValue(string str)
        {
            // Stays null for configuration values that are not set, and that null is returned
            // as-is from the first seven cases.
            string substituteValue = null;
            // Removes every percent sign, then parses the rest as a SubstitutionType name. The
            // match is case-sensitive, so "%TFS%" fails. A token made only of digits is parsed as
            // a numeric enum value, and a number with no member falls to the default case.
            string token = str.Replace("%", "");
            try
            {
                SubstitutionType st = (SubstitutionType) Enum.Parse(typeof(SubstitutionType), token);
                switch (st)
                {
                    case SubstitutionType.buildversion:
                        substituteValue = this.FullyQualifiedPatchNumber;
                        break;
                    case SubstitutionType.cvs:
                        substituteValue = config.CvsProjectRoot;
                        break;
                    case SubstitutionType.tfs:
                        substituteValue = config.TfsRootDirspec;
                        break;
                    case SubstitutionType.mavenrepo:
                        substituteValue = config.Maven2RepoDirspec;
                        break;
                    case SubstitutionType.payload:
                        substituteValue = config.VixPayloadRootDirspec;
                        break;
                    case SubstitutionType.tomcat:
                        substituteValue = config.ApacheTomcatDirspec;
                        break;
                    case SubstitutionType.vss:
                        substituteValue = config.VssRootDirspec;
                        break;
                    case SubstitutionType.jre:
                        // Only the machine-level variable is read; a user or process JRE_HOME is
                        // not consulted. If it is unset, substitution fails with BuildException.
                        substituteValue = System.Environment.GetEnvironmentVariable("JRE_HOME",EnvironmentVariableTarget.Machine);
                        if (String.IsNullOrEmpty(substituteValue))
                            throw new BuildException("JRE_HOME environment variable not defined");
                        break;
                    case SubstitutionType.vixconfig:
                        // %vixconfig% uses the configured VixConfigDir first. It then falls back
                        // to the machine-level vixconfig variable, and finally to C:\VixConfig, so
                        // it is never null or empty.
                        if (!string.IsNullOrEmpty(this.config.VixConfigDir))
                        {
                            substituteValue = this.config.VixConfigDir;
                        }
                        else
                        {
                            substituteValue = Environment.GetEnvironmentVariable("vixconfig", EnvironmentVariableTarget.Machine);
                            if (String.IsNullOrEmpty(substituteValue))
                                substituteValue = @"C:\VixConfig";
                        }
                        break;
                    case SubstitutionType.workspace:
                        // WorkspaceWorkingFolder can throw NotImplementedException. Neither this
                        // method nor the BuildException handlers in its callers catch it, so it
                        // reaches the caller unwrapped.
                        substituteValue = this.WorkspaceWorkingFolder;
                        break;
                    default:
                        throw new BuildException("GetSubstituteValue() - unhandled SubstitutionType " + st);
                }
                return substituteValue;
            }
            catch (ArgumentException)
            {
                // Any ArgumentException raised in the try block ends up here, mainly from
                // Enum.Parse on a name that is not a member. Its original message is replaced by
                // the token name.
                throw new BuildException(token + " is not a valid SubstitutionType");
            }
        }

        /// <summary>
        /// Returns the source path of an artifact as a substituted prefix combined with a relative
        /// file path. For the repository form, both come from the Repository child matching
        /// config.BuildRepository: the inner text is the file and the source attribute is the
        /// prefix. For the plain form, they come from the artifact itself. Example: source
        /// "%mavenrepo%", inner text "lib\a.jar" and Maven2RepoDirspec "D:\m2" give
        /// "D:\m2\lib\a.jar".
        /// </summary>
        private string GetDeploymentArtifactSourceFilespec(XmlNode xmlDeploymentArtifact)
        {
            StringBuilder msgBuilder = new StringBuilder();
            string relativeFileSpec;
            string relativePrefix;

            // The child Repository that matches the config's build repository type will provide the relative filespec.
            // Some build projects differ in the versioning repository. MyNid files were originally kept in CVS and were
            // fun with VIX built out of CVS.  After the 2.0 release, MyNid2 files are kept in TFS.  The manifest file
            // is configured with a Repository element for each DeploymentArtifact will is identified by the repositoryType,
            // which should match the config's BuildRepository.

            // NOTE: The source relative filespec is stored in the Repository child's inner text, not the source attribute.
            if (xmlDeploymentArtifact.ParentNode.Name == "RepositoryDeploymentArtifacts")
            {
                // Only child Repository element that matches the BuildRepository is used
                msgBuilder.AppendFormat("Repository[@repositoryType='{0}']", this.config.BuildRepository);
                // The XPath compares repositoryType against the enum member name, so the attribute
                // must spell that name exactly. If several children match, the first is used.
                XmlNode xmlOnlyRepository = xmlDeploymentArtifact.SelectSingleNode(msgBuilder.ToString());
                // The builder is cleared so it can hold the error text if a check below fails.
                msgBuilder.Length = 0;

                if (xmlOnlyRepository == null)
                {
                    msgBuilder.AppendLine("Error: DeploymentArtifact element does not have a child Repository element configured for repository type " + this.config.BuildRepository);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

                // The file path comes from the Repository child's inner text. Checks run in this
                // order: Repository child exists, inner text is not empty, source is present,
                // source is not empty.
                relativeFileSpec = xmlOnlyRepository.InnerText.Trim();
                if (String.IsNullOrEmpty(relativeFileSpec))
                {
                    msgBuilder.AppendLine("Error: Repository element has an empty source relative filespec specified in inner text of element.");
                    msgBuilder.AppendLine("Repository element is: " + xmlOnlyRepository.OuterXml);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

                if (xmlOnlyRepository.Attributes["source"] == null)
                {
                    msgBuilder.AppendLine("Error: Repository element has an missing source attribute.");
                    msgBuilder.AppendLine("Repository element is: " + xmlOnlyRepository.OuterXml);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

                relativePrefix = xmlOnlyRepository.Attributes["source"].Value.Trim();
                if (String.IsNullOrEmpty(relativePrefix))
                {
                    msgBuilder.AppendLine("Error: Repository element has an empty source attribute.");
                    msgBuilder.AppendLine("Repository element is: " + xmlOnlyRepository.OuterXml);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

                try
                {
                    // The substitution error is rethrown as a new BuildException carrying the
                    // attribute, the original message and both elements. The prefix shown is the
                    // text before substitution.
                    relativePrefix = PerformStringSubstitution(relativePrefix);
                }
                catch (BuildException be)
                {
                    msgBuilder.AppendLine("Error: Exception while performing string substitution on Repository element's source attribute: " + relativePrefix);
                    msgBuilder.AppendLine("Exception is: " + be.Message);
                    msgBuilder.AppendLine("Repository element is: " + xmlOnlyRepository.OuterXml);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }
            }
            else
            {
            	// The same checks are made on the artifact element itself: non-empty inner text,
            	// then a present and non-empty source attribute.
            	relativeFileSpec = xmlDeploymentArtifact.InnerText.Trim();
                if (String.IsNullOrEmpty(relativeFileSpec))
                {
                    msgBuilder.AppendLine("Error: DeploymentArtifact element has an empty source relative filespec specified in inner text of element.");
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

                if (xmlDeploymentArtifact.Attributes["source"] == null)
                {
                    msgBuilder.AppendLine("Error: DeploymentArtifact element has an missing source attribute.");
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

            	relativePrefix = xmlDeploymentArtifact.Attributes["source"].Value.Trim();
                if (String.IsNullOrEmpty(relativePrefix))
                {
                    msgBuilder.AppendLine("Error: DeploymentArtifact element has an empty source attribute.");
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

                try
                {
                    relativePrefix = PerformStringSubstitution(relativePrefix);
                }
                catch (BuildException be)
                {
                    msgBuilder.AppendLine("Error: Exception while performing string substitution on DeploymentArtifact element's source attribute: " + relativePrefix);
                    msgBuilder.AppendLine("Exception is: " + be.Message);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }
            }

            // If relativeFileSpec is a rooted path, Path.Combine returns it unchanged and the
            // prefix is dropped.
            string sourceFilespec = Path.Combine(relativePrefix, relativeFileSpec);
            return sourceFilespec;
        }

        /// <summary>
        /// Returns the destination path, or "" when the artifact has none. Unlike the source, the
        /// Repository child is matched against config.DeployRepository. After substitution, a
        /// prefix with no file extension is treated as a directory and gets the source file name
        /// appended. A prefix with an extension is used as the full target path.
        /// </summary>
        private string GetDeploymentArtifactDestinationFilespec(XmlNode xmlDeploymentArtifact, string sourceFilespec)
        {
            // First parse out the source file name; we'll need it in a bit.
            string sourceFilename = Path.GetFileName(sourceFilespec);

            StringBuilder msgBuilder = new StringBuilder();

            string relativePrefix;

            // The child Repository that matches the config's deploy repository type will provide the relative filespec.
            // Some build projects differ in the versioning repository. MyNid files were originally kept in CVS and were
            // fun with VIX built out of CVS.  After the 2.0 release, MyNid2 files are kept in TFS.  The manifest file
            // is configured with a Repository element for each DeploymentArtifact will is identified by the repositoryType,
            // which should match the config's BuildRepository.

            // NOTE: The source relative filespec is stored in the Repository child's inner text, not the source attribute.
            if (xmlDeploymentArtifact.ParentNode.Name == "RepositoryDeploymentArtifacts")
            {
                // Only child Repository element that matches the BuildRepository is used
                msgBuilder.AppendFormat("Repository[@repositoryType='{0}']", this.config.DeployRepository);
                // Matched on DeployRepository. The source lookup used BuildRepository, so one
                // artifact can need two different Repository children.
                XmlNode xmlOnlyRepository = xmlDeploymentArtifact.SelectSingleNode(msgBuilder.ToString());
                msgBuilder.Length = 0;

                if (xmlOnlyRepository == null)
                {
                    msgBuilder.AppendLine("Error: DeploymentArtifact element does not have a child Repository element configured for repository type " + this.config.DeployRepository);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

                // In the repository form, dest is required and must not be empty. The plain form
                // below allows an empty dest.
                if (xmlOnlyRepository.Attributes["dest"] == null)
                {
                    msgBuilder.AppendLine("Error: Repository element has an missing dest attribute.");
                    msgBuilder.AppendLine("Repository element is: " + xmlOnlyRepository.OuterXml);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

                relativePrefix = xmlOnlyRepository.Attributes["dest"].Value.Trim();
                if (String.IsNullOrEmpty(relativePrefix))
                {
                    msgBuilder.AppendLine("Error: Repository element has an empty dest attribute.");
                    msgBuilder.AppendLine("Repository element is: " + xmlOnlyRepository.OuterXml);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

                try
                {
                    relativePrefix = PerformStringSubstitution(relativePrefix);
                }
                catch (BuildException be)
                {
                    msgBuilder.AppendLine("Error: Exception while performing string substitution on Repository element's dest attribute: " + relativePrefix);
                    msgBuilder.AppendLine("Exception is: " + be.Message);
                    msgBuilder.AppendLine("Repository element is: " + xmlOnlyRepository.OuterXml);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }
            }
            else
            {
                // DeploymentArtifacts for Vix deployment files have a defined dest
                if (xmlDeploymentArtifact.Attributes["dest"] == null)
                {
                    msgBuilder.AppendLine("Error: DeploymentArtifact element has an missing dest attribute.");
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }

                relativePrefix = xmlDeploymentArtifact.Attributes["dest"].Value.Trim();
                if (String.IsNullOrEmpty(relativePrefix))
                {
                    // An empty plain dest means no destination. The method returns before
                    // substitution and before the source file name is used.
                    return "";
                }

                try
                {
                    relativePrefix = PerformStringSubstitution(relativePrefix);
                }
                catch (BuildException be)
                {
                    msgBuilder.AppendLine("Error: Exception while performing string substitution on DeploymentArtifact element's dest attribute: " + relativePrefix);
                    msgBuilder.AppendLine("Exception is: " + be.Message);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }
            }

            string destFilespec;
            // Substitution can produce an empty string, for example a dest of only "%cvs%" when
            // the CVS root is unset. That also yields "".
            if (String.IsNullOrEmpty(relativePrefix))
            {
                destFilespec = "";
            }
            else if (String.IsNullOrEmpty(Path.GetExtension(relativePrefix)))
            {
                destFilespec = Path.Combine(relativePrefix, sourceFilename);
            }
            else
            {
                destFilespec = relativePrefix;
            }
            return destFilespec;
        }

        /// <summary>
        /// The optional devDest attribute is always read from the artifact element, even in the
        /// repository form. A missing attribute returns "". An empty one passes through
        /// substitution unchanged and also ends as "". A non-empty value follows the same extension
        /// rule as the destination.
        /// </summary>
        private string GetDeploymentArtifactDevDestinationFilespec(XmlNode xmlDeploymentArtifact, string sourceFilespec)
        {
            // First parse out the source file name; we'll need it in a bit.
            string sourceFilename = Path.GetFileName(sourceFilespec);
            string relativePrefix;
            StringBuilder msgBuilder = new StringBuilder();

            if (xmlDeploymentArtifact.Attributes["devDest"] == null)
            {
                return "";
            }

            relativePrefix = xmlDeploymentArtifact.Attributes["devDest"].Value.Trim();
            try
            {
                relativePrefix = PerformStringSubstitution(relativePrefix);
            }
            catch (BuildException be)
            {
                msgBuilder.AppendLine("Error: Exception while performing string substitution on DeploymentArtifact element's devDest attribute: " + relativePrefix);
                msgBuilder.AppendLine("Exception is: " + be.Message);
                msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                throw new BuildException(msgBuilder.ToString());
            }

            string devDestFilespec;
            if (String.IsNullOrEmpty(relativePrefix))
            {
                devDestFilespec = "";
            }
            else if (String.IsNullOrEmpty(Path.GetExtension(relativePrefix)))
            {
                devDestFilespec = Path.Combine(relativePrefix, sourceFilename);
            }
            else
            {
                devDestFilespec = relativePrefix;
            }
            return devDestFilespec;
        }

        /// <summary>
        /// For the repository form, returns config.BuildRepository after checking that a matching
        /// Repository child exists, and throws BuildException if it does not. Plain artifacts get
        /// RepositoryEnum.none.
        /// </summary>
        private RepositoryEnum GetDeploymentArtifactRepositoryType(XmlNode xmlDeploymentArtifact)
        {
            RepositoryEnum repositoryType;

            StringBuilder msgBuilder = new StringBuilder();

            // The child Repository that matches the config's build repository type will provide the relative filespec.
            // Some build projects differ in the versioning repository. MyNid files were originally kept in CVS and were
            // fun with VIX built out of CVS.  After the 2.0 release, MyNid2 files are kept in TFS.  The manifest file
            // is configured with a Repository element for each DeploymentArtifact will is identified by the repositoryType,
            // which should match the config's BuildRepository.

            // NOTE: The source relative filespec is stored in the Repository child's inner text, not the source attribute.
            if (xmlDeploymentArtifact.ParentNode.Name == "RepositoryDeploymentArtifacts")
            {
                // Only child Repository element that matches the BuildRepository is used
                repositoryType = this.config.BuildRepository;
                msgBuilder.AppendFormat("Repository[@repositoryType='{0}']", repositoryType);
                XmlNode xmlOnlyRepository = xmlDeploymentArtifact.SelectSingleNode(msgBuilder.ToString());
                msgBuilder.Length = 0;

                if (xmlOnlyRepository == null)
                {
                    msgBuilder.AppendLine("Error: DeploymentArtifact element does not have a child Repository element configured for repository type " + this.config.BuildRepository);
                    msgBuilder.AppendLine("DeploymentArtifact element is: " + xmlDeploymentArtifact.OuterXml);
                    throw new BuildException(msgBuilder.ToString());
                }
            }
            else
            {
                repositoryType = RepositoryEnum.none;
            }
            return repositoryType;
        }
        #endregion Private Methods
        #region Private Project Getters

        /// <summary>
        /// Repository path of one build project: a root chosen by config.BuildRepository, with the
        /// project name appended. Example: for TFS with a root of "C:\tfs", a tfsPath of "Vix" and
        /// a project of "Core", the result is "C:\tfs\Vix\Core". CVS uses CvsProjectRoot directly
        /// with no manifest path.
        /// </summary>
        private string GetProjectRepositoryDirspec(string projectName)
        {
            string repositoryRootDirspec;

            switch (this.config.BuildRepository)
            {
                case RepositoryEnum.ConcurrentVersionsSystem:
                    repositoryRootDirspec = config.CvsProjectRoot;
                    break;

                case RepositoryEnum.TeamFoundationServer:
                    repositoryRootDirspec = Path.Combine(config.TfsRootDirspec, TfsRelativeBuildProjectPath);
                    break;

                case RepositoryEnum.ClearCase:
                    repositoryRootDirspec = Path.Combine(config.ClearCaseRootDirspec, ClearCaseRelativeBuildProjectPath);
                    break;

                default:
                    // Any repository type other than CVS, TFS or ClearCase is rejected, including
                    // VisualSourceSafe.
                    throw new BuildConfigurationException("Unknown Repository Type: " + config.BuildRepository);
            }
            return Path.Combine(repositoryRootDirspec, projectName);
        }

        /// <summary>
        /// Working folder plus project name. This throws for any repository other than CVS or TFS,
        /// through WorkspaceWorkingFolder.
        /// </summary>
        private string GetProjectWorkingFolderDirspec(string projectName)
        {
            return Path.Combine(WorkspaceWorkingFolder, projectName);
        }
        #endregion
    }

    /// <summary>
    /// Values for one manifest BuildProject element, with both paths already resolved by
    /// BuildManifest.
    /// </summary>
    public class BuildProject
    {
        public string ProjectName { get; set; }
        public string RepositoryDirspec { get; set; }
        public string WorkingFolderDirspec { get; set; }
        public VixDependencyType DependencyType { get; set; }

        public BuildProject(string projectName, VixDependencyType dependencyType, string repositoryDirspec, string workingFolderDirspec)
        {
            this.ProjectName = projectName;
            this.DependencyType = dependencyType;
            this.RepositoryDirspec = repositoryDirspec;
            this.WorkingFolderDirspec = workingFolderDirspec;
        }
    }

    /// <summary>
    /// Values for one manifest DeployProject element. It keeps one relative path per supported
    /// repository so the caller can choose one later.
    /// </summary>
    public class DeployProject
    {
        public string  ProjectName { get; set; }
        public bool Recurse { get; set; }
        public DeployProjectType  DeployProjectType { get; set; }
        public string  VssRelativeProjectPath { get; set; }
        public string  TfsRelativeProjectPath { get; set; }
        public string  ClearCaseRelativeProjectPath { get; set; }

        public DeployProject(string projectName, bool recurse, DeployProjectType deployProjectType
                             , string vssRelativeBuildProjectPath, string tfsRelativeBuildProjectPath, string ccRelativeBuildProjectPath)
        {
            this.ProjectName = projectName;
            this.Recurse = recurse;
            this.DeployProjectType = deployProjectType;
            this.VssRelativeProjectPath = vssRelativeBuildProjectPath;
            this.TfsRelativeProjectPath = tfsRelativeBuildProjectPath;
            this.ClearCaseRelativeProjectPath = ccRelativeBuildProjectPath;
        }

        /// <summary>
        /// Picks the relative path for the given repository type and appends the project name.
        /// Example: a tfsPath of "Deploy" and a name of "Payload" give "Deploy\Payload". CVS, none
        /// and any other type throw BuildConfigurationException.
        /// </summary>
        public string GetProjectRepositoryRelativeDirspec(RepositoryEnum repositoryType)
        {
            string repositoryRelativeDirspec;

            switch (repositoryType)
            {
                case RepositoryEnum.VisualSourceSafe:
                    repositoryRelativeDirspec = this.VssRelativeProjectPath;
                    break;

                case RepositoryEnum.TeamFoundationServer:
                    repositoryRelativeDirspec = this.TfsRelativeProjectPath;
                    break;

                case RepositoryEnum.ClearCase:
                    repositoryRelativeDirspec = this.ClearCaseRelativeProjectPath;
                    break;

                default:
                    throw new BuildConfigurationException("Unknown Repository Type: " + repositoryType);
            }

            string projectRelativeDirspec = Path.Combine(repositoryRelativeDirspec, this.ProjectName);
            return projectRelativeDirspec;
        }
    }

    /// <summary>
    /// One resolved artifact. Either destination may be "" to mean there is none. repositoryType is
    /// none for plain-form artifacts and the build repository for repository-form ones.
    /// </summary>
    public class DeploymentArtifact
    {
        public string  SourceFilespec { get; set; }
        public string  DestinationFilespec { get; set; }
        public string  DevDestinationFilespec { get; set; }
        public VixDependencyType  DependencyType { get; set; }
        public RepositoryEnum repositoryType { get; set; }

        public DeploymentArtifact(string sourceFilespec, string destinationFilespec, string devDestinationFilespec,
                                  VixDependencyType dependencyType, RepositoryEnum repositoryType)
        {
            this.SourceFilespec = sourceFilespec;
            this.DestinationFilespec = destinationFilespec;
            this.DevDestinationFilespec = devDestinationFilespec;
            this.DependencyType = dependencyType;
            this.repositoryType = repositoryType;
        }
    }

    /// <summary>
    /// One manifest WebApplication entry. War is the element's inner text and Path is its path
    /// attribute.
    /// </summary>
    public class VixWebApplication
    {

        /// <summary>
        /// Set from the useContextFile attribute, and true only when that attribute is exactly
        /// "true".
        /// </summary>
        public bool UseContextFolder { get; set; }
        public string  War { get; set; }
        public string  Path { get; set; }
        public VixWebApplicationOption WebApplicationOption { get; set; }

        // The format of the DocBase is not what tomcat prefers; the XML manifest configuration
        // uses the prefix slash in the path/docbase. This read-only property provides usable
        // format for tomcat

        public string DocBase
        {
            get
            {
                // Removes one leading slash: "/vix" becomes "vix" and "//vix" becomes "/vix". A
                // path without a leading slash is returned unchanged.
                if (!this.Path.StartsWith("/"))
                {
                    return this.Path;
                }
                else
                {
                    return this.Path.Substring(1);
                }
            }
        }
        /// <summary>
        /// The argument order is option, path, war, flag. Path and war are both strings, so
        /// swapping them compiles without error.
        /// </summary>
        public VixWebApplication(VixWebApplicationOption webApplicationOption, string path, string war, bool useContextFolder)
        {
            this.WebApplicationOption = webApplicationOption;
            this.War = war;
            this.Path = path;
            this.UseContextFolder = useContextFolder;
        }

        /// <summary>
        /// Is this web application bootstrap some axis2 web service (i.e.,
        /// is some served as an axis2 service?
        /// </summary>
        /// <returns></returns>
        public bool IsAxis2WebApplication()
        {
            bool retVal = false;
            // Written as System.IO.Path because the Path property of this class hides the type
            // name here.
            string vixWebApplicationExtension = System.IO.Path.GetExtension(this.War).ToLower();
            // A .jar or .aar extension in any case counts, so "Service.AAR" is true. A .war file
            // or a name with no extension is false.
            if ((vixWebApplicationExtension == ".jar") || (vixWebApplicationExtension == ".aar"))
            {
                retVal = true;
            }

            return retVal;
        }
    }
}
