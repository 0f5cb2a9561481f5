/*
 * Builds one update entry from an install element and a version probe. The entry holds the tray
 * notification text, a priority, the release version from the element, and the installed (target)
 * version the probe reports for the element's first target_version_location. IsApplicable compares
 * the two versions, and CompareTo orders items by priority for sorting.
 */
using System;
using System.Xml;

public class UpdateItem : IComparable
{
    public UpdateItem(System.Xml.XmlNode node, IVersionProbe device)
    {
        this.LoadNode(node, device);
    }

    public string TrayNotification
    {
        get;
        protected set;
    }

    public Version ReleaseVersion
    {
        get;
        protected set;
    }

    public Version TargetVersion
    {
        get;
        protected set;
    }

    public int Priority
    {
        get;
        protected set;
    }

    /// <summary>
    /// True when the installed (target) version is at or above the release, e.g. installed 1.3 with
    /// release 1.2 gives true, and installed 1.2 with release 1.3 gives false.
    /// </summary>
    public bool IsApplicable
    {
        get
        {
            // Version.CompareTo(null) is positive, so a null TargetVersion makes the item not
            // applicable.
            return this.ReleaseVersion.CompareTo(this.TargetVersion) <= 0;
        }
    }

    private void LoadNode(System.Xml.XmlNode node, IVersionProbe device)
    {
        string targetValue = string.Empty;
        string targetType = string.Empty;
        string targetRegistryBasedKey = string.Empty;

        XmlNodeList propertyTargetNodes;

        XmlNode stnNode = node.SelectSingleNode("system_tray_notification");
        
        XmlNode priorityNode = node.SelectSingleNode("system_tray_notification/@priority");
        
        XmlNode versionNode = node.SelectSingleNode("version");
        
        if (stnNode != null)
        {
            this.TrayNotification = stnNode.InnerText;
        }
        else
        {
            this.TrayNotification = string.Empty;

            FileLogger.Write(FileLogger.LogType.ERROR, string.Format("{0} node xml : {1} ", "system_tray_notification tag is missing", node.OuterXml));
        }

        // Default priority when the attribute is absent or is not a valid Int32. For example,
        // "high" or "99999999999" leave 1000, because conversion errors are swallowed.
        this.Priority = 1000;
        if (priorityNode != null)
        {
            try
            {
                this.Priority = Convert.ToInt32(priorityNode.InnerText);
            }
            catch (Exception)
            {
            }
        }

        // With no version node the release is 0.0, so every installed version counts as
        // applicable.
        this.ReleaseVersion = new Version();
        if (versionNode != null)
        {
            // The Version constructor throws on text such as "1" or "abc". The exception escapes
            // this constructor and leaves the owning ProductCheck uninitialised.
            this.ReleaseVersion = new Version(versionNode.InnerText);
        }

        // Only the first target_version_location is read; missing text or attributes reach
        // GetTargetVersion as empty strings.
        propertyTargetNodes = node.SelectNodes("target_version_location");
        if ((propertyTargetNodes != null) && (propertyTargetNodes.Count > 0))
        {
            XmlNode targetNode = propertyTargetNodes[0];

            XmlAttribute targetNodeTypeAttribute = targetNode.Attributes["type"];

            XmlAttribute targetNodeRegistryAttribute = targetNode.Attributes["registry"];

            if (targetNode != null)
            {
                targetValue = targetNode.InnerText;
            }

            if (targetNodeTypeAttribute != null)
            {
                targetType = targetNodeTypeAttribute.InnerText;
            }

            if (targetNodeRegistryAttribute != null)
            {
                targetRegistryBasedKey = targetNodeRegistryAttribute.InnerText;
            }
        }

        // The probe decides the installed version from the type, location and registry strings.
        this.TargetVersion = device.GetTargetVersion(targetType, targetValue, targetRegistryBasedKey);
    }

    public int CompareTo(object o)
    {
        UpdateItem other = o as UpdateItem;

        // Lower Priority sorts first, e.g. 10 before 1000.
        return this.Priority.CompareTo(other.Priority);
    }
}
