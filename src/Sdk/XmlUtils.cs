using System.Xml;

namespace TorroRia.Sdk
{
    /// <summary>
    /// Helpers for reading and writing package manifests
    /// </summary>
    public static class XmlUtils
    {
        /// <summary>
        /// Finds the first child element with the local name, whatever its namespace
        /// </summary>
        public static bool TryFindElement(XmlElement parent, string name, out XmlElement element)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement child && child.LocalName == name)
                {
                    element = child;
                    return true;
                }
            }
            element = null;
            return false;
        }

        /// <summary>
        /// The attribute's value, "" where it is absent
        /// </summary>
        public static string GetAttributeValue(XmlElement element, string name)
        {
            return element.GetAttribute(name);
        }

        /// <summary>
        /// Appends a new child in the parent's namespace
        /// </summary>
        public static XmlElement AddElement(XmlElement parent, string name)
        {
            var element = parent.OwnerDocument.CreateElement(name, parent.NamespaceURI);
            parent.AppendChild(element);
            return element;
        }

        /// <summary>
        /// Appends a new child in the parent's namespace with the text
        /// </summary>
        public static XmlElement AddElement(XmlElement parent, string name, string value)
        {
            var element = AddElement(parent, name);
            element.InnerText = value;
            return element;
        }

        /// <summary>
        /// Maps a package type name onto its <see cref="PackageMetadata.SdxPackageTypes"/>
        /// </summary>
        public static PackageMetadata.SdxPackageTypes ToPackageType(string name)
        {
            if (name.StartsWith(PackageTypesConstants.ENVIRONMENT))
                return PackageMetadata.SdxPackageTypes.Environment;

            return name switch
            {
                PackageTypesConstants.SDSDK => PackageMetadata.SdxPackageTypes.SDSDK,
                PackageTypesConstants.WORKLOAD => PackageMetadata.SdxPackageTypes.Workload,
                PackageTypesConstants.CORE => PackageMetadata.SdxPackageTypes.Core,
                PackageTypesConstants.EXTENSION => PackageMetadata.SdxPackageTypes.Extension,
                PackageTypesConstants.LANGUAGE => PackageMetadata.SdxPackageTypes.Language,
                PackageTypesConstants.UPGRADE => PackageMetadata.SdxPackageTypes.Upgrade,
                _ => PackageMetadata.SdxPackageTypes.Unknow
            };
        }

        /// <summary>
        /// The name of a <see cref="PackageMetadata.SdxPackageTypes"/>, "" for Unknow and Install
        /// </summary>
        public static string ToPackageTypeString(PackageMetadata.SdxPackageTypes type)
        {
            return type switch
            {
                PackageMetadata.SdxPackageTypes.SDSDK => PackageTypesConstants.SDSDK,
                PackageMetadata.SdxPackageTypes.Workload => PackageTypesConstants.WORKLOAD,
                PackageMetadata.SdxPackageTypes.Core => PackageTypesConstants.CORE,
                PackageMetadata.SdxPackageTypes.Extension => PackageTypesConstants.EXTENSION,
                PackageMetadata.SdxPackageTypes.Language => PackageTypesConstants.LANGUAGE,
                PackageMetadata.SdxPackageTypes.Environment => PackageTypesConstants.ENVIRONMENT,
                PackageMetadata.SdxPackageTypes.Upgrade => PackageTypesConstants.UPGRADE,
                _ => ""
            };
        }
    }
}
