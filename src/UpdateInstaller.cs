/*
 * Holds the update notifier's static settings and starts it. The caller sets CompanyName, MutexId,
 * UpdatesServer and InstallerApplicationName, plus InstallerPath and NotifierTitle as needed, and
 * then calls RunInstaller. RunInstaller checks the first four, allows one running instance per
 * MutexId and runs the message loop of UpdateNotifierForm. The path properties are built on first
 * read from the settings at that moment and then cached, so the settings must be in place before
 * any of them is read.
 */
using System;
using System.Threading;

internal class UpdateInstaller
{
	private static string s_companyName = null;
	private static string s_mutexId = null;
	private static string s_updatesServer = null;
	private static string s_installerPath = null;
	private static string s_installerApplicationName = null;
	private static string s_notifierTitle = null;
	private static Mutex s_singleAppMutex = null;
	private static string s_installedExePath = null;
	private static string s_programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
	private static string s_localUpdatesDirectory = null;
	private static string s_updatesDirectory = null;

	public static string CompanyName { get => s_companyName; set => s_companyName = value; }
	public static string MutexId { get => s_mutexId; set => s_mutexId = value; }
	public static string UpdatesServer { get => s_updatesServer; set => s_updatesServer = value; }
	public static string InstallerPath { get => s_installerPath; set => s_installerPath = value; }
	public static string InstallerApplicationName { get => s_installerApplicationName; set => s_installerApplicationName = value; }
	public static string NotifierTitle { get => s_notifierTitle; set => s_notifierTitle = value; }

	/// <summary>
	/// The checks run in a fixed order and report only the first missing setting, by its setting
	/// name (for example "BrimetoCompanyName" for CompanyName). InstallerPath and NotifierTitle are
	/// not checked.
	/// </summary>
	private static bool IsInitialized(out string missingSetting)
	{
		missingSetting = "";
		if (string.IsNullOrEmpty(CompanyName))
		{
			missingSetting = "BrimetoCompanyName";
			return false;
		}
		if (string.IsNullOrEmpty(MutexId))
		{
			missingSetting = "MutexID";
			return false;
		}
		if (string.IsNullOrEmpty(UpdatesServer))
		{
			missingSetting = "UpdatesServer";
			return false;
		}
		if (string.IsNullOrEmpty(InstallerApplicationName))
		{
			missingSetting = "InstallerApplicationName";
			return false;
		}
		return true;
	}


	public static void RunInstaller()
	{
		string missingSetting;
		if (!IsInitialized(out missingSetting))
		{
			UserMessages.ShowMessageBoxError(string.Format("'{0}' is not specified", missingSetting), InstallerApplicationName);
			return; 
		}

		bool isFirstAppInstance;

		// The creator takes the mutex once, in WaitOne below, and releases it once; a second process
		// gets isFirstAppInstance false and exits without showing a window.
		s_singleAppMutex = new Mutex(false, MutexId, out isFirstAppInstance);

		try
		{
			if (isFirstAppInstance)
			{
				// We created the mutex, so it is free to take.
				if (s_singleAppMutex.WaitOne(TimeSpan.Zero, true))
				{
					System.Windows.Forms.Application.EnableVisualStyles();
					System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
					System.Windows.Forms.Application.Run(new UpdateNotifierForm());
					// Application.Run returns only after the form closes, so the mutex is held for
					// the notifier's whole lifetime.
					s_singleAppMutex.ReleaseMutex();
				}
			}
		}
		finally
		{
			if (s_singleAppMutex != null)
				s_singleAppMutex.Dispose();
		}
	}

	public static string GetInstalledExePath()
	{
		if (string.IsNullOrEmpty(s_installedExePath))
		{
			// For example, Program Files "C:\Program Files", CompanyName "Co", InstallerPath
			// "Tools" and InstallerApplicationName "App" give "C:\Program Files\Co\Tools\App.exe".
			s_installedExePath = string.Format(@"{0}\{1}\{2}\{3}.exe", s_programFilesFolder, CompanyName, InstallerPath, InstallerApplicationName);
		}
		return s_installedExePath;
	}

	public static string LocalUpdatesDirectory
	{
		get
		{
			if (string.IsNullOrEmpty(s_localUpdatesDirectory))
			{
				// Both directory properties produce the same "{CompanyName} updates" name. If
				// CompanyName is still null on the first read, the cached value is " updates".
				s_localUpdatesDirectory = CompanyName + " updates";
			}
			return s_localUpdatesDirectory;
		}
	}

	public static string UpdatesDirectory
	{
		get
		{
			if (string.IsNullOrEmpty(s_updatesDirectory))
			{
				s_updatesDirectory = CompanyName + " updates";
			}
			return s_updatesDirectory;
		}
	}
}
