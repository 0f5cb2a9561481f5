/*
 * Static helpers for the licensing and update code: a display date format, the current UTC time, a
 * per-application folder under local app data, product-guid checks on the loaded license XML, a
 * cached application version, and a version comparison that treats missing build and revision
 * parts as zero. HasValidLicense uses IsValidProduct and IsSpecialProduct to sort each license
 * guid.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;

internal class LicenseHelper
{
    public static string DisplayDateFormat
    {
        get { return "yyyy MMM dd, HH:mm"; }
    }

    public static DateTime CurrentTime
    {
        get { return DateTime.UtcNow; }
    }

    public static string GetLocalAppDataPath()
    {
        // The folder name comes from UpdateInstaller.InstallerApplicationName, so that setting
        // must be in place first. The returned path ends with a backslash, so callers can append a
        // file name.
        string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + UpdateInstaller.InstallerApplicationName + "\\";
        // CreateDirectory does nothing when the folder already exists, so repeated calls are
        // harmless.
        Directory.CreateDirectory(path);
        return path;
    }

    public static bool IsValidProduct(string guid)
    {
        if (guid == "488f237b-2cd5-451e-ab11-2db0a468645a" || guid == "c447b6b8-9c55-4bed-8f39-7c65f69d3c48" || guid == "4958542f-09fc-41b1-ab80-26a4cd478029")
        {
            return true;
        }
        return false;
    }

    public static bool IsSpecialProduct(string guid)
    {
        if (guid == "2905c694-2c29-4d69-ba61-834092b23982")
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks the product guids of the license.
    /// </summary>
    /// <returns>False if the first recognized guid is the special product or if reading the license fails, otherwise true.</returns>
    public static bool HasValidLicense()
    {
        bool isLicenseValid = true;
        try
        {
            XmlNodeList productGuidList = LicenseManager.LoadLicenseXml().SelectNodes("/license/product/guid");
            if (productGuidList != null)
            {
                // The first guid that matches either list decides the result. Guids that match
                // neither list are skipped, so a license with no matching guid, or with no guid
                // nodes, stays valid.
                foreach (XmlNode node in productGuidList)
                {
                    if (IsValidProduct(node.InnerText))
                    {
                        isLicenseValid = true;
                        break;
                    }
                    if (IsSpecialProduct(node.InnerText))
                    {
                        isLicenseValid = false;
                        break;
                    }
                }
            }
            return isLicenseValid;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static Version ApplicationVersion
    {
        get
        {
            // The version is parsed from Application.ProductVersion on the first read and reused
            // on later reads.
            if (null == (applicationVersion))
            {
                applicationVersion = new Version(Application.ProductVersion);
            }
            return applicationVersion;
        }
    }

    static Version applicationVersion;

    internal static int CompareVersions(Version a, Version b)
    {
        // This is to allow comparison of versions formatted like: Major.Minor.Build.Revision because some programs uses this kind.
        Version a_v = new Version(a.Major, a.Minor, (a.Build < 0) ? 0 : a.Build, (a.Revision < 0) ? 0 : a.Revision);
        Version b_v = new Version(b.Major, b.Minor, (b.Build < 0) ? 0 : b.Build, (b.Revision < 0) ? 0 : b.Revision);
        return a_v.CompareTo(b_v);
    }

}
