/*
 * Reads a package's XML manifest into typed properties and writes them back. A static Load
 * overload parses a string or stream into an XmlDocument, the constructor creates the lists, and
 * the private Load walks the metadata element to set the properties and return the id. Save then
 * edits that same retained document in place, updating, adding or removing the elements it knows,
 * and writes it to a file, so content it never reads is carried through unchanged. The id is fixed
 * at load time, while the other properties can be changed between Load and Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace TorroRia.Sdk
{
    /// <summary>
    /// extern xml metadata info
    /// </summary>
    public class PackageMetadata
    {
        /// <summary>
        /// SDX package type
        /// </summary>
        public enum SdxPackageTypes
        {
            /// <summary>
            /// 未知
            /// </summary>
            Unknow = 0,

            /// <summary>
            /// 安装程序
            /// </summary>
            Install,

            /// <summary>
            /// 升级包
            /// </summary>
            Upgrade,

            /// <summary>
            /// 工作负载包
            /// </summary>
            Workload,

            /// <summary>
            /// SDSDK核心包
            /// </summary>
            Core,

            /// <summary>
            /// 扩展插件包
            /// </summary>
            Extension,

            /// <summary>
            /// 本地化语言包
            /// </summary>
            Language,

            /// <summary>
            /// 环境变量工具包
            /// </summary>
            Environment,

            SDSDK
        }

        /// <summary>
        /// pre dependencies 
        /// </summary>
        public class PackageReference
        {
            /// <summary>
            /// Immutable id/version pair used both for preDependency entries, which keep the
            /// default selection of true, and for entries under dependencies, where a selected
            /// attribute can turn the selection off.
            /// </summary>
            public PackageReference(string id, string version, bool isSelected = true)
            {
                this.Id = id;
                this.Version = version;
                this.IsSelected = isSelected;
            }

            public string Id { get; }

            public string Version { get; }

            /// <summary>
            /// False only when a dependency entry carries a selected attribute that parses as
            /// false; Save then writes selected="false" back and omits the attribute for selected
            /// entries.
            /// </summary>
            public bool IsSelected { get; }
        }

        /// <summary>
        /// Kept for the object's lifetime: Save modifies this same tree rather than building a new
        /// one, so elements and attributes not mapped to properties survive a load-save round trip,
        /// and calling Save twice writes the accumulated edits.
        /// </summary>
        private readonly XmlDocument _doc;

        /// <summary>
        /// load from xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static PackageMetadata Load(string xml)
        {
            // Throws whatever XmlDocument.LoadXml throws on malformed text; a well-formed document
            // without a metadata element yields an object with an empty Id and default properties.
            return new PackageMetadata(xml);
        }

        /// <summary>
        /// Stream overload of the same factory; the stream is read by XmlDocument.Load and is not
        /// closed here.
        /// </summary>
        public static PackageMetadata Load(Stream stream)
        {
            return new PackageMetadata(stream);
        }

        /// <summary>
        /// MD5 hash
        /// </summary>
        public string Md5 { get; set; } = "";

        /// <summary>
        /// Protected constructor
        /// </summary>
        protected PackageMetadata(Stream stream)
        {
            _doc = new XmlDocument();
            _doc.Load(stream);

            // The lists must exist before Load runs, because Load appends to them; moving these
            // lines below the Load call would fail on the first list entry.
            PackageTypes = new List<string>();
            PreDependencies = new List<PackageReference>();
            IncludePackages = new List<PackageReference>();
            LoadAssemblies = new List<string>();

            // Id is assigned from Load's return value because a get-only property can only be set
            // in the constructor.
            Id = Load();
        }

        /// <summary>
        /// String counterpart of the stream constructor, differing only in calling LoadXml; changes
        /// to one constructor need the same change in the other.
        /// </summary>
        protected PackageMetadata(string xml)
        {
            _doc = new XmlDocument();
            _doc.LoadXml(xml);

            PackageTypes = new List<string>();
            PreDependencies = new List<PackageReference>();
            IncludePackages = new List<PackageReference>();
            LoadAssemblies = new List<string>();

            Id = Load();
        }

        /// <summary>
        /// Gets the ID for this project/solution
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// package title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// version string
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 用户
        /// </summary>
        public string Authors { get; set; }

        /// <summary>
        /// owners
        /// </summary>
        public string Owners { get; set; }

        /// <summary>
        /// company
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// url to project home
        /// </summary>
        public string ProjectUrl { set; get; }

        /// <summary>
        /// License
        /// </summary>
        public string License { set; get; }

        /// <summary>
        /// url to project license
        /// </summary>
        public string LicenseUrl { set; get; }

        /// <summary>
        /// url to project icon
        /// </summary>
        public string Icon { set; get; }

        /// <summary>
        /// description
        /// </summary>
        public string Description { set; get; }

        /// <summary>
        /// copyright info
        /// </summary>
        public string Copyright { set; get; }

        /// <summary>
        /// Tags
        /// </summary>
        public string Tags { set; get; }

        /// <summary>
        /// is offline package
        /// </summary>
        public bool IsOfflinePack { set; get; }

        /// <summary>
        /// Supported versions.
        /// </summary>
        public string CompatibleVersion { set; get; }

        /// <summary>
        /// Read like IsOfflinePack, but Save always writes this element, creating it when it is
        /// missing.
        /// </summary>
        public bool RequireLicenseAcceptance { set; get; }

        /// <summary>
        /// pacage type
        /// </summary>
        public SdxPackageTypes PackageType { get; set; }

        /// <summary>
        /// 包类型
        /// </summary>
        public List<string> PackageTypes { get; set; }

        /// <summary>
        /// pre dependencies
        /// </summary>
        public List<PackageReference> PreDependencies { get; }

        /// <summary>
        /// includes the extra package ?
        /// </summary>
        public List<PackageReference> IncludePackages { get; }

        /// <summary>
        /// load assemblies
        /// </summary>
        public List<string> LoadAssemblies { get; }

        /// <summary>
        /// load from xml
        /// </summary>
        private string Load()
        {
            // Stays empty if the root or its metadata element is missing or the metadata has no
            // id; without a metadata element nothing below is read and every property keeps its
            // default.
            string id = "";

            if (_doc.DocumentElement != null
                && XmlUtils.TryFindElement(_doc.DocumentElement, "metadata", out XmlElement metaNode))
            {
                if (XmlUtils.TryFindElement(metaNode, "id", out XmlElement idNode))
                {
                    // InnerText concatenates all text inside the element, nested elements
                    // included, and the plain string fields below are read the same way without
                    // trimming.
                    id = idNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "title", out XmlElement titleNode))
                {
                    Title = titleNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "version", out XmlElement verNode))
                {
                    Version = verNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "authors", out XmlElement authorsNode))
                {
                    Authors = authorsNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "owners", out XmlElement ownersNode))
                {
                    Owners = ownersNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "company", out XmlElement companyNode))
                {
                    Company = companyNode.InnerText;
                }

                if (XmlUtils.TryFindElement(metaNode, "projectUrl", out XmlElement projectUrlNode))
                {
                    ProjectUrl = projectUrlNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "license", out XmlElement licenseNode))
                {
                    License = licenseNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "licenseUrl", out XmlElement licenseUrlNode))
                {
                    LicenseUrl = licenseUrlNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "icon", out XmlElement iconNode))
                {
                    Icon = iconNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "description", out XmlElement descriptionNode))
                {
                    Description = descriptionNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "copyright", out XmlElement copyrightNode))
                {
                    Copyright = copyrightNode.InnerText;
                }
                if (XmlUtils.TryFindElement(metaNode, "tags", out XmlElement tagsNode))
                {
                    Tags = tagsNode.InnerText;
                }

                // A missing element or text that bool.TryParse rejects, such as "yes", leaves
                // IsOfflinePack false; "true" and "True" both parse.
                if (XmlUtils.TryFindElement(metaNode, "isOfflinePack", out XmlElement offlineNode) && bool.TryParse(offlineNode.InnerText, out var isOfflinePack))
                {
                    IsOfflinePack = isOfflinePack;
                }

                if (XmlUtils.TryFindElement(metaNode, "compatibleVersion", out XmlElement compatibleNode))
                {
                    // Unlike the other text fields this one is trimmed, so whitespace or newlines
                    // around the range in the element do not end up in CompatibleVersion.
                    CompatibleVersion = compatibleNode.InnerText.Trim();
                }

                if (XmlUtils.TryFindElement(metaNode, "packageTypes", out XmlElement packageTypesNode))
                {
                    // Each child element counts, whatever its tag name; its name attribute is
                    // recorded in PackageTypes in document order, and when several names match
                    // below, the last one processed decides PackageType.
                    foreach (var node in packageTypesNode.ChildNodes.OfType<XmlElement>())
                    {
                        var name = XmlUtils.GetAttributeValue(node, "name");

                        // Names such as "SDSDK-CORE" match this prefix and are mapped to the enum
                        // by XmlUtils.ToPackageType; names without the prefix leave PackageType
                        // unchanged but are still listed.
                        if (name.StartsWith(PackageTypesConstants.SDSDK))
                        {
                            PackageType = XmlUtils.ToPackageType(name);
                        }
                        else if (name.StartsWith(PackageTypesConstants.INSTALLER))
                        {
                            PackageType = SdxPackageTypes.Install;
                        }

                        PackageTypes.Add(name);
                    }
                }

                // Save writes bool.ToString() output such as "True" here; bool.TryParse ignores
                // case, so that value reads back correctly.
                if (XmlUtils.TryFindElement(metaNode, "requireLicenseAcceptance", out XmlElement requireLicenseAcceptance) && bool.TryParse(requireLicenseAcceptance.InnerText, out var isRequireLicenseAcceptance))
                {
                    RequireLicenseAcceptance = isRequireLicenseAcceptance;
                }

                // When the element is absent Md5 keeps its initial empty string rather than
                // becoming null.
                if (XmlUtils.TryFindElement(metaNode, "md5", out XmlElement md5))
                {
                    Md5 = md5.InnerText;
                }

                if (XmlUtils.TryFindElement(metaNode, "preDependencies", out XmlElement preDependenciesNode))
                {
                    foreach (var node in preDependenciesNode.ChildNodes.OfType<XmlElement>())
                    {
                        // Children with other tag names are skipped; id and version come from
                        // attributes, and the selection flag stays at its default of true.
                        if (node.Name == "preDependency")
                        {
                            var reference = new PackageReference(XmlUtils.GetAttributeValue(node, "id"),
                                XmlUtils.GetAttributeValue(node, "version"));
                            PreDependencies.Add(reference);
                        }
                    }
                }

                if (XmlUtils.TryFindElement(metaNode, "loadAssemblies", out XmlElement loadAssembliesNode))
                {
                    foreach (var element in loadAssembliesNode.ChildNodes.OfType<XmlElement>())
                    {
                        if (element.Name == "loadAssembly")
                        {
                            // Only the path attribute of loadAssembly children is kept, and a
                            // repeated path is added as often as it appears.
                            LoadAssemblies.Add(XmlUtils.GetAttributeValue(element, "path"));
                        }
                    }
                }

                if (XmlUtils.TryFindElement(metaNode, "dependencies", out XmlElement dependenciesNode))
                {
                    foreach (var groupNode in dependenciesNode.ChildNodes.OfType<XmlElement>())
                    {
                        // Only groups whose targetFramework starts with this prefix are read,
                        // every matching group contributes, and the children of such a group are
                        // taken whatever their tag name.
                        if (XmlUtils.GetAttributeValue(groupNode, "targetFramework").StartsWith("SnapDevelop"))
                        {
                            foreach (var element in groupNode.ChildNodes.OfType<XmlElement>())
                            {
                                var isSelectedValue = XmlUtils.GetAttributeValue(element, "selected");
                                var isSelected = true;

                                // A missing, blank or unparseable selected attribute leaves the
                                // entry selected; only a value that parses as false, such as
                                // "false" or "False", deselects it.
                                if (!string.IsNullOrWhiteSpace(isSelectedValue) && bool.TryParse(isSelectedValue, out var bSelected))
                                {
                                    isSelected = bSelected;
                                }

                                var reference = new PackageReference(XmlUtils.GetAttributeValue(element, "id"),
                                    XmlUtils.GetAttributeValue(element, "version"), isSelected);
                                IncludePackages.Add(reference);
                            }
                        }
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// Save to file
        /// </summary>
        /// <param name="filename"></param>
        public void Save(string filename)
        {
            // If the root or metadata element is missing, no property is written, but the document
            // is still saved unchanged at the end.
            if (_doc.DocumentElement != null
                && XmlUtils.TryFindElement(_doc.DocumentElement, "metadata", out XmlElement metaNode))
            {
                if (XmlUtils.TryFindElement(metaNode, "id", out XmlElement idNode))
                {
                    // Id cannot change after loading, so this writes back the loaded value; the
                    // string fields below follow the same rule: an existing element is
                    // overwritten, with an empty string for null, while a missing element is
                    // created only for a non-blank value.
                    idNode.InnerText = Id ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(Id))
                {
                    XmlUtils.AddElement(metaNode, "id", Id);
                }

                if (XmlUtils.TryFindElement(metaNode, "title", out XmlElement titleNode))
                {
                    titleNode.InnerText = Title ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(Title))
                {
                    XmlUtils.AddElement(metaNode, "title", Title);
                }

                if (XmlUtils.TryFindElement(metaNode, "version", out XmlElement verNode))
                {
                    verNode.InnerText = Version ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(Version))
                {
                    XmlUtils.AddElement(metaNode, "version", Version);
                }

                if (XmlUtils.TryFindElement(metaNode, "authors", out XmlElement authorsNode))
                {
                    authorsNode.InnerText = Authors ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(Authors))
                {
                    XmlUtils.AddElement(metaNode, "authors", Authors);
                }

                if (XmlUtils.TryFindElement(metaNode, "owners", out XmlElement ownersNode))
                {
                    ownersNode.InnerText = Owners ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(Owners))
                {
                    XmlUtils.AddElement(metaNode, "owners", Owners);
                }

                if (XmlUtils.TryFindElement(metaNode, "company", out XmlElement companyNode))
                {
                    companyNode.InnerText = Company ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(Company))
                {
                    XmlUtils.AddElement(metaNode, "company", Company);
                }

                if (XmlUtils.TryFindElement(metaNode, "projectUrl", out XmlElement projectUrlNode))
                {
                    projectUrlNode.InnerText = ProjectUrl ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(ProjectUrl))
                {
                    XmlUtils.AddElement(metaNode, "projectUrl", ProjectUrl);
                }

                if (XmlUtils.TryFindElement(metaNode, "license", out XmlElement licenseNode))
                {
                    licenseNode.InnerText = License ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(License))
                {
                    XmlUtils.AddElement(metaNode, "license", License);
                }

                if (XmlUtils.TryFindElement(metaNode, "licenseUrl", out XmlElement licenseUrlNode))
                {
                    licenseUrlNode.InnerText = LicenseUrl ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(LicenseUrl))
                {
                    XmlUtils.AddElement(metaNode, "licenseUrl", LicenseUrl);
                }

                if (XmlUtils.TryFindElement(metaNode, "icon", out XmlElement iconNode))
                {
                    iconNode.InnerText = Icon ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(Icon))
                {
                    XmlUtils.AddElement(metaNode, "icon", Icon);
                }

                if (XmlUtils.TryFindElement(metaNode, "description", out XmlElement descriptionNode))
                {
                    descriptionNode.InnerText = Description ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(Description))
                {
                    XmlUtils.AddElement(metaNode, "description", Description);
                }

                if (XmlUtils.TryFindElement(metaNode, "copyright", out XmlElement copyrightNode))
                {
                    copyrightNode.InnerText = Copyright ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(Copyright))
                {
                    XmlUtils.AddElement(metaNode, "copyright", Copyright);
                }

                if (XmlUtils.TryFindElement(metaNode, "tags", out XmlElement tagsNode))
                {
                    tagsNode.InnerText = Tags ?? "";
                }
                else if (!string.IsNullOrWhiteSpace(Tags))
                {
                    XmlUtils.AddElement(metaNode, "tags", Tags);
                }

                if (XmlUtils.TryFindElement(metaNode, "isOfflinePack", out XmlElement offlineNode))
                {
                    // bool.ToString gives "True" or "False", and lowering keeps the XML as
                    // "true"/"false"; a missing element is created only when the flag is true, so
                    // false leaves no new element behind.
                    offlineNode.InnerText = IsOfflinePack.ToString().ToLower();
                }
                else if (IsOfflinePack)
                {
                    XmlUtils.AddElement(metaNode, "isOfflinePack", IsOfflinePack.ToString().ToLower());
                }

                if (XmlUtils.TryFindElement(metaNode, "compatibleVersion", out XmlElement compatibleNode))
                {
                    // A null value falls back to the range "[0.0,)", meaning any version from 0.0
                    // upward in interval notation; an empty string is not null and is written as
                    // is.
                    compatibleNode.InnerText = CompatibleVersion ?? "[0.0,)";
                }
                else if (!string.IsNullOrWhiteSpace(CompatibleVersion))
                {
                    XmlUtils.AddElement(metaNode, "compatibleVersion", CompatibleVersion);
                }

                if (XmlUtils.TryFindElement(metaNode, "requireLicenseAcceptance", out XmlElement requireLicenseAcceptance))
                {
                    // Unlike IsOfflinePack this keeps the capitalized "True"/"False", and Trim has
                    // nothing to remove from those strings.
                    requireLicenseAcceptance.InnerText = RequireLicenseAcceptance.ToString().Trim();
                }
                else
                {
                    // The element is therefore always present after Save, even when the flag is
                    // false and the source had no such element.
                    XmlUtils.AddElement(metaNode, "requireLicenseAcceptance", RequireLicenseAcceptance.ToString().Trim());
                }

                // When XmlUtils.ToPackageTypeString gives a blank string for PackageType, the
                // packageTypes element is left exactly as loaded and the PackageTypes list is not
                // written at all.
                if (!string.IsNullOrWhiteSpace(XmlUtils.ToPackageTypeString(PackageType)))
                {
                    if (XmlUtils.TryFindElement(metaNode, "packageTypes", out XmlElement packageTypesNode))
                    {
                        // XmlElement.RemoveAll drops both the children and the attributes, so the
                        // element is rebuilt purely from PackageTypes; an empty list leaves an
                        // empty packageTypes element.
                        packageTypesNode.RemoveAll();
                    }
                    else
                    {
                        packageTypesNode = XmlUtils.AddElement(metaNode, "packageTypes");
                    }

                    foreach (var type in PackageTypes)
                    {
                        // Entries are written with the tag packageType, while Load accepts any
                        // child tag; the null-conditional skips setting the name if AddElement
                        // returned null.
                        var childNode = XmlUtils.AddElement(packageTypesNode, "packageType");
                        childNode?.SetAttribute("name", type);
                    }
                }

                if (XmlUtils.TryFindElement(metaNode, "md5", out XmlElement md5))
                {
                    // Md5 defaults to "", so an existing element is emptied when no hash was set,
                    // while a missing one is added only for a non-blank hash.
                    md5.InnerText = Md5;
                }
                else if (!string.IsNullOrWhiteSpace(Md5))
                {
                    XmlUtils.AddElement(metaNode, "md5", Md5);
                }

                // The element mirrors the list: rebuilt when the list has entries, removed
                // entirely when it is empty, and created only when there is something to write;
                // only id and version are stored, never IsSelected.
                if (XmlUtils.TryFindElement(metaNode, "preDependencies", out XmlElement preDependenciesNode))
                {
                    if (PreDependencies.Count > 0)
                    {
                        preDependenciesNode.RemoveAll();
                        foreach (var item in PreDependencies)
                        {
                            var node = XmlUtils.AddElement(preDependenciesNode, "preDependency");
                            node.SetAttribute("id", item.Id);
                            node.SetAttribute("version", item.Version);

                            // If AddElement already appended the node, AppendChild only moves it
                            // to the end, so each entry still appears once.
                            preDependenciesNode.AppendChild(node);
                        }
                    }
                    else
                    {
                        metaNode.RemoveChild(preDependenciesNode);
                    }
                }
                else if (PreDependencies.Count > 0)
                {
                    preDependenciesNode = XmlUtils.AddElement(metaNode, "preDependencies");
                    foreach (var item in PreDependencies)
                    {
                        var node = XmlUtils.AddElement(preDependenciesNode, "preDependency");
                        node.SetAttribute("id", item.Id);
                        node.SetAttribute("version", item.Version);

                        preDependenciesNode.AppendChild(node);
                    }
                }

                // Unlike preDependencies, loadAssemblies is always present after Save: it is
                // created when missing, even for an empty list, then cleared and refilled from
                // LoadAssemblies.
                if (!XmlUtils.TryFindElement(metaNode, "loadAssemblies", out XmlElement loadAssembliesNode))
                {
                    loadAssembliesNode = XmlUtils.AddElement(metaNode, "loadAssemblies");
                }

                loadAssembliesNode.RemoveAll();
                foreach (var element in LoadAssemblies)
                {
                    var node = XmlUtils.AddElement(loadAssembliesNode, "loadAssembly");
                    node.SetAttribute("path", element);

                    loadAssembliesNode.AppendChild(node);
                }

                // Included packages are written only for these three types; for any other
                // PackageType, or when IncludePackages is empty, the dependencies element is left
                // as loaded.
                if (PackageType == SdxPackageTypes.Workload || PackageType == SdxPackageTypes.Install || PackageType == SdxPackageTypes.Upgrade)
                {
                    if (IncludePackages.Count > 0)
                    {
                        if (!XmlUtils.TryFindElement(metaNode, "dependencies", out XmlElement dependenciesNode))
                        {
                            dependenciesNode = XmlUtils.AddElement(metaNode, "dependencies");
                        }

                        // GetElementsByTagName searches all descendants rather than only direct
                        // children, and the loop below reuses the first group whose
                        // targetFramework has the prefix.
                        var groupList = dependenciesNode.GetElementsByTagName("group");

                        XmlElement targetFrameworkNode = null;
                        foreach (XmlElement groupNode in groupList)
                        {
                            if (XmlUtils.GetAttributeValue(groupNode, "targetFramework").StartsWith("SnapDevelop"))
                            {
                                targetFrameworkNode = groupNode;
                                break;
                            }
                        }

                        if (targetFrameworkNode == null)
                        {
                            targetFrameworkNode = XmlUtils.AddElement(dependenciesNode, "group");
                            // A new group's target framework is the prefix with Version appended
                            // directly, with no separator between them.
                            targetFrameworkNode.SetAttribute("targetFramework", "SnapDevelop" + Version);
                        }

                        // IncludePackages already holds the loaded entries, so they are written anew
                        targetFrameworkNode.IsEmpty = true;

                        foreach (var item in IncludePackages)
                        {
                            var node = XmlUtils.AddElement(targetFrameworkNode, "dependency");
                            node.SetAttribute("id", item.Id);
                            node.SetAttribute("version", item.Version);

                            // The selected attribute is written only for deselected entries,
                            // matching Load's default of true when it is absent.
                            if (!item.IsSelected)
                            {
                                node.SetAttribute("selected", "false");
                            }
                        }
                    }
                }
            }

            // Writes to filename whether or not a metadata element was found; XmlDocument.Save
            // overwrites an existing file.
            _doc.Save(filename);
        }
    }
}
