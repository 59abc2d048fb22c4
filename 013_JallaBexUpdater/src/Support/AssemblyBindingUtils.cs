/*
 * Rewrites the binding redirects of an application config so that each one points to the assembly
 * version the current AppDomain resolves. It edits the document in place and removes the
 * dependentAssembly entries it cannot use. It returns the same document, or null when there is no
 * assemblyBinding element or no entry is left.
 */
using JallaBex.Support;
using System;
using System.Linq;
using System.Xml.Linq;

namespace JallaBex.Updater.Support
{
    public static class AssemblyBindingUtils
    {
        public static XDocument ReplaceBindingRedirects(XDocument config)
        {
            XNamespace ns = "urn:schemas-microsoft-com:asm.v1";
            // Only the first assemblyBinding element in the document is processed.
            XElement assemblyBinding = config.Descendants(ns + "assemblyBinding").FirstOrDefault();
            if (assemblyBinding == null)
            {
                return null;
            }

            // Copied to an array so that removing entries inside the loop does not disturb the
            // enumeration.
            XElement[] dependentAssemblies = assemblyBinding.Elements(ns + "dependentAssembly").ToArray();
            foreach (var dependentAssembly in dependentAssemblies)
            {
                var assemblyIdentity = dependentAssembly.Element(ns + "assemblyIdentity");
                var bindingRedirect = dependentAssembly.Element(ns + "bindingRedirect");
                if (assemblyIdentity == null || bindingRedirect == null)
                {
                    dependentAssembly.Remove();
                    continue;
                }

                string assemblyName = (string)assemblyIdentity.Attribute("name");
                string assemblyOldVersion = (string)bindingRedirect.Attribute("oldVersion");
                string[] oldVersionRange = (assemblyOldVersion ?? string.Empty).Split('-');

                Version assemblyVersion;
                Version assemblyHighVersion = null;
                if (string.IsNullOrEmpty(assemblyName) || string.IsNullOrEmpty(assemblyOldVersion) || oldVersionRange.Length > 2
                    || !Version.TryParse(oldVersionRange[0].Trim(), out assemblyVersion)
                    || !Version.TryParse(oldVersionRange[oldVersionRange.Length - 1].Trim(), out assemblyHighVersion))
                {
                    dependentAssembly.Remove();
                    continue;
                }

                Version assemblyNewVersion = AppDomain.CurrentDomain.ResolveAssemblyVersion(assemblyName);
                // Entries whose version cannot be resolved are dropped. So are entries whose range
                // is the single version equal to the resolved one, since such a redirect would
                // change nothing.
                if (assemblyNewVersion == null || (assemblyNewVersion == assemblyVersion && assemblyNewVersion == assemblyHighVersion))
                {
                    dependentAssembly.Remove();
                    continue;
                }

                bindingRedirect.SetAttributeValue("newVersion", assemblyNewVersion.ToString());
            }

            if (!assemblyBinding.Elements(ns + "dependentAssembly").Any())
            {
                return null;
            }

            return config;
        }
    }
}
