using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Lacuna.PkiExpress {

	enum Settings {
		TempDir,
		TsaUsername,
		TsaPassword,
		TsaUrl,
		LicensePath,
		RestPkiEndpoint,
		RestPkiApiKey,
		ProxyUri,
		ProxyUsername,
		ProxyPassword,
		ProxyDomain,
		HttpTimeout,
		RetryTimeout,
	}
}

namespace Lacuna.PkiExpress.Configuration {

	/// <summary>
	/// Keeps the settings in a JSON file in the user's profile folder, read again on each call.
	/// </summary>
	static class ConfigManager {

		private static string settingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".security-settings.json");

		public static string UserTempDir => Get(Settings.TempDir, true);

		public static void Set(Settings setting, string value) {
			var values = load();
			values[setting] = value;
			File.WriteAllText(settingsPath, JsonConvert.SerializeObject(values, Formatting.Indented));
		}

		/// <summary>
		/// The stored value; with effective, the default of a setting that has none stored.
		/// </summary>
		public static string Get(Settings setting, bool effective) {
			string value;
			if (load().TryGetValue(setting, out value) && !string.IsNullOrEmpty(value) || !effective) {
				return value;
			}
			switch (setting) {
				case Settings.TempDir:
					return Path.GetTempPath();
				case Settings.RestPkiEndpoint:
					return Util.DEFAULT_RESTPKI_ENDPOINT;
				case Settings.HttpTimeout:
					return Util.DEFAULT_HTTP_TIMEOUT.ToString();
				case Settings.RetryTimeout:
					return Util.DEFAULT_RETRY_TIMEOUT.ToString();
				default:
					return null;
			}
		}

		private static Dictionary<Settings, string> load() {
			return File.Exists(settingsPath) ? JsonConvert.DeserializeObject<Dictionary<Settings, string>>(File.ReadAllText(settingsPath)) : new Dictionary<Settings, string>();
		}
	}
}
