/*
 * Checks one product element of an update response against a single device probe. LoadResponse
 * turns each install element under latest_entitled and latest_on_server into an UpdateItem.
 * Applicable items go into one shared list, and the rest go into a per-path list sorted by
 * priority. It then reads each path's package details. IsUpToDate reads those lists and is true
 * only after a successful load that left nothing pending and found at least one applicable
 * install. ClearInstalls empties every list and resets that state.
 */
using System;
using System.Collections.Generic;

public class ProductCheck
{
    private IVersionProbe m_Device;
    public PackageInfo EntitledPackage;
    public PackageInfo ServerPackage;
    private bool m_Initialised;
    private string m_LatestEntitledPath = "latest_entitled/install";
    private string m_LatestOnServerPath = "latest_on_server/install";
    /// <summary>
    /// Keyed by the two install paths, which also serve as the XPath queries in LoadInstalls. The
    /// constructor adds both keys and the public install properties index them directly, so they
    /// must stay present.
    /// </summary>
    private Dictionary<string, List<UpdateItem>> m_LatestRequiredTree = new Dictionary<string, List<UpdateItem>>();
    /// <summary>
    /// Items whose installed version already meets the release, from both paths together.
    /// </summary>
    private List<UpdateItem> m_ApplicableInstalls = new List<UpdateItem>();

    public ProductCheck(IVersionProbe thisDevice)
    {
        this.m_Device = thisDevice;

        this.m_Initialised = false;
        this.m_LatestRequiredTree.Add(this.m_LatestEntitledPath, new List<UpdateItem> { });
        this.m_LatestRequiredTree.Add(this.m_LatestOnServerPath, new List<UpdateItem> { });
    }

    public List<UpdateItem> EntitledInstalls
    {
        get
        {
            return this.m_LatestRequiredTree[this.m_LatestEntitledPath];
        }
    }

    public List<UpdateItem> ServerInstalls
    {
        get
        {
            return this.m_LatestRequiredTree[this.m_LatestOnServerPath];
        }
    }

    public void ClearInstalls()
    {
        // Cleared first so IsUpToDate reports false until a new response is loaded.
        this.m_Initialised = false;

        foreach (string key in this.m_LatestRequiredTree.Keys)
        {
            this.m_LatestRequiredTree[key].Clear();
            this.m_ApplicableInstalls.Clear();
        }
    }

    public void LoadResponse(System.Xml.XmlNode xmlProductNode)
    {
        // An error child aborts before m_Initialised is touched, so earlier loaded lists and flags
        // stay as they were.
        if (xmlProductNode.SelectSingleNode("error") != null)
        {
            throw new Brimeto.IMNotifier.UserInfoException(FileLogger.LogType.ERROR, string.Format("Xml Error returned from updates check {0}", xmlProductNode.OwnerDocument.OuterXml));
        }

        // Reset before loading so that if parsing throws, IsUpToDate returns false rather than
        // reporting a half-filled result.
        this.m_Initialised = false;

        this.LoadInstalls(xmlProductNode);
        this.LoadPackages(xmlProductNode);

        this.m_Initialised = true;
    }

    public bool IsUpToDate()
    {
        if (!this.m_Initialised)
        {
            return false;
        }

        if (this.EntitledInstalls.Count != 0)
        {
            return false;
        }

        if (this.ServerInstalls.Count != 0)
        {
            return false;
        }

        // A product whose response yielded no qualifying installs at all also counts as not up to
        // date.
        return this.m_ApplicableInstalls.Count > 0;
    }

    private void LoadInstalls(System.Xml.XmlNode productNode)
    {
        // Applicable installs of both paths are gathered, so this is cleared once.
        this.m_ApplicableInstalls.Clear();
        foreach (string key in this.m_LatestRequiredTree.Keys)
        {
            this.m_LatestRequiredTree[key].Clear();

            System.Xml.XmlNodeList xmlList = productNode.SelectNodes(key);
            if (xmlList == null)
            {
                FileLogger.Write(FileLogger.LogType.ERROR, string.Format("{0} node is missing.", key));
            }
            else if (xmlList.Count > 0)
            {
                foreach (System.Xml.XmlNode node in xmlList)
                {
                    UpdateItem item = new UpdateItem(node, this.m_Device);

                    // Items without tray notification text are dropped from both lists, so they
                    // never affect IsUpToDate.
                    if (item.TrayNotification.Length != 0)
                    {
                        if (item.IsApplicable)
                        {
                            this.m_ApplicableInstalls.Add(item);
                        }
                        else
                        {
                            this.m_LatestRequiredTree[key].Add(item);
                        }
                    }
                }

                // List.Sort uses UpdateItem.CompareTo, which orders by ascending Priority, e.g. 5
                // before 1000. The sort is not stable, so items with equal priorities may swap.
                this.m_LatestRequiredTree[key].Sort();
            }
        }
    }

    private void LoadPackages(System.Xml.XmlNode productNode)
    {
        // If a package node is absent, ParseNode receives null and leaves the package empty.
        System.Xml.XmlNode packageNode = productNode.SelectSingleNode("latest_entitled/package");
        this.EntitledPackage = new PackageInfo();
        this.EntitledPackage.ParseNode(packageNode);

        packageNode = productNode.SelectSingleNode("latest_on_server/package");
        this.ServerPackage = new PackageInfo();
        this.ServerPackage.ParseNode(packageNode);
    }
}
