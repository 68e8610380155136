/*
 * Builds a PKCS#12 file from an RSA private key given inline and a certificate file. parseKey
 * detects the key format from its content: .NET XML, JSON RSA parameters, or else a binary CAPI
 * blob. The key and certificate are stored as one entry named after the certificate's common name.
 * The entry is protected with the --password option or an empty password, and the bytes are
 * returned as a binary result.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lacuna.Pki.Stores;
using Lacuna.RestPki.Api;
using Newtonsoft.Json;

namespace Lacuna.PkiExpress.Commands {
	class CreatePfxCommand : Command<CreatePfxCommandOptions, CreatePfxCommandResult> {

		public override string Name => "CreatePfx";

		public override string Description => "Creates a PKCS#12 (.pfx or .p12) file from a private key and a certificate";

		public override int MinArguments => 2;
		public override int? MaxArguments => 2;

		public override IEnumerable<string> Syntax => new[] { LocationAssemblyAppExeArg + " " + Name + " <key> <cert>",
															  "",
															  "Where:",
															  "   <key>     the key that will be wrapped inside the PKCS#12",
															  "             binary format, CAPI XML or JSON",
															  "   <cert>    the certificate to include in the PKCS#12"
													   };

		protected override CreatePfxCommandResult Execute(List<string> arguments, CreatePfxCommandOptions options) {
			var keyArg = arguments[0];
			var certPath = arguments[1];

			Util.ConfigureTimeouts(options);

			var key = this.parseKey(keyArg);

			var cert = Util.ReadCertificateFile(certPath);

			var gen = new Pkcs12Generator();
			// The chain stored with the key holds only this one certificate; no issuers are added.
			gen.AddKeyEntry(cert.SubjectName.CommonName, key, new[] { cert });

			// Without a password the file is generated with an empty password instead of failing.
			var pfx = gen.Generate(options.Password ?? string.Empty);

			return new CreatePfxCommandResult {
				Pfx = pfx
			};
		}

		private RSA parseKey(string s) {
			RSA key;
			// The checks run in order, so a string containing "<RSAKeyValue>" is read as XML even
			// if it also contains "InverseQ" and "Modulus".
			if (s.Contains("<RSAKeyValue>")) {
				// if it's an XML, we know it's a .NET rsa key in XML
				try {
					var rsa = RSA.Create();
					rsa.FromXmlString(s);
					key = rsa;
				} catch (Exception ex) {
					throw new CommandException("Could not load XML RSA key", ReturnCodes.BadKey, ex);
				}
			} else {
				if (s.Contains("InverseQ") && s.Contains("Modulus")) {
					// if it's a JSON, we know it's an RSAParametersModel.
					try {
						var parameters = JsonConvert.DeserializeObject<RSAParametersModel>(s);
						var rsa = RSA.Create();
						rsa.ImportParameters(parameters.ToRSAParameters());
						key = rsa;
					} catch (Exception ex) {
						throw new CommandException("Could not load RSA parameters from JSON", ReturnCodes.BadKey, ex);
					}
				} else {
					// if we reach here we assume the key is in CAPI format, parse it
					byte[] bytes;
					// Text that cannot be parsed as binary fails with BadKeyFormat, while bytes
					// that parse but are not a valid CSP blob fail with BadKey.
					if (Util.TryParseBinary(s, out bytes)) {
						try {
							var rsaProv = new RSACryptoServiceProvider();
							rsaProv.ImportCspBlob(bytes);
							key = rsaProv;
						} catch (Exception ex) {
							throw new CommandException("Could not load CAPI blob", ReturnCodes.BadKey, ex);
						}
					} else {
						throw new CommandException("Unrecognized key format", ReturnCodes.BadKeyFormat);
					}
				}
			}
			return key;
		}

	}

	
	class CreatePfxCommandOptions : CommonOptions {}

	
	class CreatePfxCommandResult : IBinaryResult {
		public byte[] Pfx { get; set; }

		/// <summary>
		/// Exposes the PFX bytes so the command's output can be written as raw binary.
		/// </summary>
		public byte[] GetBinary() {
			return this.Pfx;
		}
	}

}
