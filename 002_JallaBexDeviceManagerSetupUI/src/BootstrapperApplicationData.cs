/*
 * Builds the Bundle model from BootstrapperApplicationData.xml, which it reads from the folder of
 * the executing assembly. LoadBundle opens the file and hands the root navigator to ParseBundle.
 * ParseBundle reads the bundle attributes and calls ParsePackages for the package elements. The
 * small helpers turn attributes into strings, yes/no flags and package types. Missing required
 * data raises a plain Exception, which stops the load. The bundle version comes from the assembly
 * version, not from the XML.
 */
using JallaBex.Device.Manager.Setup.UI.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.XPath;
using System.Xml;
using System.Reflection;
using JallaBex.Support;

namespace JallaBex.Device.Manager.Setup.UI
{
    public class BootstrapperApplicationData
    {
        private const String DefaultFileName = "BootstrapperApplicationData.xml";
        private const String Namespace = "http://wixtoolset.org/schemas/v4/BootstrapperApplicationData";

        #region Public methods

        public static Bundle LoadBundle()
        {
            Assembly assembly;
            String assemblyDirectory;
            FileInfo fileBootstrapperApplicationData;
            XPathDocument docApplicationData;

            assembly = System.Reflection.Assembly.GetExecutingAssembly();
            assemblyDirectory = Path.GetDirectoryName(assembly.Location);
            fileBootstrapperApplicationData = new FileInfo(PathUtils.Combine(assemblyDirectory, DefaultFileName));

            using (FileStream streamBootstrapperApplicationData = fileBootstrapperApplicationData.OpenRead())
            {
                // XPathDocument reads the whole stream when it is constructed, so the stream can
                // be disposed once parsing returns.
                docApplicationData = new XPathDocument(streamBootstrapperApplicationData);
                return ParseBundle(docApplicationData.CreateNavigator(), assembly.GetName().Version);
            }
        }

        #endregion Public methods

        #region Private methods

        private static Bundle ParseBundle(XPathNavigator nodeRoot, Version bundleVersion)
        {
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nodeRoot.NameTable);
            // XPath 1.0 has no default namespace, so the elements must be matched through a prefix
            // bound to the WiX namespace. Without it, nothing would be selected.
            namespaceManager.AddNamespace("p", Namespace);

            XPathNavigator nodeBundle = nodeRoot.SelectSingleNode("/p:BootstrapperApplicationData/p:WixBundleProperties", namespaceManager);

            if (nodeBundle == null)
            {
                // The WixBundleProperties element is required.
                throw new Exception("Failed to select bundle information");
            }

            Bundle bundle = new Bundle();
            // The version comes from this assembly's version and is never read from the XML.
            bundle.DisplayVersion = bundleVersion;
            bundle.DisplayName = GetAttribute(nodeBundle, "DisplayName");
            bundle.LogVariable = GetAttribute(nodeBundle, "LogPathVariable");
            // Throws if UpgradeCode is missing or is not a valid GUID.
            bundle.UpgradeCode = new Guid(GetAttribute(nodeBundle, "UpgradeCode"));
            // When PerMachine is absent, the property keeps its default of false.
            Boolean? perMachine = GetYesNoAttribute(nodeBundle, "PerMachine");

            if (perMachine.HasValue)
            {
                bundle.PerMachine = perMachine.Value;
            }

            // Package elements are siblings of WixBundleProperties under the root element, so the
            // search starts from the document root.
            bundle.Packages = ParsePackages(nodeRoot);

            return bundle;
        }

        private static Package[] ParsePackages(XPathNavigator nodeRoot)
        {
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nodeRoot.NameTable);
            namespaceManager.AddNamespace("p", Namespace);
            // Every WixPackageProperties element becomes one Package, in document order. With
            // none, the result is an empty array.
            XPathNodeIterator nodesPackageProperties = nodeRoot.Select("/p:BootstrapperApplicationData/p:WixPackageProperties", namespaceManager);

            List<Package> lisPackage = new List<Package>();

            foreach (XPathNavigator nodePackageProperties in nodesPackageProperties)
            {
                Package package = new Package();
                package.Id = GetAttribute(nodePackageProperties, "Package");

                // The Package attribute is the identifier that FindPackageById later matches on.
                if (package.Id == null)
                {
                    throw new Exception("Failed to get package identifier for package");
                }

                Boolean? vital = GetYesNoAttribute(nodePackageProperties, "Vital");
                Boolean? permanent = GetYesNoAttribute(nodePackageProperties, "Permanent");
                // Vital, Permanent and PackageType are all required. An unrecognised type string
                // also yields null and so throws below.
                PackageType? type = GetPackageTypeAttribute(nodePackageProperties, "PackageType");

                if (vital.HasValue)
                {
                    package.Vital = vital.Value;
                }
                else
                {
                    throw new Exception("Failed to get vital setting for package");
                }

                if (permanent.HasValue)
                {
                    package.Permanent = permanent.Value;
                }
                else
                {
                    throw new Exception("Failed to get permanent settings for package");
                }

                if (type.HasValue)
                {
                    package.Type = type.Value;
                }
                else
                {
                    throw new Exception("Failed to get package type for package");
                }

                package.DisplayName = GetAttribute(nodePackageProperties, "DisplayName");
                package.Description = GetAttribute(nodePackageProperties, "Description");
                package.ProductCode = GetAttribute(nodePackageProperties, "ProductCode");
                package.UpgradeCode = GetAttribute(nodePackageProperties, "UpgradeCode");
                package.Version = GetAttribute(nodePackageProperties, "Version");

                // DisplayName, Description, ProductCode, UpgradeCode and Version are optional and
                // stay null when absent.
                lisPackage.Add(package);
            }

            return lisPackage.ToArray();
        }

        private static String GetAttribute(XPathNavigator node, String attributeName)
        {
            // "@Name" is relative to the given node. Unprefixed attributes belong to no namespace,
            // so no namespace manager is needed here.
            XPathNavigator nodeAttribute = node.SelectSingleNode("@" + attributeName);

            if (nodeAttribute == null)
            {
                return null;
            }

            return nodeAttribute.Value;
        }

        /// <summary>
        /// Returns null for a missing attribute and for any value other than the four names below.
        /// </summary>
        private static PackageType? GetPackageTypeAttribute(XPathNavigator node, String attributeName)
        {
            String attribute = GetAttribute(node, attributeName);

            if (attribute == null)
            {
                return null;
            }
            else if (attribute.Equals("Exe", StringComparison.InvariantCulture))
            {
                return PackageType.EXE;
            }
            else if (attribute.Equals("Msi", StringComparison.InvariantCulture))
            {
                return PackageType.MSI;
            }
            else if (attribute.Equals("Msp", StringComparison.InvariantCulture))
            {
                return PackageType.MSP;
            }
            else if (attribute.Equals("Msu", StringComparison.InvariantCulture))
            {
                return PackageType.MSU;
            }

            return null;
        }

        private static Boolean? GetYesNoAttribute(XPathNavigator node, String attributeName)
        {
            String attribute = GetAttribute(node, attributeName);

            if (attribute == null)
            {
                return null;
            }

            // Only the exact string "yes" is true. "Yes", "no" and any other value give false,
            // while a missing attribute gives null.
            return attribute.Equals("yes", StringComparison.InvariantCulture);
        }

        #endregion Private methods
    }
}
