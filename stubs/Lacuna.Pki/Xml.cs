// Stand-in for the outside PKI library's XML signers and policies. Its transfer data is its own
// layout: the XMLDSig Signature element as the start step prepared it (SignedInfo with its
// references and digests, KeyInfo with the signer's certificate, an empty SignatureValue); the
// signature made elsewhere is over the canonical SignedInfo. Checking is handed on to
// System.Security.Cryptography.Xml.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Lacuna.Pki.Xml {

	public interface IXmlPolicyMapper {
		XmlPolicySpec GetPolicy();
	}

	public class XmlPolicySpec {
		public DigestAlgorithm DigestAlgorithm { get; set; } = DigestAlgorithm.SHA256;
		public ITrustArbitrator TrustArbitrator { get; set; }
		public bool Offline { get; set; }
	}

	public static class XmlPoliciesForGeneration {

		public static XmlPolicySpec GetXmlDSigBasic(ITrustArbitrator arbitrator) {
			return new XmlPolicySpec { TrustArbitrator = arbitrator };
		}

		public static XmlPolicySpec GetNFePadraoNacional() {
			return new XmlPolicySpec { DigestAlgorithm = DigestAlgorithm.SHA1, TrustArbitrator = TrustArbitrators.PkiBrazil };
		}

		/// <summary>
		/// The stub builds the same spec as GetXmlDSigBasic and adds no XAdES signed properties of
		/// its own. XAdES-BES requires a signing-certificate property, so the result carries one
		/// only if the prepared Signature in the transfer data already holds it.
		/// </summary>
		public static XmlPolicySpec GetXadesBasic(ITrustArbitrator arbitrator) {
			return new XmlPolicySpec { TrustArbitrator = arbitrator };
		}

		/// <summary>
		/// The option argument is ignored in this stub, and the spec is the same as
		/// GetPkiBrazilAdrTempo and GetXadesBasic.
		/// </summary>
		public static XmlPolicySpec GetPkiBrazilAdrBasica(bool option) {
			return new XmlPolicySpec { TrustArbitrator = TrustArbitrators.PkiBrazil };
		}

		/// <summary>
		/// In this stub the policy does not demand a timestamp, unlike a time-referenced policy,
		/// which requires one. XmlSigner.ComputeSignature adds a signature timestamp only when
		/// SetTimestampRequester was called.
		/// </summary>
		public static XmlPolicySpec GetPkiBrazilAdrTempo() {
			return new XmlPolicySpec { TrustArbitrator = TrustArbitrators.PkiBrazil };
		}
	}

	public abstract class XmlSigner {

		private const string xadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";
		protected XmlDocument document;
		private IXmlPolicyMapper policy;
		private ITimestampRequester timestampRequester;
		private Action<CertificateValidationOptions> validationConfigurator;
		private byte[] signature;
		private byte[] transferData;

		public void SetXml(byte[] xml) {
			this.document = new XmlDocument { PreserveWhitespace = true };
			this.document.LoadXml(Encoding.UTF8.GetString(xml).TrimStart('\uFEFF'));
		}

		public void SetPolicy(IXmlPolicyMapper policy) { this.policy = policy; }
		public void SetTimestampRequester(ITimestampRequester timestampRequester) { this.timestampRequester = timestampRequester; }
		public void SetCertificateValidationConfigurator(Action<CertificateValidationOptions> configurator) { this.validationConfigurator = configurator; }

		public void SetPrecomputedSignature(byte[] signature, byte[] transferData) {
			this.signature = signature;
			this.transferData = transferData;
		}

		/// <summary>
		/// Places the Signature element in the document.
		/// </summary>
		protected abstract void place(XmlElement signatureElement);

		public void ComputeSignature() {
			var spec = this.policy.GetPolicy();
			var prepared = new XmlDocument { PreserveWhitespace = true };
			prepared.LoadXml(Encoding.UTF8.GetString(this.transferData));
			var signatureElement = (XmlElement)this.document.ImportNode(prepared.DocumentElement, true);
			var namespaces = new XmlNamespaceManager(this.document.NameTable);
			namespaces.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
			var signatureValue = signatureElement.SelectSingleNode("ds:SignatureValue", namespaces);
			signatureValue.InnerText = Convert.ToBase64String(this.signature);
			var certificateNode = signatureElement.SelectSingleNode("ds:KeyInfo/ds:X509Data/ds:X509Certificate", namespaces) ?? throw new InvalidOperationException("The Signature's KeyInfo holds no certificate");
			var certificate = PKCertificate.Decode(Convert.FromBase64String(certificateNode.InnerText));
			this.place(signatureElement);

			var signedXml = new SignedXml(this.document);
			signedXml.LoadXml(signatureElement);
			if (!signedXml.CheckSignature(certificate.Certificate, true)) {
				throw new ValidationException("The XML signature does not verify: its references or its SignatureValue do not match");
			}
			var options = new CertificateValidationOptions { DownloadIssuers = !spec.Offline };
			this.validationConfigurator?.Invoke(options);
			ValidationResults.ValidateCertificate(certificate, spec.TrustArbitrator, options).ThrowIfInvalid("The signer's certificate");

			if (this.timestampRequester != null) {
				// The XAdES signature timestamp: over the canonical SignatureValue element.
				var transform = new XmlDsigExcC14NTransform();
				var valueDocument = new XmlDocument { PreserveWhitespace = true };
				valueDocument.AppendChild(valueDocument.ImportNode(signatureValue, true));
				transform.LoadInput(valueDocument);
				var digest = transform.GetDigestedOutput(System.Security.Cryptography.SHA256.Create());
				var token = this.timestampRequester.GetTimestamp(digest, DigestAlgorithm.SHA256);
				var id = signatureElement.GetAttribute("Id");
				var obj = this.document.CreateElement("ds", "Object", SignedXml.XmlDsigNamespaceUrl);
				var properties = (XmlElement)obj.AppendChild(this.document.CreateElement("xades", "QualifyingProperties", xadesNamespace));
				properties.SetAttribute("Target", "#" + id);
				var node = (XmlElement)properties;
				foreach (var name in new[] { "UnsignedProperties", "UnsignedSignatureProperties", "SignatureTimeStamp", "EncapsulatedTimeStamp" }) {
					node = (XmlElement)node.AppendChild(this.document.CreateElement("xades", name, xadesNamespace));
				}
				node.InnerText = Convert.ToBase64String(token);
				signatureElement.AppendChild(obj);
			}
		}

		public byte[] GetSignedXml() {
			return Encoding.UTF8.GetBytes(this.document.OuterXml);
		}
	}

	public class FullXmlSigner : XmlSigner {
		protected override void place(XmlElement signatureElement) {
			this.document.DocumentElement.AppendChild(signatureElement);
		}
	}

	public class XmlElementSigner : XmlSigner {

		private string elementId;

		public void SetToSignElementId(string elementId) {
			this.elementId = elementId;
		}

		protected override void place(XmlElement signatureElement) {
			var element = this.document.SelectNodes("//*").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("Id") == this.elementId) ?? throw new InvalidOperationException("No element with Id " + this.elementId);
			element.ParentNode.InsertAfter(signatureElement, element);
		}
	}
}
