using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml;
using System.Security.Cryptography;
using System.IO;
using System.Globalization;
using Microsoft.Win32;


/// <summary>
/// Class that exposes the C++ Licensing DLL to .NET
/// </summary>
public class LicenseManager
{
    #region Exceptions and Error Codes...
    /// <summary>
    /// Enumerated error codes. The values for this enum must be kept in sync with the HRESULTs defined in Errors.h in the licensing DLL.
    /// </summary>
    public enum ErrorCodes
	{
		S_OK			 = 0,
		E_FAIL			 = unchecked((int)0x80004005L),
		E_INVALIDARG             = unchecked((int)0x80070057L),

        // License file errors
        E_LICENSEFILE_NOTFOUND    = unchecked((int)0x80041001L),
		E_LICENSEFILE_INVALID     = unchecked((int)0x80041002L),
		E_LICENSEFILE_INVALIDSIGNATURE	= unchecked((int)0x80041003L),
        E_LICENSEFILE_INVALIDSERIALNUMBER  = unchecked((int)0x80041004L),

        // Internal error codes
        E_LICENSINGDLL_REGISTRYKEYNOTFOUND   = unchecked((int)0x80041005L),
        E_LICENSINGDLL_NOTFOUND   = unchecked((int)0x80041006L),
        E_LICENSINGDLL_INVALID   = unchecked((int)0x80041007L),
    }

    /// <summary>
    /// Entitlement states of an application in the license file.
    /// </summary>
    public enum EntitlementStatus
    {
        Valid              = 0x00040004,
        Demo               = 0x00040001,
        ActivationExpired  = unchecked((int)0x80040201L),
        Expired            = unchecked((int)0x80040204L),
        NotLicensed        = unchecked((int)0x80040208L),
        Unlicensed         = unchecked((int)0x80040210L),
    }

    /// <summary>
    /// Exception class thrown by the LicenseManager when a licensing error occurs. 
    /// </summary>
    public class LicenseException : System.ApplicationException
    {
        public ErrorCodes FailureReason;

        public LicenseException(string message, ErrorCodes failureReason) : base(message) { FailureReason = failureReason; }
    }

    #endregion

    #region Public API...
    
    /// <summary>
    /// Loads the licensing DLL.
    /// Uses the DLL from the path specified in the registry if it is newer than the DLL in the same directory as this assembly,
    /// otherwise the DLL in the same directory as this assembly.
    /// The signature of the DLL is verified before it is loaded.
    /// </summary>
    /// <returns>handle of the loaded licensing DLL</returns>
    private static System.IntPtr LoadLicensingDLL()
    {
        System.Version desktopApplicationManagerAssemblyVersion = new Version("0.0.0.0");
        byte[] fileBytes, fileData;
        byte[] signature = null;

        // Start by trying to load the version of the DLL specified by the registry setting for DAM.
        string installPath = null;
        try
        {
            installPath = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Brimeto Mobile\Activation", "Dll2x", string.Empty) as string;
        }
        catch
        {
            installPath = null;
        }

        if (!string.IsNullOrEmpty(installPath) && System.IO.File.Exists(installPath))
        {
            // We found a path in the registry and the licensing DLL at this path exists.
            FileVersionScanner.GetFileVersion (installPath, ref desktopApplicationManagerAssemblyVersion);
        }
        else
        {
            // Unable to use the licensing DLL from the registry path...
            installPath = null;
        }

        // The licensing DLL in the same directory as this assembly.
        var localPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
        localPath = localPath + "trmlslic2x.dll";
        System.Version localpathVersion = new System.Version("0.0.0.0");

        if (System.IO.File.Exists(localPath))
            FileVersionScanner.GetFileVersion (localPath, ref localpathVersion);
        else
            localPath = null;

        // Is the Licensing DLL from the registry newer than the one in the application's directory?
        string pathToUse;
        if (desktopApplicationManagerAssemblyVersion.CompareTo(localpathVersion) > 0)
            pathToUse = installPath;
        else
            pathToUse = localPath;

        // Licensing DLL could not be found...
        if (!System.IO.File.Exists(pathToUse))
            throw new LicenseException("Licensing DLL was not found.", ErrorCodes.E_LICENSINGDLL_NOTFOUND);

        // load entire file into memory
        fileBytes = ReadFileBytes(pathToUse);

        // verify that file is long enough to support this check
        if (fileBytes.Length < RSA_PUBLIC_KEY_SIZE_BYTES)
            throw new LicenseException("Licensing DLL is invalid - too small.", ErrorCodes.E_LICENSINGDLL_INVALID);

        // split the signed data from the RSA signature at the end of the dll
        fileData = new byte[fileBytes.Length - RSA_PUBLIC_KEY_SIZE_BYTES];
        Array.Copy(fileBytes, 0, fileData, 0, fileData.Length);
        signature = new byte[RSA_PUBLIC_KEY_SIZE_BYTES];
        Array.Copy(fileBytes, fileBytes.Length - RSA_PUBLIC_KEY_SIZE_BYTES, signature, 0, RSA_PUBLIC_KEY_SIZE_BYTES);

        //
        //  Verify
        //
        using (MemoryStream signedStream = new MemoryStream(fileData, 0, fileData.Length, false, true))
        {
            byte[] hash = SHA256.Create().ComputeHash(signedStream.GetBuffer());

            // Create a new RSA provider and import the public key
            RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
            RSA.ImportCspBlob(_publicKeyComponents);

            // Verify the signature with the hash
            if (!RSA.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new LicenseException("Licensing DLL is invalid - invalid signature.", ErrorCodes.E_LICENSINGDLL_INVALID);
        }

        // load library after verification is successful
        IntPtr hLibModule = LoadLibrary(pathToUse);

        if (hLibModule == IntPtr.Zero)
            throw new LicenseException("Error", ErrorCodes.E_LICENSINGDLL_INVALID);
        return hLibModule;
    }
    #endregion

    #region Public Native interface to the DLL...
    //
    // The API from the DLL
    //
    [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
    static extern IntPtr LoadLibraryWin32(string name);
    [DllImport("coredll.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
    static extern IntPtr LoadLibraryCE(string name);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", SetLastError = true)]
    static extern IntPtr GetProcAddressWin32(IntPtr library, string name);
    [DllImport("coredll.dll", EntryPoint = "GetProcAddress", SetLastError = true)]
    static extern IntPtr GetProcAddressCE(IntPtr library, string name);

    [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
    static extern bool FreeLibraryWin32(IntPtr library);
    [DllImport("coredll.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
    static extern bool FreeLibraryCE(IntPtr library);

    // hardcoded length of the RSA signature
    private const int RSA_PUBLIC_KEY_SIZE_BYTES = 256;
    private const string REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Brimeto Mobile\Activation";
    private const string REGISTRY_DLL_VALUE = "Dll2x";

    [DllImport(@"trmlslic2x.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern ErrorCodes GetDefaultLicenseFile (StringBuilder fileName, ref int bufLen);

    [DllImport(@"trmlslic2x.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern ErrorCodes GetSerialNumber (StringBuilder SN, ref int bufLen);

    [DllImport(@"trmlslic2x.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
    private static extern ErrorCodes GetIsBrimetoTablet (ref int typeOfBrimetoTablet);

    //
    // The raw byte stream RSA public key for signature verification of the licensing DLL.
    //
    static byte[] _publicKeyComponents = { 0x00 }; // RSA public key blob placeholder

    private static IntPtr LoadLibrary(string name)
    {
        return LoadLibraryWin32(name);
    }

    private static IntPtr GetProcAddress(IntPtr library, string name)
    {
        return GetProcAddressWin32(library, name);
    }

    private static bool FreeLibrary(IntPtr library)
    {
        return FreeLibraryWin32(library);
    }
    #endregion

    #region Public Methods...
    /// <summary>
    /// Opens and verifies the license file.
    /// </summary>
    /// <returns>the content of the license file (may throw exception)</returns>
    public static string GetLicenseFileContent()
    {
        String licFile = null;
        int fileNameBufferLength = 0;

        // First, load the DLL.
        var hLibModule = LoadLicensingDLL();

        if (hLibModule == IntPtr.Zero)
            throw new LicenseException("Error", ErrorCodes.E_LICENSINGDLL_INVALID);

        LicenseException error = null;

        // Call the GetDefaultLicenseFile export.
        var apiGetLicFilePtr = GetProcAddress(hLibModule, @"GetDefaultLicenseFile");
        if (apiGetLicFilePtr == IntPtr.Zero)
        {
            error = new LicenseException("Error", ErrorCodes.E_LICENSINGDLL_INVALID);
        }
        else
        {
            // Call first with null to determine the buffer length, then call again with a buffer of the proper size.
            var result = GetDefaultLicenseFile(null, ref fileNameBufferLength);

            switch ( result )
            {
                case ErrorCodes.S_OK:
                    StringBuilder strBuff = new StringBuilder(fileNameBufferLength);
                    GetDefaultLicenseFile(strBuff, ref fileNameBufferLength);
                    licFile = strBuff.ToString();
                    break;
                case ErrorCodes.E_LICENSEFILE_NOTFOUND             : error = new LicenseException("The license file was not found.", result); break;
                case ErrorCodes.E_LICENSEFILE_INVALID              : error = new LicenseException("The license file is invalid.", result); break;
                case ErrorCodes.E_LICENSEFILE_INVALIDSIGNATURE     : error = new LicenseException("The license file has an invalid signature.", result); break;
                case ErrorCodes.E_LICENSEFILE_INVALIDSERIALNUMBER  : error = new LicenseException("The license file does not match the serial number for this device.", result); break;
                default: error = new LicenseException("Error", result); break;
            }
        }

        FreeLibrary(hLibModule);

        if (error != null)
            throw error;

        return licFile;
    }

    /// <summary>
    /// Returns an XmlDocument representing the license file.
    /// </summary>
    /// <returns>XML document (may throw exception)</returns>
    public static XmlDocument LoadLicenseXml()
    {
        var result = new XmlDocument();
        result.LoadXml(GetLicenseFileContent());
        return result;
    }

    /// <summary>
    /// Queries the serial number of the device.
    /// </summary>
    /// <returns>serial number of the device (may throw exception)</returns>
    public static String GetSerialNumberText()
    {
        // Load the DLL.
        var hLibModule = LoadLicensingDLL();

        if (hLibModule == IntPtr.Zero)
            throw new LicenseException("Error", ErrorCodes.E_LICENSINGDLL_INVALID);

        // Call the GetSerialNumber export;
        var apiGetSerialPtr = GetProcAddress(hLibModule, @"GetSerialNumber");

        if (apiGetSerialPtr == IntPtr.Zero)
        {
            return null;
        }

        int serialNumberBufferLength = 0;
        var result = GetSerialNumber(null, ref serialNumberBufferLength);

        if (result != ErrorCodes.S_OK)
        {
            FreeLibrary(hLibModule);
            throw new LicenseException("Error", result);
        }

        var strBuff = new StringBuilder(serialNumberBufferLength);
        GetSerialNumber(strBuff, ref serialNumberBufferLength);

        String licFile = strBuff.ToString();

        FreeLibrary(hLibModule);

        return licFile;
    }

    /// <summary>
    /// Queries whether the device is a Brimeto tablet or not. 
    /// </summary>
    /// <param name="typeOfBrimetoTablet">type of Brimeto tablet, see trmlslic2x.dll - enum BrimetoDeviceTypeID</param>
    /// <returns>true if the device is a Brimeto tablet, false otherwise</returns>
    public static Boolean IsBrimetoTablet(out int typeOfBrimetoTablet)
    {
        typeOfBrimetoTablet = 0;

        // Load the DLL.
        var hLibModule = LoadLicensingDLL();

        if (hLibModule == IntPtr.Zero)
            throw new LicenseException("Error", ErrorCodes.E_LICENSINGDLL_INVALID);

        // Call the GetIsBrimetoTablet export;
        var apiGetBrimetoDeviceTypePtr = GetProcAddress(hLibModule, @"GetIsBrimetoTablet");

        if (apiGetBrimetoDeviceTypePtr == IntPtr.Zero)
        {
            return false;
        }

        var result = GetIsBrimetoTablet(ref typeOfBrimetoTablet);

        FreeLibrary(hLibModule);

        if (result != ErrorCodes.S_OK)
            throw new LicenseException("Error", result);

        return typeOfBrimetoTablet != 0;
    }

    /// <summary>
    /// Queries the license file for license information about the given app.
    /// </summary>
    /// <param name="myAppGuid">app to query the licence for</param>
    /// <returns></returns>
    public static EntitlementStatus GetEntitlementStatus(Guid myAppGuid)
    {
        string sIgnore = "";
        return GetEntitlementStatusWithData(myAppGuid, out sIgnore);
    }

    /// <summary>
    /// Queries the license file for license information about the given app.
    /// </summary>
    /// <param name="myAppGuid">app to query the licence for</param>
    /// <param name="applicationData">data related to the app</param>
    /// <returns>an enum that returns information whether the app is licensed or not (and if in which state)</returns>
    public static EntitlementStatus GetEntitlementStatusWithData(Guid myAppGuid, out string applicationData)
    {
        // preset result variable
        applicationData = "";

        // get all nodes of the package inside the license file
        XmlNodeList packages = GetPackageNodeList(LoadLicenseXml(), myAppGuid);

        if (packages != null)
        {
            EntitlementStatus bestState = EntitlementStatus.NotLicensed;
            string bestApplicationData = "";

            // for all found packages
            foreach (XmlNode pack in packages)
            {
                // get the license package type
                string licenseType = pack["type"].InnerText;

                EntitlementStatus state = EntitlementStatus.NotLicensed;

                if (licenseType == "Full")
                    state = EntitlementStatus.Valid;
                else if (licenseType == "Demo")
                    state = EntitlementStatus.Demo;
                else if (licenseType == "Timed")
                {
                    // Timed: check dates of the timed license package

                    DateTime now = GetUtcNow();

                    DateTime enableDate = DateTime.SpecifyKind(DateTime.Parse(pack["activation"].InnerText, CultureInfo.InvariantCulture), DateTimeKind.Utc);

                    DateTime expireDate = DateTime.SpecifyKind(DateTime.Parse(pack["expiration"].InnerText, CultureInfo.InvariantCulture), DateTimeKind.Utc);

                    if (now < enableDate)
                        state = EntitlementStatus.ActivationExpired;
                    else if (now > expireDate)
                        state = EntitlementStatus.Expired;
                    else
                        state = EntitlementStatus.Valid;
                }

                // Updated to the highest state, save the app data string.
                if (state > bestState)
                {
                    bestState = state;
                    bestApplicationData = pack["applicationdata"].InnerText;
                }
            } // end of foreach

            applicationData = bestApplicationData;
            return bestState;
        }
        else
        {
            // no guid tag found (or any other reason)
            return EntitlementStatus.NotLicensed;
        }
    }

    public static EntitlementStatus GetWarrantyStatus(DateTime utcAppEntitlementDate, String warrantyIdentifier)
    {
        XmlDocument licenseFile = LoadLicenseXml();

        if (licenseFile != null)
        {
            XmlNode node = licenseFile.DocumentElement.SelectSingleNode("/license/package[@type=\"Full\" and @applicationdata=\"" + warrantyIdentifier);
            
            if (node != null)
            {
                DateTime date = DateTime.SpecifyKind(DateTime.Parse(node.InnerText, CultureInfo.InvariantCulture), DateTimeKind.Utc);

                if (date < utcAppEntitlementDate.ToUniversalTime())
                    return EntitlementStatus.Expired;
                else
                    return EntitlementStatus.Valid;
            }
           
        }

        return EntitlementStatus.NotLicensed;
    }
    #endregion

    #region Helpers...
    private static XmlNodeList GetPackageNodeList(XmlDocument licenseDoc, Guid appGuid)
    {
        XmlNodeList packages = null;

        // ensure we got a valid license document
        if (null != licenseDoc)
        {
            // Get a list of products that have our product code.
            packages = licenseDoc.DocumentElement.SelectNodes("product[guid = \"" + appGuid.ToString().ToLower() + "\"]");
        }

        return packages;
    }

    private static byte[] ReadFileBytes(string path)
    {
        byte[] buffer = null;

        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            int offset = 0;
            int remaining = (int)stream.Length;
            buffer = new byte[remaining];

            while (remaining > 0)
            {
                int read = stream.Read(buffer, offset, remaining);
                offset += read;
                remaining -= read;
            }
        }

        return buffer;
    }

    private static DateTime GetUtcNow()
    {
        DateTime now = DateTime.Now;
        return now.ToUniversalTime();
    }
    #endregion
}
