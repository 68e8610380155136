// Stand-in for the outside PKI library's PAdES signer and policies. Its transfer data is its own
// layout: JSON with the PDF as the start step prepared it (a signature dictionary with
// /ByteRange [0 a b c] and a zero-filled hex /Contents placeholder), the signer's certificate and
// the DER signed attributes, each in Base64. LTV needs revocation data that no server here gives:
// the flag is kept, and none is added.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lacuna.Pki.Cades;
using Org.BouncyCastle.Asn1.Cms;

namespace Lacuna.Pki.Pades {

	public interface IPadesPolicyMapper {
		PadesPolicySpec GetPolicy();
	}

	public class PadesSignerSpec {
		public CadesPolicySpec CmsSignatureTimestampPolicy { get; set; }
	}

	public class PadesPolicySpec {

		public List<DigestAlgorithm> DigestAlgorithms { get; set; } = new List<DigestAlgorithm> { DigestAlgorithm.SHA256 };
		public List<SignatureAlgorithm> SignatureAlgorithms { get; set; } = new List<SignatureAlgorithm> { SignatureAlgorithm.GetInstanceByName("SHA256WithRSA") };
		public PadesSignerSpec SignerSpecs { get; set; } = new PadesSignerSpec();
		public ITrustArbitrator TrustArbitrator { get; set; }
		public bool EnableLtv { get; set; }
	}

	public static class PadesPoliciesForGeneration {

		public static PadesPolicySpec GetPadesBasic(ITrustArbitrator arbitrator) {
			return new PadesPolicySpec { TrustArbitrator = arbitrator, EnableLtv = true };
		}

		public static PadesPolicySpec GetPadesT(ITrustArbitrator arbitrator) {
			var spec = GetPadesBasic(arbitrator);
			spec.SignerSpecs.CmsSignatureTimestampPolicy = CadesPolicySpec.GetCadesBes(arbitrator);
			return spec;
		}

		public static PadesPolicySpec GetPkiBrazilAdrBasica() {
			return GetPadesBasic(TrustArbitrators.PkiBrazil);
		}

		public static PadesPolicySpec GetPkiBrazilAdrTempo() {
			return GetPadesT(TrustArbitrators.PkiBrazil);
		}
	}

	public class PadesSigner {

		private class TransferData {
			public byte[] Pdf { get; set; }
			public byte[] Certificate { get; set; }
			public byte[] SignedAttributes { get; set; }
		}

		private IPadesPolicyMapper policy;
		private ITimestampRequester timestampRequester;
		private Action<CertificateValidationOptions> validationConfigurator;
		private byte[] signature;
		private TransferData transferData;
		private byte[] result;

		public void SetPolicy(IPadesPolicyMapper policy) { this.policy = policy; }
		public void SetTimestampRequester(ITimestampRequester timestampRequester) { this.timestampRequester = timestampRequester; }
		public void SetCertificateValidationConfigurator(Action<CertificateValidationOptions> configurator) { this.validationConfigurator = configurator; }

		public void SetPreComputedSignature(byte[] signature, byte[] transferData) {
			this.signature = signature;
			this.transferData = JsonSerializer.Deserialize<TransferData>(transferData);
		}

		public void ComputeSignature() {
			var spec = this.policy.GetPolicy();
			var pdf = this.transferData.Pdf;
			var byteRange = Regex.Matches(Encoding.ASCII.GetString(pdf), @"/ByteRange\s*\[\s*0\s+(\d+)\s+(\d+)\s+(\d+)\s*\]").LastOrDefault() ?? throw new InvalidOperationException("The PDF has no signature /ByteRange");
			var range = byteRange.Groups.Cast<Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
			if (pdf[range[0]] != '<' || pdf[range[1] - 1] != '>' || range[1] + range[2] != pdf.Length) {
				throw new InvalidOperationException("The /ByteRange does not frame the /Contents placeholder of the PDF");
			}
			var signedBytes = pdf.Take(range[0]).Concat(pdf.Skip(range[1])).ToArray();
			var certificate = PKCertificate.Decode(this.transferData.Certificate);
			var chain = new List<X509Certificate2>();
			var signerInfo = CmsSignerInfo.Build(certificate, spec.DigestAlgorithms[0], this.transferData.SignedAttributes, this.signature, signedBytes, spec.TrustArbitrator, this.validationConfigurator, this.timestampRequester, null, chain);
			var cms = CmsSignerInfo.Join(null, new ContentInfo(CmsObjectIdentifiers.Data, null), signerInfo, chain);
			var hex = Encoding.ASCII.GetBytes(Convert.ToHexString(cms));
			if (hex.Length > range[1] - range[0] - 2) {
				throw new InvalidOperationException("The signature does not fit the PDF's /Contents placeholder");
			}
			this.result = (byte[])pdf.Clone();
			hex.CopyTo(this.result, range[0] + 1);
		}

		public byte[] GetPadesSignature() {
			return this.result;
		}
	}
}
