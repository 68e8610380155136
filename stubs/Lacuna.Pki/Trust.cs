// Stand-in for the outside PKI library's trust and certificate validation: chains are built with
// .NET's X509Chain from the certificates at hand (and, unless offline, their CA issuers' URLs);
// revocation is not checked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Lacuna.Pki {

	public interface ITrustArbitrator {
		bool IsRootTrusted(PKCertificate root);
		/// <summary>
		/// Roots that chains may need beside the certificates at hand.
		/// </summary>
		IEnumerable<PKCertificate> Roots { get; }
	}

	public class TrustedRoots : ITrustArbitrator {

		private readonly List<PKCertificate> roots;

		public TrustedRoots(params PKCertificate[] roots) {
			this.roots = roots.ToList();
		}

		public bool IsRootTrusted(PKCertificate root) {
			return this.roots.Any(r => ByteUtils.ByteArraySequenceEqual(r.ThumbprintSHA1, root.ThumbprintSHA1));
		}

		public IEnumerable<PKCertificate> Roots => this.roots;
	}

	public class LinkedTrustArbitrator : ITrustArbitrator {

		private readonly List<ITrustArbitrator> arbitrators = new List<ITrustArbitrator>();

		public void Add(ITrustArbitrator arbitrator) {
			this.arbitrators.Add(arbitrator);
		}

		public bool IsRootTrusted(PKCertificate root) {
			return this.arbitrators.Any(a => a.IsRootTrusted(root));
		}

		public IEnumerable<PKCertificate> Roots => this.arbitrators.SelectMany(a => a.Roots);
	}

	public static class TrustArbitrators {

		/// <summary>
		/// The roots of the machine's own root store.
		/// </summary>
		public static ITrustArbitrator Windows { get; } = new SystemRoots();

		/// <summary>
		/// The Brazilian PKI's trust list is not rebuilt in this stand-in: it trusts no root.
		/// </summary>
		public static ITrustArbitrator PkiBrazil { get; } = new TrustedRoots();

		private class SystemRoots : ITrustArbitrator {

			public IEnumerable<PKCertificate> Roots => new PKCertificate[0];

			public bool IsRootTrusted(PKCertificate root) {
				using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine)) {
					store.Open(OpenFlags.ReadOnly);
					return store.Certificates.Find(X509FindType.FindByThumbprint, root.Certificate.Thumbprint, false).Count > 0;
				}
			}
		}
	}

	public class CertificateValidationOptions {
		public bool DownloadIssuers { get; set; } = true;
	}

	public class ValidationItem {
		public string Type { get; set; }
		public string Message { get; set; }
	}

	public class ValidationResults {

		public List<ValidationItem> Errors { get; } = new List<ValidationItem>();
		public List<ValidationItem> Warnings { get; } = new List<ValidationItem>();
		public List<ValidationItem> PassedChecks { get; } = new List<ValidationItem>();
		public bool IsValid => this.Errors.Count == 0;

		internal void Check(bool passed, string type, string message) {
			(passed ? this.PassedChecks : this.Errors).Add(new ValidationItem { Type = type, Message = message });
		}

		internal void ThrowIfInvalid(string what) {
			if (!this.IsValid) {
				throw new ValidationException(what + " is not valid: " + string.Join("; ", this.Errors.Select(e => e.Message)));
			}
		}

		/// <summary>
		/// Checks the certificate's validity and that its chain, built from the certificates at
		/// hand, ends at a root that the arbitrator trusts.
		/// </summary>
		internal static ValidationResults ValidateCertificate(PKCertificate certificate, ITrustArbitrator trust, CertificateValidationOptions options, IEnumerable<X509Certificate2> extraCertificates = null, List<X509Certificate2> chainCertificates = null) {
			var results = new ValidationResults();
			var now = DateTime.Now;
			results.Check(now >= certificate.ValidityStart && now <= certificate.ValidityEnd, "CertificateValidity", "Certificate validity from " + certificate.ValidityStart + " to " + certificate.ValidityEnd);
			using (var chain = new X509Chain()) {
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority | X509VerificationFlags.IgnoreNotTimeValid;
				chain.ChainPolicy.DisableCertificateDownloads = !(options?.DownloadIssuers ?? true);
				chain.ChainPolicy.UrlRetrievalTimeout = PkiConfig.CAIssuersDownloadTimeout;
				chain.ChainPolicy.ExtraStore.AddRange((extraCertificates ?? new X509Certificate2[0]).Concat(trust.Roots.Select(r => r.Certificate)).ToArray());
				chain.Build(certificate.Certificate);
				chainCertificates?.AddRange(chain.ChainElements.Select(e => e.Certificate));
				var problems = chain.ChainElements.SelectMany(e => e.ChainElementStatus).Where(s => (s.Status & ~(X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain | X509ChainStatusFlags.NotTimeValid)) != 0).ToList();
				results.Check(problems.Count == 0, "CertificateChain", problems.Count == 0 ? "Certificate chain built" : "Certificate chain: " + string.Join(", ", problems.Select(p => p.StatusInformation.Trim())));
				var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
				var trusted = IsSelfIssued(root) && trust.IsRootTrusted(new PKCertificate(root));
				results.Check(trusted, "TrustedRoot", trusted ? "Root trusted: " + root.Subject : "The certificate chain does not reach a trusted root (last certificate: " + root.Subject + ")");
			}
			return results;
		}

		internal static bool IsSelfIssued(X509Certificate2 certificate) {
			return certificate.SubjectName.RawData.SequenceEqual(certificate.IssuerName.RawData);
		}
	}

	public class ValidationException : Exception {
		public ValidationException(string message) : base(message) { }
	}
}
