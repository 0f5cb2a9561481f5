/*
 * Drives update checks across a fixed set of version probes and collects the results for many
 * products. MoveToNextDevice walks the slots in m_Devices. LoadChecks then builds a ProductCheck
 * for each Product element, using the device in the current slot, and keeps it in m_Products. The
 * Get methods flatten those products and AllChecksSucceeded summarises them. ResetChecks drops the
 * loaded products between rounds, and DisposeDevices releases the license-manager probes at the
 * end.
 */
using System;
using System.Collections.Generic;

public class UpdateChecker
{
    private DeviceSlot m_CurrentSlot;
    /// <summary>
    /// Indexed by DeviceSlot, so the size 5 matches the five enum values. The First and End slots
    /// stay null and only mark the ends of the walk.
    /// </summary>
    private IVersionProbe[] m_Devices = new IVersionProbe[5];
    private string m_ProductPath = "updates_check/Product";
    private List<ProductCheck> m_Products = new List<ProductCheck>();

    public UpdateChecker()
    {
        this.m_Devices[(int)DeviceSlot.First] = null;
        this.m_Devices[(int)DeviceSlot.Receiver] = new LicenseManager2(CommandLineArguments.ConfigFilename(), CommandLineArguments.LocalUpdatesFilename(), "Receiver");
        this.m_Devices[(int)DeviceSlot.Standard] = new LicenseManager2(CommandLineArguments.ConfigFilename(), CommandLineArguments.LocalUpdatesFilename(), "Standard");
        this.m_Devices[(int)DeviceSlot.Tray] = new TabletDetector();
        this.m_Devices[(int)DeviceSlot.End] = null;
    }

    private enum DeviceSlot
    {
        First = 0,
        Receiver = 1,
        Standard = 2,
        Tray = 3,
        End = 4
    }

    public IVersionProbe CurrentDevice
    {
        get
        {
            return this.m_Devices[(int)this.m_CurrentSlot];
        }
    }

    /// <summary>
    /// Advances to the next usable device and returns true, or wraps back to First and returns
    /// false once End is reached. Starting at First, Receiver is taken only if its license manager
    /// found components, otherwise Standard is tried, and Tray is always taken. The call after Tray
    /// reaches End, resets to First and returns false, so a caller can loop until false to visit
    /// each usable device once.
    /// </summary>
    public bool MoveToNextDevice()
    {
        // License keys are deleted from every LicenseManager2 slot only at the start of a walk.
        // Enum.GetValues lists the slots in numeric order.
        if (this.m_CurrentSlot == DeviceSlot.First)
        {
            DeviceSlot[] slots = (DeviceSlot[])System.Enum.GetValues(typeof(DeviceSlot));
            for (int i = 0; i < slots.Length; ++i)
            {
                DeviceSlot slot = slots[i];
                if (this.m_Devices[(int)slot] is LicenseManager2)
                {
                    ((LicenseManager2)this.m_Devices[(int)slot]).DeleteLicenseKey();
                }
            }
        }

        while (this.m_CurrentSlot != DeviceSlot.End)
        {
            ++this.m_CurrentSlot;

            if (this.CurrentDevice is LicenseManager2)
            {
                if (((LicenseManager2)this.CurrentDevice).ComponentsFound == true)
                {
                    return true;
                }
            }

            if (this.CurrentDevice is TabletDetector)
            {
                return true;
            }
        }

        // Always true here, since the loop only exits at End. Resetting lets the next call start a
        // fresh walk.
        if (this.m_CurrentSlot == DeviceSlot.End)
        {
            this.m_CurrentSlot = DeviceSlot.First;
        }

        return false;
    }

    public List<UpdateItem> GetEntitledInstalls()
    {
        // Return a list of Latest entitled.
        List<UpdateItem> latestEntitledProducts = new List<UpdateItem> { };
        
        foreach (ProductCheck product in this.m_Products)
        {
            foreach (UpdateItem productVersion in product.EntitledInstalls)
            {
                latestEntitledProducts.Add(productVersion);
            }
        }
        
        return latestEntitledProducts;
    }

    public List<UpdateItem> GetServerInstalls()
    {
        // Return a list of Latest Server
        List<UpdateItem> latestServerProducts = new List<UpdateItem> { };

        foreach (ProductCheck product in this.m_Products)
        {
            foreach (UpdateItem productVersion in product.ServerInstalls)
            {
                latestServerProducts.Add(productVersion);
            }
        }

        return latestServerProducts;
    }

    public void ResetChecks()
    {
        foreach (ProductCheck product in this.m_Products)
        {
            product.ClearInstalls();
        }

        this.m_Products.Clear();
    }

    public void DisposeDevices()
    {
        DeviceSlot[] slots = (DeviceSlot[])System.Enum.GetValues(typeof(DeviceSlot));
        for (int i = 0; i < slots.Length; i++)
        {
            DeviceSlot slot = slots[i];

            // Only LicenseManager2 probes are disposed; the TabletDetector in the Tray slot is
            // left alone.
            if (this.m_Devices[(int)slot] is LicenseManager2)
            {
                ((LicenseManager2)this.m_Devices[(int)slot]).Dispose();
            }
        }
    }

    /// <summary>
    /// With no products loaded this returns true; otherwise every product must report IsUpToDate.
    /// </summary>
    public bool AllChecksSucceeded()
    {
        bool allSucceeded = true;

        foreach (ProductCheck product in this.m_Products)
        {
            // Once a product fails, && skips IsUpToDate for the remaining products.
            allSucceeded = allSucceeded && product.IsUpToDate();
        }

        return allSucceeded;
    }

    public void LoadChecks(System.Xml.XmlDocument xmlDoc)
    {
        System.Xml.XmlNodeList xmlProductNodeList = xmlDoc.SelectNodes(this.m_ProductPath);
        if (xmlProductNodeList == null)
        {
            FileLogger.Write(FileLogger.LogType.ERROR, string.Format("{0} node is missing.", this.m_ProductPath));
            return;
        }

        if (xmlProductNodeList.Count > 0)
        {
            foreach (System.Xml.XmlNode xmlProductNode in xmlProductNodeList)
            {
                // Each product is checked against whichever device the current slot holds, so
                // MoveToNextDevice decides which probe answers its target versions.
                ProductCheck newProduct = new ProductCheck(this.CurrentDevice);

                newProduct.LoadResponse(xmlProductNode);

                this.m_Products.Add(newProduct);
            }
        }
    }

    public List<PackageInfo> GetEntitledPackages()
    {
        List<PackageInfo> latestEntitled = new List<PackageInfo>();

        foreach (ProductCheck product in this.m_Products)
        {
            latestEntitled.Add(product.EntitledPackage);
        }

        return latestEntitled;
    }

    public List<PackageInfo> GetServerPackages()
    {
        List<PackageInfo> latestOnServer = new List<PackageInfo>();

        foreach (ProductCheck product in this.m_Products)
        {
            latestOnServer.Add(product.ServerPackage);
        }

        return latestOnServer;
    }
}
