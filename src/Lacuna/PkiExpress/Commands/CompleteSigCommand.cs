/*
 * Finishes a two-step signature. It reads the file to sign, the transfer data saved by the first
 * step, and a signature value computed elsewhere, then rebuilds the signer for the recorded format
 * (CAdES, PAdES or XML). It feeds that signer the precomputed signature and writes the result.
 * Execute parses the arguments and sets timeouts, then dispatches on the transfer data's format;
 * each complete method applies the policy, timestamp requester and offline settings before
 * injecting the signature. The returned signer model comes from the certificate stored in the
 * transfer data, not from the written output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lacuna.Pki;
using Lacuna.Pki.Cades;
using Lacuna.Pki.Xml;
using Lacuna.PkiExpress.Configuration;
using Lacuna.Pki.Pades;
using Lacuna.RestPki.Api;

namespace Lacuna.PkiExpress.Commands {
	class CompleteSigCommand : Command<CompleteSigCommandOptions, CompleteSigCommandResult> {

		public override string Name => "CompleteSig";

		public override string Description => "Completes the process of signing or co-signing using the second step of a two-step signature start-completion process";

		/// <summary>
		/// Exactly four positional arguments are accepted: the file to sign, the transfer data, the
		/// signature and the output path.
		/// </summary>
		public override int MinArguments => 4;
		public override int? MaxArguments => 4;

		public override IEnumerable<string> Syntax => new[] { LocationAssemblyAppExeArg + " " + Name + " <fileToSign> <in> <signature> <out>",
															  "",
															  "Where:",
															  "   <fileToSign>   is the file that will be signed.",
															  "   <in>           is the file containing the signature resulting from the first step, in binary form.",
															  "   <signature>    is the electronic signature computed by the third-party process.",
															  "   <out>          is where PKI Express will write the resulting signature file."
													       };

		protected override CompleteSigCommandResult Execute(List<string> arguments, CompleteSigCommandOptions options) {
			var fileToSignPath = arguments[0];
			var fileToSign = Util.ReadFile(fileToSignPath);

			var transferDataPath = arguments[1];
			// The decoded transfer data supplies the format, policy, certificate, detached flag
			// and timestamp settings for the rest of the command.
			var transferData = TransferData.Decode(Util.ReadFile(transferDataPath));

			var signatureArg = arguments[2];

			byte[] signature;
			// The signature is passed inline, not as a path; if it cannot be parsed as binary the
			// command fails with BadSignature before any signer is built.
			if (!Util.TryParseBinary(signatureArg, out signature)) {
				throw new CommandException("Invalid signature: " + signatureArg, ReturnCodes.BadSignature);
			}

			// An absent or empty --data-file option yields null; only the CAdES path reads it, and
			// only when co-signing an existing CMS.
			var dataFile = string.IsNullOrEmpty(options.DataFile) ? null : Util.ReadFile(options.DataFile);

			var outputFilePath = arguments[3];
			
			var trustArbitrator = Util.GetTrustArbitrator(options);

			// A timeout stored in the transfer data, in seconds, is written to the global
			// PkiConfig; for example a stored 30 becomes a 30-second TimeSpan. Without a stored
			// value the current setting is left as it is.
			if (transferData.TimestampRequestTimeout.HasValue) {
				PkiConfig.TimestampRequestTimeout = TimeSpan.FromSeconds(transferData.TimestampRequestTimeout.Value);
			}

			Util.ConfigureTimeouts(options);

			var result = new byte[0];
			switch (transferData.Format) {

				case TransferData.Formats.Cades:
					result = this.completeCades(fileToSign, transferData, signature, dataFile, trustArbitrator, options.Offline);
					break;

				case TransferData.Formats.Pades:
					result = this.completePades(fileToSign, transferData, signature, trustArbitrator, options.Offline);
					break;

				case TransferData.Formats.Xml:
					result = this.completeXml(fileToSign, transferData, signature, trustArbitrator, options.Offline);
					break;

				default:
					throw new NotSupportedException($"Unknown format: {transferData.Format}");
			}

			File.WriteAllBytes(outputFilePath, result);
			var cert = PKCertificate.Decode(transferData.Certificate);

			return new CompleteSigCommandResult {
				Signer = cert.ToModel(false)
			};
		}
		
		/// <summary>
		/// If the file to sign is already a CMS, the new signature is a co-signature over it, with
		/// dataFile supplying the signed content when given; otherwise the file's own bytes are the
		/// signed data.
		/// </summary>
		private byte[] completeCades(byte[] fileContent, TransferData transferData, byte[] signature, byte[] dataFile, ITrustArbitrator trustArbitrator, bool offline) {

			var cadesSigner = new CadesSigner();

			if (Util.IsCms(fileContent)) {
				cadesSigner.SetSignatureToCoSign(fileContent);
				if (dataFile != null) {
					cadesSigner.SetDataToSign(dataFile);
				}
			} else {
				cadesSigner.SetDataToSign(fileContent);
			}

			bool hasTimestamp;
			var cadesPolicy = Util.GetCadesPolicy(transferData.Policy, offline, trustArbitrator, out hasTimestamp);
			// A timestamp requester is built only when the policy lookup reports that the policy
			// needs a timestamp; otherwise null is passed to the signer.
			var timestampRequester = hasTimestamp ? Util.GetTimestampRequester(transferData) : null;

			cadesSigner.SetSigningCertificate(PKCertificate.Decode(transferData.Certificate));
			cadesSigner.SetPolicy(cadesPolicy);
			cadesSigner.SetTimestampRequester(timestampRequester);
			// Only a detached transfer turns off encapsulated content; otherwise the signer's
			// default is kept.
			if (transferData.Detached) {
				cadesSigner.SetEncapsulatedContent(false);
			}
			if (offline) {
				Util.SetOfflineValidation(cadesSigner);
			}

			// The externally computed value is paired with the stored ToSignData instead of
			// signing with a local key, and ComputeSignature then builds the CMS from them.
			cadesSigner.SetPrecomputedSignature(signature, transferData.ToSignData);
			cadesSigner.ComputeSignature();

			return cadesSigner.GetSignature();
		}

		/// <summary>
		/// The PDF signer is rebuilt from the policy and the library's transfer data
		/// (PkiTransferData), which the precomputed signature is paired with.
		/// </summary>
		private byte[] completePades(byte[] fileContent, TransferData transferData, byte[] signature, ITrustArbitrator trustArbitrator, bool offline) {

			bool hasTimestamp;
			var padesPolicy = Util.GetPadesPolicy(transferData.Policy, offline, trustArbitrator, out hasTimestamp);
			var timestampRequester = hasTimestamp ? Util.GetTimestampRequester(transferData) : null;

			var padesSigner = new PadesSigner();
			padesSigner.SetPolicy(padesPolicy);
			padesSigner.SetTimestampRequester(timestampRequester);

			if (offline) {
				Util.SetOfflineValidation(padesSigner);
			}

			padesSigner.SetPreComputedSignature(signature, transferData.PkiTransferData);
			padesSigner.ComputeSignature();

			return padesSigner.GetPadesSignature();
		}

		private byte[] completeXml(byte[] fileContent, TransferData transferData, byte[] signature, ITrustArbitrator trustArbitrator, bool offline) {

			XmlSigner xmlSigner;
			// A null or empty element id signs the whole XML document; otherwise only the element
			// with that id is signed.
			if (string.IsNullOrEmpty(transferData.XmlElementId)) {
				// FullXmlSigner
				xmlSigner = new FullXmlSigner();
			} else {
				// XmlElementSigner
				var elementSigner = new XmlElementSigner();
				elementSigner.SetToSignElementId(transferData.XmlElementId);
				xmlSigner = elementSigner;
			}

			bool hasTimestamp;
			var xmlPolicy = Util.GetXmlPolicy(transferData.Policy, offline, trustArbitrator, out hasTimestamp);
			var timestampRequester = hasTimestamp ? Util.GetTimestampRequester(transferData) : null;
			
			xmlSigner.SetXml(fileContent);
			xmlSigner.SetPolicy(xmlPolicy);
			xmlSigner.SetTimestampRequester(timestampRequester);

			if (offline) {
				Util.SetOfflineValidation(xmlSigner);
			}

			// As with PAdES, the signature is matched with PkiTransferData, and GetSignedXml
			// returns the whole document with the signature added.
			xmlSigner.SetPrecomputedSignature(signature, transferData.PkiTransferData);
			xmlSigner.ComputeSignature();

			return xmlSigner.GetSignedXml();
		}

	}

	
	class CompleteSigCommandOptions : CommonOptions {

		[Attributes.LongName("data-file")]
		[Attributes.ShortName("df")]
		public string DataFile { get; set; }

	}

	
	class CompleteSigCommandResult {

		public CertificateModel Signer { get; set; }

	}
}
