/*
 * Checks that required assemblies can be loaded and that an assembly at a given path has exactly
 * an expected version. Failures are turned into readable messages instead of exceptions. Deriving
 * from MarshalByRefObject lets an instance be created in another AppDomain and called through a
 * proxy, so the loads happen in that domain.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EPiServer.Migration
{
    public class VerifyAssemblies : System.MarshalByRefObject
    {
        public IList<string> Verify4AssembliesInGAC()
        {
            // An empty list on return means every listed assembly loaded.
            List<string> errors = new List<string>();

            List<string> assemblies = new List<string>();
            assemblies.Add("EPiServer, Version=4.62.0.533, culture=neutral, publicKeyToken=8fe83dea738b45b7");
            assemblies.Add("BradeZo.Wsrp, Version=1.0.0.16, culture=neutral, publicKeyToken=49582048716da0a9");
            assemblies.Add("EPiServer.BaseLibrary, Version=5.0.2000.11, culture=neutral, publicKeyToken=49582048716da0a9");
            assemblies.Add("EPiServer.Enterprise, Version=4.62.0.533, culture=neutral, publicKeyToken=8fe83dea738b45b7");
            assemblies.Add("EPiServer.Implementation, Version=5.0.2000.15, culture=neutral, publicKeyToken=49582048716da0a9");
            assemblies.Add("EPiServer.Log.Analyzers, Version=4.62.0.533, culture=neutral, publicKeyToken=8fe83dea738b45b7");
            assemblies.Add("EPiServer.XForms, Version=4.62.0.533, culture=neutral, publicKeyToken=8fe83dea738b45b7");

            // Each entry is a full strong name with version and public key token. A copy of the
            // assembly with another version or key does not satisfy the load.
            foreach (string s in assemblies)
            {
                try
                {
                    Assembly.Load(s);
                }
                catch (Exception)
                {
                    // Any load failure becomes one message and the loop continues, so the caller
                    // gets every missing assembly at once.
                    errors.Add(string.Format("Could not load {0} from GAC", s));
                }
            }
            return errors;
        }

        public string LoadAssemblyFromPath(string path, int expectedMajor, int expectedMinor, int expectedBuild, int expectedRevision)
        {
            Assembly assembly;
            try
            {
                // LoadFile loads exactly the file at that path. A missing file or a bad image ends
                // up as the message returned below.
                assembly = Assembly.LoadFile(path);
            }
            catch (Exception e)
            {
                return string.Format("Could not load {0}, reason: {1}", path, e.Message);
            }

            System.Version requiredVersion = new Version(expectedMajor, expectedMinor, expectedBuild, expectedRevision);

            if (assembly.GetName().Version.CompareTo(requiredVersion) != 0)
            {
                return string.Format("Current version {0} is not supported. Required version is {1}", assembly.FullName, requiredVersion.ToString());
            }
            // An empty return means the load succeeded and the version matched.
            return string.Empty;
        }
    }
}
