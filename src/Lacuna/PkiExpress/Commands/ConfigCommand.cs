/*
 * Reads and writes the client's configuration settings from the command line. The constructor
 * builds a case-insensitive map from user-facing names to Settings values, and the reverse map
 * used when printing. Execute applies every -s first, then prints every -g, and lists all settings
 * that have a value when neither option is given. The -e flag makes reads return effective values,
 * which fall back to defaults. Positional arguments are rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Lacuna.PkiExpress.Attributes;

namespace Lacuna.PkiExpress.Commands {
	class ConfigCommand : Command<ConfigCommandOptions> {

		public override bool SkipActivation => true;

		public override string Name => "Config";

		public override string Description => "Configures the PKI Express client";

		public override int? MaxArguments => 0;

		public override IEnumerable<string> Syntax => new[] { LocationAssemblyAppExeArg + " " + Name + " [-s name=value] [-g name] [--effective] [-e]",
															  "",
															  "Where:",
															  "   -s name=value   configures the parameter \"name\" to the value \"value\"",
															  "   --set",
															  "   -g name         shows the current value of \"name\"",
															  "   --get",
															  "   --effective",
															  "   -e              uses the effective value of options (either the value",
															  "                   configured, or its default value)",
															  "",
															  "Available settings:",
															  "   TempDir           directory where temporary files should be written.",
															  "                     Example: c:\\temp",
															  "   TsaUsername       username used to request timestamps",
															  "                     Example: tsa_user",
															  "   TsaPassword       password used to request timestamps",
															  "                     Example: 12345",
															  "   TsaUrl            URL that will be used to request timestamps.",
															  "                     Example: https://tsa.com",
															  "   LicensePath       path to the PKI Express license file (.lic)",
															  "                     Example: c:\\pki-express\\license.lic",
															  "	  RestPkiEndpoint   the REST PKI endpoint to be used, defaults to '"+ Util.DEFAULT_RESTPKI_ENDPOINT + "'",
															  "	  RestPkiApiKey     the API key to access REST PKI",
															  "   ProxyUri          URI of the web proxy that will be used when connecting to REST PKI and to the Timestamp Authority.",
															  "                     Example: http://user@fileInput:mypassword@proxy.server.com:8080",
															  "   ProxyUsername     Proxy username.",
															  "                     Example: myuser",
															  "   ProxyPassword     Proxy password.",
															  "                     Example: mypassword",
															  "   ProxyDomain       Proxy domain for Active Directory-based authentication. This parameter will be used together with the options --proxy-username (-perpu) and --proxy-password (-perpp).",
															  "                     Examples: CORP, MYCOMPUTER",
															  "   HttpTimeout       Timeout (in seconds) for HTTP connections to REST PKI.",
															  "                     Examples: " + Util.DEFAULT_HTTP_TIMEOUT,
															  "   RetryTimeout      Maximum amount of time (in seconds) to spend looking for valid certificate chains.",
															  "                     Examples: " + Util.DEFAULT_RETRY_TIMEOUT,
															  ""
											};

		protected override IEnumerable<string> Execute(List<string> arguments, ConfigCommandOptions options) {

			// Any positional word is reported as a bad sub-verb instead of being ignored.
			if (arguments.ListAny()) {
				throw new BadSyntaxException("Bad " + this.Name + " sub-verb: " + arguments[0]);
			}

			// Sets run before gets, so a -g in the same call reads after every -s has been
			// applied.
			foreach (var set in options.Sets) {
				this.set(set);
			}

			foreach (var get in options.Gets) {
				this.get(get, options.Effective);
			}

			// The full listing appears only when no -s and no -g option was given.
			if (!options.Sets.ListAny() && !options.Gets.ListAny()) {
				this.list(options.Effective);
			}

			return null;
		}

		private void set(string argument) {
			var m = Regex.Match(argument, "^([^=:]+)[=:](.+)$");
			if (!m.Success) {
				throw new BadSyntaxException("Bad setting syntax: " + argument + ".");
			}

			var name = m.Groups[1].Value;
			var value = m.Groups[2].Value;

			Settings setting;
			// The lookup ignores case, so "tempdir" is accepted; the echo below prints the
			// canonical name from settingNames.
			if (!settingValues.TryGetValue(name, out setting)) {
				throw new BadSyntaxException("Unknown config setting: " + name);
			}

			Configuration.ConfigManager.Set(setting, value);
			Console.WriteLine(this.settingNames[setting] + " = " + value + ".");
		}
		
		private void get(string name, bool effective) {
			Settings setting;
			if (!settingValues.TryGetValue(name, out setting)) {
				throw new BadSyntaxException("Unknown config setting: " + name);
			}

			// The value is printed as returned, so an unset setting may print an empty line.
			Console.WriteLine(Configuration.ConfigManager.Get(setting, effective));
		}
		
		/// <summary>
		/// Settings whose value is null or empty are left out. Names are right-padded to the
		/// longest shown name, so names of length 6 and 11 are both padded to 11 and the '=' signs
		/// line up.
		/// </summary>
		private void list(bool effective) {
			var values = new Dictionary<string, string>();
			foreach (Settings setting in Enum.GetValues(typeof(Settings))) {
				var value = Configuration.ConfigManager.Get(setting, effective);
				if (!string.IsNullOrEmpty(value)) {
					values[this.settingNames[setting]] = value;
				}
			}
			if (values.Any()) {
				var pad = values.Max(s => s.Key.Length);
				foreach (var value in values) {
					Console.WriteLine(value.Key.PadRight(pad, ' ') + " = " + value.Value);
				}
			} else {
				Console.WriteLine("There are no settings.");
			}
		}
		
		/// <summary>
		/// settingValues maps every accepted name to its enum value and settingNames maps each
		/// value back to its display name; both are filled once, in the constructor.
		/// </summary>
		readonly Dictionary<string, Settings> settingValues;
		readonly Dictionary<Settings, string> settingNames;

		public ConfigCommand() {
			this.settingValues = new Dictionary<string, Settings>(StringComparer.OrdinalIgnoreCase);
			this.settingNames = new Dictionary<Settings, string>();
			foreach (Settings setting in Enum.GetValues(typeof(Settings))) {
				var settingRawValue = setting.ToString();
				// A SettingName attribute on the enum field replaces the member name as the name
				// users type and see.
				var settingName = typeof(Settings).GetField(settingRawValue).GetCustomAttribute<SettingNameAttribute>();
				var settingStr = settingName == null ? settingRawValue : settingName.Name;
				// If two names differ only by case, the later enum member overwrites the earlier
				// one in settingValues.
				this.settingValues[settingStr] = setting;
				this.settingNames[setting] = settingStr;
			}
		}

	}

	
	class ConfigCommandOptions : CommonOptions {
		[ShortName("s")]
		[LongName("set")]
		public List<string> Sets { get; set; } = new List<string>();

		[ShortName("g")]
		[LongName("get")]
		public List<string> Gets { get; set; } = new List<string>();

		[ShortName("e")]
		[LongName("effective")]
		public bool Effective { get; set; }
	}
}
