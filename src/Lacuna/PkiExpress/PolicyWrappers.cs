using System;
using Lacuna.Pki;
using Lacuna.Pki.Cades;
using Lacuna.Pki.Pades;
using Lacuna.Pki.Xml;

namespace Lacuna.PkiExpress {
	/// <summary>
	/// Builds the policy from a spec or a factory of one and applies the overrides that are set.
	/// </summary>
	class CadesPolicyWrapper : ICadesPolicyMapper {

		private readonly Func<CadesPolicySpec> factory;

		public ITrustArbitrator OverrideTrustArbitrator { get; set; }
		public bool? OverrideIncludeCrlsInSignedData { get; set; }
		public InclusionLevel? OverrideIncludeCertificatesInSignedData { get; set; }

		/// <summary>
		/// The single spec is returned by every call, so overrides applied by GetPolicy stay on
		/// that object. The factory form builds a new spec per call only if the factory does.
		/// </summary>
		public CadesPolicyWrapper(CadesPolicySpec spec) : this(() => spec) { }

		public CadesPolicyWrapper(Func<CadesPolicySpec> factory) {
			this.factory = factory;
		}

		public CadesPolicySpec GetPolicy() {
			var spec = this.factory();
			if (this.OverrideTrustArbitrator != null) {
				spec.AddTrustArbitrator(this.OverrideTrustArbitrator, true);
			}
			// A null override keeps the policy's own value.
			spec.IncludeCrls = this.OverrideIncludeCrlsInSignedData ?? spec.IncludeCrls;
			spec.CertificateInclusion = this.OverrideIncludeCertificatesInSignedData ?? spec.CertificateInclusion;
			return spec;
		}
	}

	class PadesPolicyWrapper : IPadesPolicyMapper {

		private readonly PadesPolicySpec spec;

		public ITrustArbitrator OverrideTrustArbitrator { get; set; }
		public bool? OverrideEnableLtv { get; set; }

		public PadesPolicyWrapper(PadesPolicySpec spec) {
			this.spec = spec;
		}

		public PadesPolicySpec GetPolicy() {
			// This changes the stored spec. An override that is later set back to null leaves the
			// earlier overridden value in place.
			this.spec.TrustArbitrator = this.OverrideTrustArbitrator ?? this.spec.TrustArbitrator;
			this.spec.EnableLtv = this.OverrideEnableLtv ?? this.spec.EnableLtv;
			return this.spec;
		}
	}

	class XmlPolicyWrapper : IXmlPolicyMapper {

		private readonly XmlPolicySpec spec;

		public ITrustArbitrator OverrideTrustArbitrator { get; set; }
		public DigestAlgorithm PreferredDigestAlgorithm { get; set; }
		public bool Offline { get; set; }
		public bool IsCodSpec { get; set; }

		public XmlPolicyWrapper(XmlPolicySpec spec) {
			this.spec = spec;
		}

		public XmlPolicySpec GetPolicy() {
			this.spec.TrustArbitrator = this.OverrideTrustArbitrator ?? this.spec.TrustArbitrator;
			// DigestAlgorithm is a class, so null here means "keep the spec's algorithm".
			this.spec.DigestAlgorithm = this.PreferredDigestAlgorithm ?? this.spec.DigestAlgorithm;
			// Unlike the other settings, this always overwrites: a wrapper left at false turns off
			// an offline spec.
			this.spec.Offline = this.Offline;
			return this.spec;
		}
	}

	static class PkiUtil {
		/// <summary>
		/// Offline validation: no CA issuers' certificates are downloaded.
		/// </summary>
		public static void OfflineSignerConfigurator(CertificateValidationOptions options) {
			options.DownloadIssuers = false;
		}
	}

	/// <summary>
	/// Holds one nonce, found once.
	/// </summary>
	class MemoryNonceStore : INonceStore {

		private byte[] nonce;

		public MemoryNonceStore(byte[] nonce) {
			this.nonce = nonce;
		}

		/// <summary>
		/// A match clears the stored nonce, so each store serves a single successful check.
		/// </summary>
		public bool CheckAndRemove(byte[] nonce) {
			var found = ByteUtils.ByteArraySequenceEqual(this.nonce, nonce);
			if (found) {
				this.nonce = null;
			}
			return found;
		}
	}
}
