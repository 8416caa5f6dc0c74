using System;

namespace VixBuilderBusiness
{
    /// <summary>
    /// The %token% names that a manifest's source, dest and devDest attributes may hold.
    /// </summary>
    public enum SubstitutionType
    {
        buildversion,
        cvs,
        tfs,
        mavenrepo,
        payload,
        tomcat,
        vss,
        jre,
        vixconfig,
        workspace
    }
}
