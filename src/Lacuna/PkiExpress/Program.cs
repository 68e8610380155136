using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lacuna.PkiExpress.Attributes;
using Lacuna.PkiExpress.Commands;
using Lacuna.PkiExpress.ConsoleOutput;
using Newtonsoft.Json;
using Serilog;

namespace Lacuna.PkiExpress {
	/// <summary>
	/// Picks the command named by the first argument, runs it and prints its result; the exit code
	/// is a ReturnCodes value.
	/// </summary>
	class Program {

		private static ILogger logger = Log.ForContext<Program>();

		/// <summary>
		/// Listing order is help order. Find takes the first match, so names must differ even
		/// ignoring case.
		/// </summary>
		public static readonly List<Command> Commands = new List<Command> {
			new CompleteAuthCommand(), new CompleteSigCommand(), new ConfigCommand(), new CreatePfxCommand(), new EditPdfCommand()
		};

		public static int Main(string[] args) {
			var command = args.Length == 0 ? null : Commands.Find(c => string.Equals(c.Name, args[0], StringComparison.OrdinalIgnoreCase));
			if (command == null) {
				Console.WriteLine("Commands:");
				foreach (var c in Commands) {
					Console.WriteLine("   " + c.Name.PadRight(14) + c.Description);
				}
				// No arguments just lists the commands and succeeds (0). An unknown name lists
				// them and gives BadSyntax (2).
				return (int)(args.Length == 0 ? ReturnCodes.Success : ReturnCodes.BadSyntax);
			}
			try {
				// The command name is dropped; the command sees only the words after it.
				printResult(command.Run(args.Skip(1).ToList()));
				return (int)ReturnCodes.Success;
			} catch (CommandException ex) {
				Console.Error.WriteLine(ex.Message);
				return (int)ex.ReturnCode;
			} catch (Exception ex) {
				// Only unexpected errors are logged with their stack; a CommandException prints
				// just its message and its own code.
				logger.Error(ex, "Unexpected error");
				Console.Error.WriteLine(ex.Message);
				return (int)ReturnCodes.UnexpectedError;
			}
		}

		private static void printResult(object result) {
			// Lines are worked out before the null check; a null result gives null on both paths.
			var lines = (result as IConsoleResult)?.GetConsoleOutput().SelectMany(s => s.Lines) ?? result as IEnumerable<string>;
			if (result == null) {
				return;
			} else if (result is IBinaryResult binaryResult) {
				using (var stdout = Console.OpenStandardOutput()) {
					stdout.Write(binaryResult.GetBinary());
				}
			} else if (lines != null) {
				foreach (var line in lines) {
					Console.WriteLine(line);
				}
			} else {
				// A plain string is not an IEnumerable<string>, so it ends here and prints as a
				// quoted JSON string.
				Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
			}
		}
	}

	abstract class Command {

		public abstract string Name { get; }
		public abstract string Description { get; }
		public virtual int MinArguments => 0;
		public virtual int? MaxArguments => null;
		public abstract IEnumerable<string> Syntax { get; }
		public virtual bool SkipActivation => false;

		/// <summary>
		/// How the program was started, as the first word of each Syntax line.
		/// </summary>
		public string LocationAssemblyAppExeArg => Path.GetFileName(Environment.GetCommandLineArgs()[0]);

		public abstract object Run(List<string> words);
	}

	abstract class Command<TOptions, TResult> : Command where TOptions : CommonOptions, new() {

		/// <summary>
		/// Splits the words into options and arguments, checks the argument counts (printing the
		/// Syntax when they are wrong) and executes the command.
		/// </summary>
		public override object Run(List<string> words) {
			var options = new TOptions();
			var arguments = new List<string>();
			var properties = typeof(TOptions).GetProperties();
			for (var i = 0; i < words.Count; i++) {
				var word = words[i];
				// A lone "-" and any word not starting with '-' are arguments. A negative number
				// such as "-5" is read as an option and fails as unknown.
				if (word.Length < 2 || word[0] != '-') {
					arguments.Add(word);
					continue;
				}
				var isLong = word.StartsWith("--");
				var name = word.Substring(isLong ? 2 : 1);
				// Names match exactly, case included. A property without the attribute is never
				// found, and with duplicate names the first property wins.
				var property = properties.FirstOrDefault(p => isLong ? p.GetCustomAttribute<LongNameAttribute>()?.Name == name : p.GetCustomAttribute<ShortNameAttribute>()?.Name == name);
				if (property == null) {
					throw new BadSyntaxException("Unknown option: " + word);
				}
				// Flags take no value, and repeating one has no further effect.
				if (property.PropertyType == typeof(bool)) {
					property.SetValue(options, true);
					continue;
				}
				// The next word is taken as the value even if it starts with '-': "--password -x"
				// sets "-x".
				if (++i == words.Count) {
					throw new BadSyntaxException("Option " + word + " needs a value");
				}
				// Options of this type gather every occurrence, which needs TOptions to create the
				// list. Other options must be strings, and the last occurrence wins.
				if (property.PropertyType == typeof(List<string>)) {
					((List<string>)property.GetValue(options)).Add(words[i]);
				} else {
					property.SetValue(options, words[i]);
				}
			}
			// A null MaxArguments means no upper bound. The error text is the Syntax lines.
			if (arguments.Count < this.MinArguments || arguments.Count > (this.MaxArguments ?? int.MaxValue)) {
				throw new BadSyntaxException(string.Join(Environment.NewLine, this.Syntax));
			}
			return this.Execute(arguments, options);
		}

		protected abstract TResult Execute(List<string> arguments, TOptions options);
	}

	abstract class Command<TOptions> : Command<TOptions, IEnumerable<string>> where TOptions : CommonOptions, new() {
	}

	class CommonOptions {
		/// <summary>
		/// Short names must be unique across TOptions, since lookup takes the first property that
		/// matches.
		/// </summary>
		[ShortName("p12")] [LongName("pkcs12")] public string Pkcs12 { get; set; }
		[ShortName("pwd")] [LongName("password")] public string Password { get; set; }
		[ShortName("m")] [LongName("machine")] public bool Machine { get; set; }
		[ShortName("thumb")] [LongName("thumbprint")] public string Thumbprint { get; set; }
		[ShortName("tc")] [LongName("trust-clear")] public bool TrustClear { get; set; }
		[ShortName("tb")] [LongName("trust-brazil")] public bool TrustBrazil { get; set; }
		[ShortName("ts")] [LongName("trust-system")] public bool TrustSystem { get; set; }
		[ShortName("tt")] [LongName("trust-test")] public bool TrustTest { get; set; }
		[ShortName("tr")] [LongName("trust-root")] public string TrustRoot { get; set; }
		[ShortName("tsa")] [LongName("tsa-url")] public string TsaUrl { get; set; }
		[ShortName("tsu")] [LongName("tsa-basic-auth")] public string TsaBasicAuth { get; set; }
		[ShortName("tsc")] [LongName("tsa-ssl-thumbprint")] public string TsaSSLThumbprint { get; set; }
		[ShortName("tst")] [LongName("tsa-token")] public string TsaToken { get; set; }
		[ShortName("crlt")] [LongName("crl-download-timeout")] public string CrlDownloadTimeout { get; set; }
		[ShortName("cait")] [LongName("ca-issuers-download-timeout")] public string CAIssuersDownloadTimeout { get; set; }
		[ShortName("tsrt")] [LongName("timestamp-request-timeout")] public string TimestampRequestTimeout { get; set; }
		[ShortName("off")] [LongName("offline")] public bool Offline { get; set; }
	}

	interface IBinaryResult {
		byte[] GetBinary();
	}

	enum ReturnCodes {
		Success = 0,
		UnexpectedError = 1,
		BadSyntax = 2,
		/// <summary>
		/// Values are exit codes counted on from 2 (BadSignature 3 … InvalidTimeoutValue 18).
		/// Inserting a member shifts every later code.
		/// </summary>
		BadSignature,
		DirectoryNotFound,
		NonceNotFound,
		BadKey,
		BadKeyFormat,
		BadPdfChanges,
		BadThumbprint,
		CertNotFound,
		CertThumbNeeded,
		BadCertificate,
		IOError,
		FileNotFound,
		BadPolicy,
		TimestampOptionsRequired,
		PolicyRequiresNetwork,
		InvalidTimeoutValue,
	}

	class CommandException : Exception {

		public ReturnCodes ReturnCode { get; private set; }

		public CommandException(string message, ReturnCodes returnCode, Exception inner = null) : base(message, inner) {
			this.ReturnCode = returnCode;
		}
	}

	class BadSyntaxException : CommandException {
		public BadSyntaxException(string message) : base(message, ReturnCodes.BadSyntax) { }
	}

	static class ListExtensions {
		public static bool ListAny<T>(this List<T> list) {
			// A null list counts as empty.
			return list != null && list.Count > 0;
		}
	}
}

namespace Lacuna.PkiExpress.Attributes {

	[AttributeUsage(AttributeTargets.Property)]
	class ShortNameAttribute : Attribute {
		public string Name { get; }
		public ShortNameAttribute(string name) { this.Name = name; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	class LongNameAttribute : Attribute {
		public string Name { get; }
		public LongNameAttribute(string name) { this.Name = name; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	class SettingNameAttribute : Attribute {
		public string Name { get; }
		public SettingNameAttribute(string name) { this.Name = name; }
	}
}
