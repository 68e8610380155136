// Stand-in for the outside PKI library's CAdES signer and policies: it joins a signature made
// elsewhere with the signed attributes it was made over into a CMS SignedData, through
// BouncyCastle's ASN.1 classes. The ICP-Brasil policies' own rules are not rebuilt: their specs
// are plain data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using AlgorithmIdentifier = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier;
using X509CertificateStructure = Org.BouncyCastle.Asn1.X509.X509CertificateStructure;
using Org.BouncyCastle.Security;
using BcAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace Lacuna.Pki.Cades {

	public enum InclusionLevel {
		EndCertificate,
		ChainExceptRoot,
		Chain,
	}

	public interface ICadesPolicyMapper {
		CadesPolicySpec GetPolicy();
	}

	public class CadesPolicySpec {

		public class AttributeGenerationSpec { }
		public class AttributeValidationSpec { }

		public List<DigestAlgorithm> DigestAlgorithms { get; set; } = new List<DigestAlgorithm> { DigestAlgorithm.SHA256 };
		public List<SignatureAlgorithm> SignatureAlgorithms { get; set; } = new List<SignatureAlgorithm> { SignatureAlgorithm.GetInstanceByName("SHA256WithRSA") };
		public CadesPolicySpec SignatureTimestampPolicy { get; set; }
		public AttributeGenerationSpec AttributeGeneration { get; set; } = new AttributeGenerationSpec();
		public AttributeValidationSpec AttributeValidation { get; set; } = new AttributeValidationSpec();
		public InclusionLevel CertificateInclusion { get; set; } = InclusionLevel.Chain;
		/// <summary>
		/// Kept only: revocation is not checked here, so no CRLs are at hand to include.
		/// </summary>
		public bool IncludeCrls { get; set; }
		public LinkedTrustArbitrator TrustArbitrator { get; private set; } = new LinkedTrustArbitrator();

		public void AddTrustArbitrator(ITrustArbitrator arbitrator, bool clearExisting) {
			if (clearExisting) {
				this.TrustArbitrator = new LinkedTrustArbitrator();
			}
			this.TrustArbitrator.Add(arbitrator);
		}

		public static CadesPolicySpec GetCadesBes(ITrustArbitrator arbitrator) {
			var spec = new CadesPolicySpec();
			spec.AddTrustArbitrator(arbitrator, true);
			return spec;
		}

		public static CadesPolicySpec GetCadesT(ITrustArbitrator arbitrator) {
			var spec = GetCadesBes(arbitrator);
			spec.SignatureTimestampPolicy = GetCadesBes(arbitrator);
			return spec;
		}

		public static class PkiBrazil {
			/// <summary>
			/// The ICP-Brasil basic policy with the Brazilian trust list; its option is kept only.
			/// </summary>
			public static CadesPolicySpec GetAdrBasicaV22(bool option) {
				return GetCadesBes(TrustArbitrators.PkiBrazil);
			}
		}
	}

	public static class CadesPoliciesForGeneration {

		public static CadesPolicySpec GetPkiBrazilAdrBasica() {
			return CadesPolicySpec.GetCadesBes(TrustArbitrators.PkiBrazil);
		}

		public static CadesPolicySpec GetPkiBrazilAdrTempo() {
			return CadesPolicySpec.GetCadesT(TrustArbitrators.PkiBrazil);
		}

		public static CadesPolicySpec GetPkiBrazilAdrCompleta() {
			return CadesPolicySpec.GetCadesT(TrustArbitrators.PkiBrazil);
		}
	}

	public class CadesSigner {

		private byte[] data;
		private SignedData coSigned;
		private PKCertificate certificate;
		private ICadesPolicyMapper policy;
		private ITimestampRequester timestampRequester;
		private bool encapsulateContent = true;
		private Action<CertificateValidationOptions> validationConfigurator;
		private byte[] signature;
		private byte[] signedAttributes;
		private byte[] result;

		public void SetDataToSign(byte[] data) { this.data = data; }
		public void SetSignatureToCoSign(byte[] cms) { this.coSigned = SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(cms)).Content); }
		public void SetSigningCertificate(PKCertificate certificate) { this.certificate = certificate; }
		public void SetPolicy(ICadesPolicyMapper policy) { this.policy = policy; }
		public void SetTimestampRequester(ITimestampRequester timestampRequester) { this.timestampRequester = timestampRequester; }
		public void SetEncapsulatedContent(bool encapsulate) { this.encapsulateContent = encapsulate; }
		public void SetCertificateValidationConfigurator(Action<CertificateValidationOptions> configurator) { this.validationConfigurator = configurator; }

		/// <summary>
		/// The signature made elsewhere and the DER signed attributes (SET OF Attribute) it was
		/// made over.
		/// </summary>
		public void SetPrecomputedSignature(byte[] signature, byte[] signedAttributes) {
			this.signature = signature;
			this.signedAttributes = signedAttributes;
		}

		public void ComputeSignature() {
			var spec = this.policy.GetPolicy();
			var content = (this.coSigned?.EncapContentInfo.Content as Asn1OctetString)?.GetOctets();
			var signedData = this.data ?? content ?? throw new InvalidOperationException("The CMS holds no signed data: give it with the data file option");
			var chain = new List<X509Certificate2>();
			var extra = this.coSigned?.Certificates?.Cast<Asn1Encodable>().Select(c => X509CertificateLoader.LoadCertificate(c.GetEncoded()));
			var signerInfo = CmsSignerInfo.Build(this.certificate, spec.DigestAlgorithms[0], this.signedAttributes, this.signature, signedData, spec.TrustArbitrator, this.validationConfigurator, this.timestampRequester, extra, chain);
			var certificates = spec.CertificateInclusion == InclusionLevel.EndCertificate ? chain.Take(1) : spec.CertificateInclusion == InclusionLevel.ChainExceptRoot ? chain.Where(c => !ValidationResults.IsSelfIssued(c)) : chain;
			var encapsulated = this.coSigned?.EncapContentInfo ?? new ContentInfo(CmsObjectIdentifiers.Data, this.encapsulateContent ? new BerOctetString(signedData) : null);
			this.result = CmsSignerInfo.Join(this.coSigned, encapsulated, signerInfo, certificates);
		}

		public byte[] GetSignature() {
			return this.result;
		}
	}

	/// <summary>
	/// Shared by the CAdES and PAdES signers: checks a signature made elsewhere and builds its
	/// SignerInfo and the SignedData that holds it.
	/// </summary>
	internal static class CmsSignerInfo {

		internal static SignerInfo Build(PKCertificate certificate, DigestAlgorithm digestAlgorithm, byte[] signedAttributes, byte[] signature, byte[] signedData, ITrustArbitrator trust, Action<CertificateValidationOptions> configurator, ITimestampRequester timestampRequester, IEnumerable<X509Certificate2> extraCertificates, List<X509Certificate2> chain) {
			var attributes = Asn1Set.GetInstance(signedAttributes);
			var messageDigest = new AttributeTable(attributes)[CmsAttributes.MessageDigest] ?? throw new ValidationException("The signed attributes hold no message digest");
			if (!Asn1OctetString.GetInstance(messageDigest.AttrValues[0]).GetOctets().SequenceEqual(digestAlgorithm.ComputeHash(signedData))) {
				throw new ValidationException("The message digest of the signed attributes does not match the signed data");
			}
			if (!certificate.PublicKey.VerifyData(signedAttributes, signature, digestAlgorithm.HashAlgorithmName, RSASignaturePadding.Pkcs1)) {
				throw new ValidationException("The signature does not match the signed attributes and the signer's key");
			}
			var options = new CertificateValidationOptions();
			configurator?.Invoke(options);
			ValidationResults.ValidateCertificate(certificate, trust, options, extraCertificates, chain).ThrowIfInvalid("The signer's certificate");

			Asn1Set unsigned = null;
			if (timestampRequester != null) {
				var token = timestampRequester.GetTimestamp(digestAlgorithm.ComputeHash(signature), digestAlgorithm);
				unsigned = new DerSet(new BcAttribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(token))));
			}
			var bcCertificate = DotNetUtilities.FromX509Certificate(certificate.Certificate);
			return new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(bcCertificate.CertificateStructure)),
				new AlgorithmIdentifier(new DerObjectIdentifier(digestAlgorithm.Oid), DerNull.Instance), attributes,
				new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), new DerOctetString(signature), unsigned);
		}

		/// <summary>
		/// The encoded SignedData with the signer beside those of the co-signed one, if any.
		/// </summary>
		internal static byte[] Join(SignedData coSigned, ContentInfo encapsulated, SignerInfo signerInfo, IEnumerable<X509Certificate2> certificates) {
			var digestAlgorithms = new Asn1EncodableVector();
			var certificateSet = new Asn1EncodableVector();
			var signerInfos = new Asn1EncodableVector();
			if (coSigned != null) {
				digestAlgorithms.AddAll(coSigned.DigestAlgorithms);
				certificateSet.AddAll(coSigned.Certificates);
				signerInfos.AddAll(coSigned.SignerInfos);
			}
			if (!digestAlgorithms.Any(a => a.Equals(signerInfo.DigestAlgorithm))) {
				digestAlgorithms.Add(signerInfo.DigestAlgorithm);
			}
			foreach (var certificate in certificates) {
				var encoded = X509CertificateStructure.GetInstance(certificate.RawData);
				if (!certificateSet.Any(c => c.Equals(encoded))) {
					certificateSet.Add(encoded);
				}
			}
			signerInfos.Add(signerInfo);
			var signedData = new SignedData(new DerSet(digestAlgorithms), encapsulated, new DerSet(certificateSet), null, new DerSet(signerInfos));
			return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
		}
	}
}
