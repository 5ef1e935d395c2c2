/*
 * Holds the adapter's configuration as a lazily loaded singleton that is stored as Settings.xml in
 * the executable's directory. Instance loads that file on first access and falls back to defaults
 * when the file is missing or cannot be read. Update replaces the singleton and writes it back.
 * The Password setter passes the text through Connector.EncryptPassword and keeps only the
 * resulting bytes in PasswordHash, which the XML holds as Base64. Setting ServerHost also writes
 * into Constants, so loading a file that names a host changes the global server host.
 */
#region Using Directives

using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Awesome.Communication;

#endregion

namespace Awesome
{
	[Serializable]
	public class AdapterSettings
	{
		/// <summary>
		/// Mask used instead of the actual password.
		/// </summary>
		private const string defaultPassword = "##########";

		/// <summary>
		/// Static initializers run in textual order, so RootDirectory is set before ErrorLogPath
		/// and SettingsPath combine it.
		/// </summary>
		internal static string RootDirectory = GetStorageDirectory();
		internal static string ErrorLogPath = Path.Combine(RootDirectory, "Log.txt");
		internal static string SettingsPath = Path.Combine(RootDirectory, "Settings.xml");
		private static AdapterSettings _instance;
		private string _serverHost;

		public AdapterSettings()
		{
			// Matches the DefaultValue(801) attribute, so XmlSerializer leaves an unchanged port
			// out of the file, and a file without the element still loads as 801.
			AmsNetPort = 801;
		}

		public int ProjectId { get; set; }

		public string CustomerPortalId { get; set; }

		[XmlIgnore]
		public string Password
		{
			get
			{
				// Only the mask or an empty string is ever returned, so the stored hash is never
				// shown.
				return HasPassword() ? defaultPassword : string.Empty;
			}
			set
			{
				// When a bound control writes the mask back unchanged, the stored hash is kept
				// instead of being replaced by the hash of the mask.
				if (value != defaultPassword) { PasswordHash = Connector.EncryptPassword(value); }
			}
		}

		[XmlElement("PasswordHash")]
		public string PasswordHashBase64
		{
			get
			{
				// A null hash gives a null string, so the PasswordHash element is left out of the
				// XML.
				if (PasswordHash == null) { return null; }
				return Convert.ToBase64String(PasswordHash);
			}
			set
			{
				// A missing or empty element clears the hash; text that is not valid Base64 throws
				// FormatException, which LoadSettings catches, so defaults are loaded instead.
				if (string.IsNullOrEmpty(value))
				{
					PasswordHash = null;
				}
				else
				{
					PasswordHash = Convert.FromBase64String(value);
				}
			}
		}

		[XmlIgnore]
		public byte[] PasswordHash { get; set; }

		public bool FilterSymbols { get; set; }

		public string DataDirectory { get; set; }

		[System.ComponentModel.DefaultValue("")]
		public string AmsNetId { get; set; }

		[System.ComponentModel.DefaultValue(801)]
		public int AmsNetPort { get; set; }

		/// <summary>
		/// Not saved; it records when the settings were last loaded or replaced.
		/// </summary>
		[XmlIgnore]
		public DateTime LastUpdate { get; set; }

		public string LocalVisu { get; set; }

		/// <summary>
		/// Host name or address of the server. When set it replaces the built-in host in Constants;
		/// unset keeps the built-in host.
		/// </summary>
		public string ServerHost
		{
			get { return _serverHost; }
			set
			{
				_serverHost = value;
				// Only a non-empty value is copied into Constants; null or empty changes just the
				// backing field.
				if (!string.IsNullOrEmpty(value)) { Constants.AnyVizServerHost = value; }
			}
		}

		public static AdapterSettings Instance
		{
			get
			{
				// The first access reads the file; later accesses return the same object until
				// Update replaces it.
				if (_instance == null)
				{
					_instance = LoadSettings();
					_instance.LastUpdate = DateTime.Now;
				}

				return _instance;
			}
		}

		public static string UsedDataDirectory
		{
			get {
				// With no DataDirectory configured, data goes to the executable's directory.
				if (string.IsNullOrEmpty(Instance.DataDirectory)) { return RootDirectory; }
				return Instance.DataDirectory;
			}
		}

		private static AdapterSettings LoadSettings()
		{
			try
			{
				// A missing file yields defaults without logging anything.
				if (!File.Exists(SettingsPath)) { return new AdapterSettings(); }

				var serializer = new XmlSerializer(typeof(AdapterSettings));
				using (var fileStream = new FileStream(SettingsPath, FileMode.Open, FileAccess.Read))
					return serializer.Deserialize(fileStream) as AdapterSettings;
			}
			catch (Exception exc)
			{
				Log.Error("Error loading settings", exc);
				return new AdapterSettings();
			}
		}

		public void SaveSettings()
		{
			try
			{
				var serializer = new XmlSerializer(typeof(AdapterSettings));
				// FileMode.Create truncates an existing file; errors are only logged, so callers
				// get no signal that saving failed.
				using (var fileStream = new FileStream(SettingsPath, FileMode.Create, FileAccess.Write))
					serializer.Serialize(fileStream, this);
			}
			catch (Exception exc)
			{
				Log.Error("Error saving settings", exc);
			}
		}

		private static string GetStorageDirectory()
		{
			string fullName = Assembly.GetExecutingAssembly().GetName().CodeBase;
			// CodeBase is a file URI; its local path is the executable's.
			var fileInfo = new FileInfo(new Uri(fullName).LocalPath);
			return fileInfo.Directory.FullName;
		}

		public bool HasPassword()
		{
			if (PasswordHash == null) { return false; }
			// A hash whose bytes are all zero counts the same as no hash.
			foreach (var b in PasswordHash) { if (b > 0) { return true; } }
			return false;
		}

		internal bool TryParseLocalVisuUrl(string value)
		{
			if (string.IsNullOrEmpty(value)) { LocalVisu = null; return true; }

			string[] urls = value.Split(';');
			foreach (string url in urls)
			{
				var tryUrl = url.StartsWith("http") ? url : "http://" + url;
				try { new Uri(tryUrl); }
				catch { LocalVisu = null; return false; }
			}
			LocalVisu = value;
			return true;
		}

		/// <summary>
		/// Returns the project id which can be used to create
		/// an url to the TCP. Supports customer portal as well.
		/// </summary>
		public string GetFormattedProjectId()
		{
			// For example, ProjectId 42 with portal "abc" gives "42@abc", and with no portal it
			// gives "42".
			if (string.IsNullOrEmpty(CustomerPortalId))
			{
				return ProjectId.ToString();
			}
			return string.Format("{0}@{1}", ProjectId, CustomerPortalId);
		}

		public void SetFormattedProjectId(string input)
		{
			if (input == null) { ProjectId = 0; CustomerPortalId = null; return; }

			// The pattern is not anchored, so "x12@ab-c" matches "12@ab" and sets ProjectId 12 and
			// portal "ab". Input without an "@" is parsed as a bare number.
			var match = Regex.Match(input, @"(?'project'\d+)@(?'portal'\w+)");
			if (match.Success)
			{
				ProjectId = ParseProjectId(match.Groups["project"].Value);
				CustomerPortalId = match.Groups["portal"].Value;
			}
			else
			{
				ProjectId = ParseProjectId(input);
				CustomerPortalId = null;
			}
		}

		private static int ParseProjectId(string input)
		{
			// Non-numeric or out-of-range text gives 0 instead of throwing.
			try { return int.Parse(input); }
			catch { return 0; }
		}

		internal static void Update(AdapterSettings settings)
		{
			// The singleton is replaced before saving, so if the save fails the in-memory settings
			// still hold the new values.
			_instance = settings;
			_instance.LastUpdate = DateTime.Now;
			settings.SaveSettings();
		}
	}
}
