/*
 * Keeps a Windows unattend answer file in memory as an XmlDocument and maps each setting the
 * SysprepBase properties expose onto one element path inside it. Private accessor properties find
 * the settings pass and component elements by XPath, or create them if they are missing, and every
 * public getter and setter goes through them. As a result, even reading a property can add empty
 * elements that Save will later write. The xml and nsmgr fields are shared by all members and are
 * replaced together by Reset and Load. The constructor calls Reset, so a document is always
 * present, and setters report changes through NotifyPropertyChanged(null).
 */
using System;
using System.Xml;
using System.Linq;
using System.Globalization;
using System.IO;
using CyviNo.Enumerations;

namespace CALVENIX.Sysprep
{
    /// <summary>
    /// Settings live in two passes. ComputerName, the owner fields, TimeZone and CopyProfile go in
    /// the specialize pass, while accounts, AutoLogon, OOBE and locale go in oobeSystem. Workgroup
    /// and domain join use the specialize UnattendedJoin component.
    /// </summary>
    public class SysprepXML : SysprepBase
    {
        /// <summary>
        /// Replaced as a whole by Reset and Load, so XmlNode references held across those calls
        /// point into a document that is no longer used.
        /// </summary>
        private XmlDocument xml = null;
        /// <summary>
        /// Binds the prefix "ns" to the unattend namespace. Every XPath here needs it, because the
        /// elements sit in a default namespace and an unprefixed XPath name matches only elements
        /// with no namespace. It is rebuilt for each new document, since it is tied to that
        /// document's NameTable.
        /// </summary>
        private XmlNamespaceManager nsmgr;

        /// <summary>
        /// Unlike the other accessors, this one never creates anything. It returns null when the
        /// root element is not unattend in the unattend namespace, and Load relies on that to
        /// reject a file.
        /// </summary>
        private XmlNode UnattendNode
        {
            get
            {
                if (xml == null)
                    return null;

                return xml.SelectSingleNode("ns:unattend", nsmgr);
            }
        }

        /// <summary>
        /// A find-or-create accessor, so reading it can add an empty settings element with
        /// pass="specialize". New elements take DocumentElement's namespace URI so that later "ns:"
        /// queries can match them.
        /// </summary>
        private XmlNode SettingsSpecializeNode
        {
            get
            {
                if (xml == null)
                    return null;

                // Requires the root to be unattend. Load resets the document when it is not, so
                // this does not run against a foreign root.
                XmlNode node = UnattendNode.SelectSingleNode("ns:settings[@pass='specialize']", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("settings", xml.DocumentElement.NamespaceURI);
                    AppendAttribute(node, "pass", "specialize");

                    UnattendNode.AppendChild(node);
                }

                return node;
            }
        }

        /// <summary>
        /// Matches only on the name attribute, so an existing component is reused whatever its
        /// other attributes say. The component is appended under SettingsSpecializeNode, which is
        /// read twice here; after the first read it returns the same element.
        /// </summary>
        private XmlNode SettingsSpecializeComponentMicrosoftWindowsShellSetupNode
        {
            get
            {
                if (xml == null)
                    return null;

                XmlNode node = SettingsSpecializeNode.SelectSingleNode("ns:component[@name='Microsoft-Windows-Shell-Setup']", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("component", xml.DocumentElement.NamespaceURI);

                    AppendAttribute(node, "name", "Microsoft-Windows-Shell-Setup");
                    AppendAttribute(node, "xmlns:wcm", "http://schemas.microsoft.com/WMIConfig/2002/State");
                    // At this point the new node is not yet in the document, so Architecture
                    // reflects the components that already exist. For example, if one existing
                    // component says x86, the new one gets x86 too; with no components at all it
                    // gets amd64.
                    AppendAttribute(node, "processorArchitecture", Architecture == Architectures.AMD64 ? "amd64" : "x86");
                    AppendAttribute(node, "publicKeyToken", "31bf3856ad364e35");
                    AppendAttribute(node, "language", "neutral");
                    AppendAttribute(node, "versionScope", "nonSxS");

                    SettingsSpecializeNode.AppendChild(node);
                }

                return node;
            }
        }

        private XmlNode SettingsSpecializeComponentMicrosoftWindowsDeploymentNode
        {
            get
            {
                if (xml == null)
                    return null;

                XmlNode node = SettingsSpecializeNode.SelectSingleNode("ns:component[@name='Microsoft-Windows-Deployment']", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("component", xml.DocumentElement.NamespaceURI);

                    AppendAttribute(node, "name", "Microsoft-Windows-Deployment");
                    AppendAttribute(node, "xmlns:wcm", "http://schemas.microsoft.com/WMIConfig/2002/State");
                    AppendAttribute(node, "processorArchitecture", Architecture == Architectures.AMD64 ? "amd64" : "x86");
                    AppendAttribute(node, "publicKeyToken", "31bf3856ad364e35");
                    AppendAttribute(node, "language", "neutral");
                    AppendAttribute(node, "versionScope", "nonSxS");

                    SettingsSpecializeNode.AppendChild(node);
                }

                return node;
            }
        }

        /// <summary>
        /// The JoinWorkgroup and JoinDomain setters remove this whole component when set to false.
        /// The next read of this accessor then recreates it empty, with fresh identity attributes.
        /// </summary>
        private XmlNode SettingsSpecializeComponentMicrosoftUnattendedJoinNode
        {
            get
            {
                if (xml == null)
                    return null;

                XmlNode node = SettingsSpecializeNode.SelectSingleNode("ns:component[@name='Microsoft-Windows-UnattendedJoin']", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("component", xml.DocumentElement.NamespaceURI);

                    AppendAttribute(node, "name", "Microsoft-Windows-UnattendedJoin");
                    AppendAttribute(node, "xmlns:wcm", "http://schemas.microsoft.com/WMIConfig/2002/State");
                    AppendAttribute(node, "processorArchitecture", Architecture == Architectures.AMD64 ? "amd64" : "x86");
                    AppendAttribute(node, "publicKeyToken", "31bf3856ad364e35");
                    AppendAttribute(node, "language", "neutral");
                    AppendAttribute(node, "versionScope", "nonSxS");

                    SettingsSpecializeNode.AppendChild(node);
                }

                return node;
            }
        }

        /// <summary>
        /// Same find-or-create pattern as the specialize pass, but for pass="oobeSystem".
        /// </summary>
        private XmlNode SettingsOobeSystemNode
        {
            get
            {
                if (xml == null)
                    return null;

                XmlNode node = UnattendNode.SelectSingleNode("ns:settings[@pass='oobeSystem']", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("settings", xml.DocumentElement.NamespaceURI);

                    AppendAttribute(node, "pass", "oobeSystem");

                    UnattendNode.AppendChild(node);
                }

                return node;
            }
        }

        /// <summary>
        /// This is a different element from the specialize-pass component of the same name, because
        /// it is looked up under the oobeSystem settings element.
        /// </summary>
        private XmlNode SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode
        {
            get
            {
                if (xml == null)
                    return null;

                XmlNode node = SettingsOobeSystemNode.SelectSingleNode("ns:component[@name='Microsoft-Windows-Shell-Setup']", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("component", xml.DocumentElement.NamespaceURI);

                    AppendAttribute(node, "name", "Microsoft-Windows-Shell-Setup");
                    AppendAttribute(node, "xmlns:wcm", "http://schemas.microsoft.com/WMIConfig/2002/State");
                    AppendAttribute(node, "processorArchitecture", this.Architecture == Architectures.AMD64 ? "amd64" : "x86");
                    AppendAttribute(node, "publicKeyToken", "31bf3856ad364e35");
                    AppendAttribute(node, "language", "neutral");
                    AppendAttribute(node, "versionScope", "nonSxS");

                    SettingsOobeSystemNode.AppendChild(node);
                }

                return node;
            }
        }

        /// <summary>
        /// Only SetLocale uses this accessor, to write the four locale elements.
        /// </summary>
        private XmlNode SettingsOobeComponentMicrosoftWindowsInternationalCore
        {
            get
            {
                if (xml == null)
                    return null;

                XmlNode node = SettingsOobeSystemNode.SelectSingleNode("ns:component[@name='Microsoft-Windows-International-Core']", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("component", xml.DocumentElement.NamespaceURI);
                    AppendAttribute(node, "name", "Microsoft-Windows-International-Core");
                    AppendAttribute(node, "xmlns:wcm", "http://schemas.microsoft.com/WMIConfig/2002/State");
                    AppendAttribute(node, "processorArchitecture", Architecture == Architectures.AMD64 ? "amd64" : "x86");
                    AppendAttribute(node, "publicKeyToken", "31bf3856ad364e35");
                    AppendAttribute(node, "language", "neutral");
                    AppendAttribute(node, "versionScope", "nonSxS");
                    
                    SettingsOobeSystemNode.AppendChild(node);
                }

                return node;
            }
        }



        /// <summary>
        /// The XPath returns elements, so the inner loop picks out the attribute itself.
        /// </summary>
        public override Architectures Architecture
        {
            get
            {
                // The last matching element in document order wins, and amd64 is the default when
                // none exists. Any text other than exactly "amd64" maps to X86, so "AMD64" also
                // reads as X86.
                string arch = "amd64";
                foreach (XmlNode node in this.xml.SelectNodes("//*[@processorArchitecture]"))
                    foreach (XmlAttribute attr in node.Attributes)
                        if (attr.Name.Equals("processorArchitecture"))
                            arch = attr.InnerText;

                if (!arch.Equals("amd64"))
                    return Architectures.X86;

                return Architectures.AMD64;
            }
            set
            {
                // Rewrites every processorArchitecture attribute so all components agree. If the
                // document has none, nothing changes and the getter still reports AMD64.
                foreach (XmlNode node in this.xml.SelectNodes("//*[@processorArchitecture]"))
                    foreach (XmlAttribute attr in node.Attributes)
                        if (attr.Name.Equals("processorArchitecture"))
                            attr.InnerText = value == Architectures.AMD64 ? "amd64" : "x86";

                NotifyPropertyChanged(null);
            }
        }

        public override String ComputerName
        {
            get
            {
                // Goes through the specialize Shell-Setup accessor, so even a read adds that
                // component when it is absent.
                XmlNode node = SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:ComputerName", nsmgr);

                if (node != null && node.InnerText != null)
                    return node.InnerText;

                return String.Empty;
            }
            set
            {
                XmlNode node = SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:ComputerName", nsmgr);

                if (node == null)
                {
                    // The ComputerName element is appended only when missing; otherwise its text
                    // is overwritten in place.
                    node = xml.CreateElement("ComputerName", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.AppendChild(node);
                }
                node.InnerText = value;
                NotifyPropertyChanged(null);
            }
        }

        public override String AdministratorPassword
        {
            get
            {
                XmlNode node = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:UserAccounts/ns:AdministratorPassword/ns:Value", nsmgr);

                // A missing Value element reads as an empty password.
                if (node == null)
                    return String.Empty;

                return node.InnerText;
            }
            set
            {
                // A null value throws here, so callers must pass a string. A blank or
                // whitespace-only value removes the entire UserAccounts element, along with
                // anything else inside it, and sends no change notification. Any other value is
                // stored untrimmed, so " pw " is written with its spaces.
                if (value.Trim() == String.Empty)
                {
                    XmlNode node = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:UserAccounts", nsmgr);

                    if (node != null)
                        SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.RemoveChild(node);
                    return;
                }

                // Builds UserAccounts/AdministratorPassword step by step, reusing each level that
                // already exists.
                XmlNode root = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:UserAccounts", nsmgr);

                if (root == null)
                {
                    root = xml.CreateElement("UserAccounts", xml.DocumentElement.NamespaceURI);

                    SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.AppendChild(root);
                }

                XmlNode passwordNode = root.SelectSingleNode("ns:AdministratorPassword", nsmgr);

                if (passwordNode == null)
                {
                    passwordNode = xml.CreateElement("AdministratorPassword", xml.DocumentElement.NamespaceURI);

                    root.AppendChild(passwordNode);
                }

                XmlNode valueNode = passwordNode.SelectSingleNode("ns:Value", nsmgr);

                if (valueNode == null)
                {
                    valueNode = xml.CreateElement("Value", xml.DocumentElement.NamespaceURI);

                    passwordNode.AppendChild(valueNode);
                }

                // PlainText is a sibling of Value under AdministratorPassword, not a child of
                // Value.
                XmlNode plainTextNode = passwordNode.SelectSingleNode("ns:PlainText", nsmgr);

                if (plainTextNode == null)
                {
                    plainTextNode = xml.CreateElement("PlainText", xml.DocumentElement.NamespaceURI);

                    passwordNode.AppendChild(plainTextNode);
                }

                valueNode.InnerText = value;
                // Always written as "true", so a loaded file's PlainText of "false" is overwritten
                // on every set.
                plainTextNode.InnerText = "true";

                NotifyPropertyChanged(null);
            }
        }

        public override String RegisteredOwner
        {
            get
            {
                // A missing element reads as an empty string; the getter never returns null.
                XmlNode node = SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:RegisteredOwner", nsmgr);

                if (node == null)
                    return String.Empty;

                return node.InnerText;
            }
            set
            {
                // Same find-or-create pattern as ComputerName, in the specialize Shell-Setup
                // component.
                XmlNode node = SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:RegisteredOwner", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("RegisteredOwner", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.AppendChild(node);
                }

                node.InnerText = value;

                NotifyPropertyChanged(null);
            }
        }

        public override String RegisteredOrganization
        {
            get
            {
                // Reads RegisteredOrganization with the same empty-string default as
                // RegisteredOwner.
                XmlNode node = SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:RegisteredOrganization", nsmgr);

                if (node == null)
                    return String.Empty;

                return node.InnerText;
            }
            set
            {
                XmlNode node = SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:RegisteredOrganization", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("RegisteredOrganization", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.AppendChild(node);
                }

                node.InnerText = value;

                NotifyPropertyChanged(null);
            }
        }

        public override String ProductKey
        {
            get { return null; }
            set
            {
            }
        }

        public override String ProductKey1 { get { return null; } set { } }
        public override String ProductKey2 { get { return null; } set { } }
        public override String ProductKey3 { get { return null; } set { } }
        public override String ProductKey4 { get { return null; } set { } }
        public override String ProductKey5 { get { return null; } set { } }

        public override NetworkLocations NetworkLocation
        {
            get
            {
                // A missing element reads as Work. Text is compared case-sensitively with the enum
                // member names, so "work" or any unknown text reads as Other.
                XmlNode node = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:OOBE/ns:NetworkLocation", nsmgr);

                NetworkLocations loc = NetworkLocations.Work;

                if (node != null)
                {
                    if (node.InnerText == NetworkLocations.Work.ToString())
                        loc = NetworkLocations.Work;
                    else if (node.InnerText == NetworkLocations.Home.ToString())
                        loc = NetworkLocations.Home;
                    else
                        loc = NetworkLocations.Other;
                }

                return loc;
            }
            set
            {
                // Reuses an existing OOBE element, which ProtectYourPC, BuildOOBENode and
                // SkipMachineOOBE share.
                XmlNode root = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:OOBE", nsmgr);

                if (root == null)
                {
                    root = xml.CreateElement("OOBE");

                    SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.AppendChild(root);
                }

                XmlNode node = root.SelectSingleNode("ns:NetworkLocation", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("NetworkLocation", xml.DocumentElement.NamespaceURI);

                    root.AppendChild(node);
                }

                // Writes the enum member name, which the getter's ToString comparison reads back.
                node.InnerText = value.ToString();

                NotifyPropertyChanged(null);
            }
        }

        public override Boolean AutoLogon
        {
            get
            {
                // Only the exact text "true" counts as enabled, so "True" or "1" reads as false.
                XmlNode node = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:AutoLogon/ns:Enabled", nsmgr);

                if (node == null)
                    return false;

                if (node.InnerText.Equals("true"))
                    return true;

                return false;
            }
            set
            {
                 
                // The AutoLogon and Enabled elements are found or created before the branch. When
                // value is false, they are then removed together with the rest of AutoLogon.
                XmlNode parent = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:AutoLogon", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("AutoLogon", xml.DocumentElement.NamespaceURI);

                    SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.AppendChild(parent);
                }

                XmlNode node = parent.SelectSingleNode("ns:Enabled", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("Enabled", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(node);
                }

                // Turning AutoLogon off and on again leaves only Enabled, so the username and
                // password must be set again afterwards.
                if (value)
                    node.InnerText = "true";
                else
                    // No changes possible as all children will be removed
                    parent.ParentNode.RemoveChild(parent);

                NotifyPropertyChanged(null);
            }
        }

        public override String AutoLogonUserName
        {
            get
            {
                XmlNode node = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:AutoLogon/ns:Username", nsmgr);

                if (node == null)
                    return String.Empty;

                return node.InnerText;
            }
            set
            {
                // Writes are silently dropped while AutoLogon reads false, so AutoLogon must be
                // set to true first. Setting the username before enabling it loses the value
                // without any error.
                if (!this.AutoLogon)
                    return;
                
                XmlNode parent = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:AutoLogon", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("AutoLogon", xml.DocumentElement.NamespaceURI);

                    SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.AppendChild(parent);
                }

                // Username sits directly under AutoLogon, beside Enabled and Password.
                XmlNode node = parent.SelectSingleNode("ns:Username", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("Username", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(node);
                }

                node.InnerText = value;

                NotifyPropertyChanged(null);
            }
        }

        public override String AutoLogonUserPassword
        {
            get
            {
                XmlNode node = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:AutoLogon/ns:Password/ns:Value", nsmgr);

                if (node == null)
                    return String.Empty;

                return node.InnerText;
            }
            set
            {
                // Subject to the same AutoLogon-first order as AutoLogonUserName.
                if (!this.AutoLogon)
                    return;
                
                XmlNode parent = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:AutoLogon", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("AutoLogon", xml.DocumentElement.NamespaceURI);

                    SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.AppendChild(parent);
                }

                XmlNode passwordNode = parent.SelectSingleNode("ns:Password", nsmgr);

                if (passwordNode == null)
                {
                    passwordNode = xml.CreateElement("Password", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(passwordNode);
                }

                // Only Password/Value is written. Unlike AdministratorPassword, no PlainText
                // element is added here.
                XmlNode node = passwordNode.SelectSingleNode("ns:Value", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("Value", xml.DocumentElement.NamespaceURI);

                    passwordNode.AppendChild(node);
                }

                node.InnerText = value;

                NotifyPropertyChanged(null);
            }
        }

        public override Boolean JoinWorkgroup
        {
            get
            {
                // Tests whether the element exists, not its text, so an empty JoinWorkgroup
                // element still reads as true.
                XmlNode node = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification/ns:JoinWorkgroup", nsmgr);

                if (node == null)
                    return false;
                return true;
            }
            set
            {
                XmlNode parent = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("Identification", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftUnattendedJoinNode.AppendChild(parent);
                }

                XmlNode node = parent.SelectSingleNode("ns:JoinWorkgroup", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("JoinWorkgroup", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(node);
                }

                // Setting true clears the text, which wipes any workgroup name already stored, so
                // WorkgroupName must be set after this. It also removes JoinDomain and
                // Credentials, because an identification holds one or the other.
                if (value)
                {
                    node.InnerText = String.Empty;

                    XmlNode joinDomainNode = parent.SelectSingleNode("ns:JoinDomain", nsmgr);

                    if (joinDomainNode != null)
                        parent.RemoveChild(joinDomainNode);

                    XmlNode credentialsNode = parent.SelectSingleNode("ns:Credentials", nsmgr);

                    if (credentialsNode != null)
                        parent.RemoveChild(credentialsNode);
                }
                else
                    SettingsSpecializeNode.RemoveChild(SettingsSpecializeComponentMicrosoftUnattendedJoinNode);

                NotifyPropertyChanged(null);
            }
        }

        public override String WorkgroupName
        {
            get
            {
                // The workgroup name is stored as the text of JoinWorkgroup itself, with no
                // separate element.
                XmlNode node = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification/ns:JoinWorkgroup", nsmgr);

                if (node == null)
                    return String.Empty;

                return node.InnerText;
            }
            set
            {
                XmlNode parent = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("Identification", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftUnattendedJoinNode.AppendChild(parent);
                }

                // Creating JoinWorkgroup here makes JoinWorkgroup read true, but nothing removes
                // an existing JoinDomain. That removal happens only through the JoinWorkgroup
                // setter.
                XmlNode node = parent.SelectSingleNode("ns:JoinWorkgroup", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("JoinWorkgroup", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(node);
                }
                node.InnerText = value;

                NotifyPropertyChanged(null);
            }
        }

        public override Boolean JoinDomain
        {
            get
            {
                // Presence test, like JoinWorkgroup: an empty JoinDomain element reads as true.
                XmlNode node = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification/ns:JoinDomain", nsmgr);

                if (node == null)
                    return false;
                return true;
            }
            set
            {
                XmlNode parent = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("Identification", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftUnattendedJoinNode.AppendChild(parent);
                }

                XmlNode node = parent.SelectSingleNode("ns:JoinDomain", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("JoinDomain", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(node);
                }

                // Clears any stored domain name and removes JoinWorkgroup. Credentials are kept,
                // because a domain join uses them.
                if (value)
                {
                    node.InnerText = String.Empty;

                    XmlNode joinWorkgroupNode = parent.SelectSingleNode("ns:JoinWorkgroup", nsmgr);

                    if (joinWorkgroupNode != null)
                        parent.RemoveChild(joinWorkgroupNode);
                }
                else
                    SettingsSpecializeNode.RemoveChild(SettingsSpecializeComponentMicrosoftUnattendedJoinNode);

                NotifyPropertyChanged(null);
            }
        }

        public override String DomainName
        {
            get
            {
                // The getter reads only JoinDomain, not the Credentials/Domain copy.
                XmlNode node = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification/ns:JoinDomain", nsmgr);

                if (node == null)
                    return String.Empty;

                return node.InnerText;
            }
            set
            {
                XmlNode parent = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("Identification", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftUnattendedJoinNode.AppendChild(parent);
                }

                XmlNode node = parent.SelectSingleNode("ns:JoinDomain", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("JoinDomain", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(node);
                }

                // The same value goes to both JoinDomain and Credentials/Domain, so the
                // credentials domain always follows the joined domain. Setting it also makes
                // JoinDomain read true.
                XmlNode credentialsNode = parent.SelectSingleNode("ns:Credentials", nsmgr);

                if (credentialsNode == null)
                {
                    credentialsNode = xml.CreateElement("Credentials", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(credentialsNode);
                }

                XmlNode domainNode = credentialsNode.SelectSingleNode("ns:Domain", nsmgr);

                if (domainNode == null)
                {
                    domainNode = xml.CreateElement("Domain", xml.DocumentElement.NamespaceURI);

                    credentialsNode.AppendChild(domainNode);
                }
                node.InnerText = value;
                domainNode.InnerText = value;

                NotifyPropertyChanged(null);
            }
        }

        public override String DomainUserName
        {
            get
            {
                XmlNode node = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification/ns:Credentials/ns:Username", nsmgr);

                if (node == null)
                    return String.Empty;

                return node.InnerText;
            }
            set
            {
                // Creates Identification and Credentials but not JoinDomain, so setting a user
                // name alone leaves JoinDomain reading false.
                XmlNode parent = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("Identification", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftUnattendedJoinNode.AppendChild(parent);
                }
                XmlNode credentialsNode = parent.SelectSingleNode("ns:Credentials", nsmgr);

                if (credentialsNode == null)
                {
                    credentialsNode = xml.CreateElement("Credentials", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(credentialsNode);
                }
                XmlNode node = credentialsNode.SelectSingleNode("ns:Username", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("Username", xml.DocumentElement.NamespaceURI);

                    credentialsNode.AppendChild(node);
                }

                node.InnerText = value;

                NotifyPropertyChanged(null);
            }
        }

        public override String DomainUserPassword
        {
            get
            {
                // The password is stored as the direct text of Credentials/Password, with no Value
                // child.
                XmlNode node = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification/ns:Credentials/ns:Password", nsmgr);

                if (node == null)
                    return String.Empty;

                return node.InnerText;
            }
            set
            {
                XmlNode parent = SettingsSpecializeComponentMicrosoftUnattendedJoinNode.SelectSingleNode("ns:Identification", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("Identification", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftUnattendedJoinNode.AppendChild(parent);
                }
                XmlNode credentialsNode = parent.SelectSingleNode("ns:Credentials", nsmgr);

                if (credentialsNode == null)
                {
                    credentialsNode = xml.CreateElement("Credentials", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(credentialsNode);
                }
                XmlNode node = credentialsNode.SelectSingleNode("ns:Password", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("Password", xml.DocumentElement.NamespaceURI);

                    credentialsNode.AppendChild(node);
                }

                node.InnerText = value;

                NotifyPropertyChanged(null);
            }
        }

        public override String TimeZone
        {
            get
            {
                // The document holds a zone's Std name, while the property exposes its Display
                // name. The first zone whose Std matches exactly wins, and an unknown Std reads as
                // an empty string.
                XmlNode node = SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:TimeZone", nsmgr);

                if (node != null)
                    foreach (TimeZoneInfo zone in XMLTimeZones)
                        if (zone.Std.Equals(node.InnerText))
                            return zone.Display;

                return String.Empty;
            }
            set
            {
                XmlNode node = SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:TimeZone", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("TimeZone", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.AppendChild(node);
                }

                // Maps a Display name back to its Std name. When no zone matches, the node keeps
                // its previous text, or stays empty if it was just created. When several match,
                // the last one wins.
                foreach (TimeZoneInfo zone in XMLTimeZones)
                    if (zone.Display.Equals(value))
                        node.InnerText = zone.Std;

                NotifyPropertyChanged(null);
            }
        }

        public override ProtectYourPCTypes ProtectYourPC
        {
            get
            {
                // A missing element reads as INSTALL_ALL, "1" as INSTALL_ALL and "2" as
                // INSTALL_IMPORTANT. Any other text, including "3", reads as ASK_LATER.
                XmlNode node = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:OOBE/ns:ProtectYourPC", nsmgr);

                if (node == null)
                    return ProtectYourPCTypes.INSTALL_ALL;

                if (node.InnerText == "1")
                    return ProtectYourPCTypes.INSTALL_ALL;

                if (node.InnerText == "2")
                    return ProtectYourPCTypes.INSTALL_IMPORTANT;

                return ProtectYourPCTypes.ASK_LATER;
            }
            set
            {
                XmlNode parent = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:OOBE", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("OOBE", xml.DocumentElement.NamespaceURI);

                    SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.AppendChild(parent);
                }

                XmlNode node = parent.SelectSingleNode("ns:ProtectYourPC", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("ProtectYourPC", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(node);
                }

                // Any enum value other than the first two is written as "3", which the getter
                // reads back as ASK_LATER.
                if (value == SysprepBase.ProtectYourPCTypes.INSTALL_ALL)
                    node.InnerText = "1";
                else if (value == SysprepBase.ProtectYourPCTypes.INSTALL_IMPORTANT)
                    node.InnerText = "2";
                else
                    node.InnerText = "3";

                NotifyPropertyChanged(null);
            }
        }

        /// <summary>
        /// Held only in this object. It is never written to the document, is not cleared by Reset
        /// or Load, and raises no notification.
        /// </summary>
        public override bool MaintainDefaultAdministratorProfile
        {
            get;
            set;
        }

        public override Boolean CopyDefaultAdministratorProfile
        {
            get
            {
                // Only the exact text "true" counts, so a missing element or "false" both read as
                // false.
                XmlNode node = SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:CopyProfile", nsmgr);

                if (node == null || !node.InnerText.Equals("true"))
                    return false;

                return true;
            }
            set
            {
                XmlNode node = SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:CopyProfile", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("CopyProfile", xml.DocumentElement.NamespaceURI);

                    SettingsSpecializeComponentMicrosoftWindowsShellSetupNode.AppendChild(node);
                }

                // False is written as an explicit "false" instead of removing the element.
                node.InnerText = value ? "true" : "false";

                NotifyPropertyChanged(null);
            }
        }
        

        
        public override Boolean SkipMachineOOBE
        {
            get
            {
                // Read from the oobeSystem OOBE element, with the same exact "true" rule as
                // CopyProfile.
                XmlNode node = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:OOBE/ns:SkipMachineOOBE", nsmgr);

                if (node == null || !node.InnerText.Equals("true"))
                    return false;

                return true;
            }
            set
            {
                XmlNode parent = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:OOBE", nsmgr);

                if (parent == null)
                {
                    parent = xml.CreateElement("OOBE", xml.DocumentElement.NamespaceURI);

                    SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.AppendChild(parent);
                }

                XmlNode node = parent.SelectSingleNode("ns:SkipMachineOOBE", nsmgr);

                if (node == null)
                {
                    node = xml.CreateElement("SkipMachineOOBE", xml.DocumentElement.NamespaceURI);

                    parent.AppendChild(node);
                }

                // Like CopyProfile, false is stored as the text "false", and the element stays in
                // place.
                node.InnerText = value ? "true" : "false";

                NotifyPropertyChanged(null);
            }
        }

        public SysprepXML()
        {
            // Reset builds the empty document and its defaults, so every property can be used
            // straight after construction.
            Reset();
        }

        /// <summary>
        /// An attribute name with a prefix, such as "xmlns:wcm", is created as a namespace
        /// declaration.
        /// </summary>
        private void AppendAttribute(XmlNode node, String attributeName, String attributeValue)
        {
            // The attribute is created from the same document it is attached to, since
            // XmlAttribute nodes cannot be appended across documents.
            XmlAttribute attr = xml.CreateAttribute(attributeName);
            attr.Value = attributeValue;
            node.Attributes.Append(attr);
        }

        /// <summary>
        /// Adds HideEULAPage and SkipUserOOBE set to "true" only when they are absent. A loaded
        /// file's existing values, such as "false", are left untouched.
        /// </summary>
        private void BuildOOBENode()
        {
            XmlNode parent = SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.SelectSingleNode("ns:OOBE", nsmgr);

            if (parent == null)
            {
                parent = xml.CreateElement("OOBE", xml.DocumentElement.NamespaceURI);

                SettingsOobeSystemComponentMicrosoftWindowsShellSetupNode.AppendChild(parent);
            }

            XmlNode node = parent.SelectSingleNode("ns:HideEULAPage", nsmgr);

            if (node == null)
            {
                node = xml.CreateElement("HideEULAPage", xml.DocumentElement.NamespaceURI);

                node.InnerText = "true";

                parent.AppendChild(node);
            }

            XmlNode skipUserOOBENode = parent.SelectSingleNode("ns:SkipUserOOBE", nsmgr);

            if (skipUserOOBENode == null)
            {
                skipUserOOBENode = xml.CreateElement("SkipUserOOBE", xml.DocumentElement.NamespaceURI);

                skipUserOOBENode.InnerText = "true";

                parent.AppendChild(skipUserOOBENode);
            }
        }

        /// <summary>
        /// Writes the installed UI culture name (for example "en-US") into all four locale elements
        /// every time. A loaded file's locale is therefore replaced by this machine's.
        /// </summary>
        private void SetLocale()
        {
            CultureInfo locale = CultureInfo.InstalledUICulture;

            XmlNode node = SettingsOobeComponentMicrosoftWindowsInternationalCore.SelectSingleNode("ns:InputLocale", nsmgr);

            if (node == null)
            {
                node = xml.CreateElement("InputLocale", xml.DocumentElement.NamespaceURI);

                SettingsOobeComponentMicrosoftWindowsInternationalCore.AppendChild(node);
            }
            node.InnerText = locale.Name;

            XmlNode systemLocaleNode = SettingsOobeComponentMicrosoftWindowsInternationalCore.SelectSingleNode("ns:SystemLocale", nsmgr);

            if (systemLocaleNode == null)
            {
                systemLocaleNode = xml.CreateElement("SystemLocale", xml.DocumentElement.NamespaceURI);

                SettingsOobeComponentMicrosoftWindowsInternationalCore.AppendChild(systemLocaleNode);
            }
            systemLocaleNode.InnerText = locale.Name;

            XmlNode uiLanguageNode = SettingsOobeComponentMicrosoftWindowsInternationalCore.SelectSingleNode("ns:UILanguage", nsmgr);

            if (uiLanguageNode == null)
            {
                uiLanguageNode = xml.CreateElement("UILanguage", xml.DocumentElement.NamespaceURI);

                SettingsOobeComponentMicrosoftWindowsInternationalCore.AppendChild(uiLanguageNode);
            }
            uiLanguageNode.InnerText = locale.Name;

            XmlNode userLocaleNode = SettingsOobeComponentMicrosoftWindowsInternationalCore.SelectSingleNode("ns:UserLocale", nsmgr);

            if (userLocaleNode == null)
            {
                userLocaleNode = xml.CreateElement("UserLocale", xml.DocumentElement.NamespaceURI);

                SettingsOobeComponentMicrosoftWindowsInternationalCore.AppendChild(userLocaleNode);
            }
            userLocaleNode.InnerText = locale.Name;
        }
        
        
        
        

        public override Boolean Reset()
        {
            // Assigned before nsmgr and the root element are built, so the accessors must not run
            // until Reset finishes.
            xml = new XmlDocument();

            // The namespace of the xml file
            nsmgr = new XmlNamespaceManager(xml.NameTable);
            nsmgr.AddNamespace("ns", "urn:schemas-microsoft-com:unattend");

            XmlNode xmlDeclaration = xml.CreateXmlDeclaration("1.0", "utf-8", null);
            xml.AppendChild(xmlDeclaration);

            // The root must be in the unattend namespace. The accessors copy
            // DocumentElement.NamespaceURI into every element they create, which keeps the "ns:"
            // queries matching.
            XmlNode root = xml.CreateElement("unattend", "urn:schemas-microsoft-com:unattend");
            xml.AppendChild(root);

            // Runs only once the root exists, because the ProtectYourPC setter inside it creates
            // the oobeSystem pass under UnattendNode.
            InitializeProperties();

            NotifyPropertyChanged(null);

            // Reset has no failure path of its own and returns true.
            return true;
        }

        /// <summary>
        /// Runs after both Reset and Load, so these defaults are imposed on loaded files too.
        /// </summary>
        public override void InitializeProperties()
        {
            // Set some default values
            this.ProtectYourPC = ProtectYourPCTypes.INSTALL_ALL;

            // Because OOBE already exists from the line above, HideEULAPage and SkipUserOOBE are
            // appended after ProtectYourPC.
            this.BuildOOBENode();
            this.SetLocale();
        }

        public override void SetCurrentTimeZone()
        {
            // Get the current time zone
            String currentTimeZone = GetCurrentSystemTimeZone();

            // Std names are compared case-insensitively. Each match assigns through the TimeZone
            // setter by Display name, so the last matching zone wins, and with no match the
            // TimeZone element is left unchanged.
            foreach (TimeZoneInfo zone in XMLTimeZones)
                if (zone.Std.Equals(currentTimeZone, StringComparison.CurrentCultureIgnoreCase))
                    TimeZone = zone.Display;
        }

        /// <summary>
        /// Replaces the current document with the file at the path. Parse errors from
        /// XmlDocument.Load are not caught here and reach the caller, and the current document
        /// stays as it was. A file whose root is not
        /// unattend in the unattend namespace is thrown away, so the object is left in the freshly
        /// reset state and the result is false.
        /// </summary>
        public override Boolean Load(String path)
        {
            // An empty or null path returns false before the current document is touched.
            if (path == null || path == String.Empty)
                return false;

            XmlDocument document = new XmlDocument();
            document.Load(path);
            // The new document replaces the old one only after parsing succeeds.
            xml = document;

            // The namespace of the xml file
            nsmgr = new XmlNamespaceManager(xml.NameTable);
            // Rebuilt because the namespace manager is bound to the new document's NameTable.
            nsmgr.AddNamespace("ns", "urn:schemas-microsoft-com:unattend");

            // The root element
            if (UnattendNode == null)
            {
                // File with wrong format loaded, reset it
                Reset();
                return false;
            }

            // Also overwrites the loaded ProtectYourPC and locale values and adds the OOBE
            // defaults, so saving straight after loading can differ from the file on disk.
            InitializeProperties();

            return true;
        }

        /// <summary>
        /// Exceptions from XmlDocument.Save reach the caller. A reset document carries the utf-8
        /// declaration made in Reset, and a loaded one keeps its own.
        /// </summary>
        public override Boolean Save(String path)
        {
            if (path == null || path == String.Empty)
                return false;

            xml.Save(path);

            return true;
        }
    }
}
