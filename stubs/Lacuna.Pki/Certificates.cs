// Stand-in for the outside PKI library's certificates, algorithms and settings: it holds the
// members that the program calls and hands the work on to .NET's System.Security.Cryptography.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lacuna.Pki {

	public class PKCertificate {

		internal X509Certificate2 Certificate { get; }

		internal PKCertificate(X509Certificate2 certificate) {
			this.Certificate = certificate;
		}

		/// <summary>
		/// Reads a certificate in DER or PEM form.
		/// </summary>
		public static PKCertificate Decode(byte[] content) {
			return new PKCertificate(X509CertificateLoader.LoadCertificate(content));
		}

		public Name SubjectName => new Name(this.Certificate.SubjectName);
		public Name IssuerName => new Name(this.Certificate.IssuerName);
		public string SerialNumber => this.Certificate.SerialNumber;
		public DateTime ValidityStart => this.Certificate.NotBefore;
		public DateTime ValidityEnd => this.Certificate.NotAfter;
		public byte[] EncodedValue => this.Certificate.RawData;
		public byte[] ThumbprintSHA1 => this.Certificate.GetCertHash();
		internal RSA PublicKey => this.Certificate.GetRSAPublicKey();
	}

	public class Name {

		private readonly X500DistinguishedName name;

		internal Name(X500DistinguishedName name) {
			this.name = name;
		}

		public string CommonName => this.name.EnumerateRelativeDistinguishedNames().Where(r => r.GetSingleElementType().Value == "2.5.4.3").Select(r => r.GetSingleElementValue()).LastOrDefault();

		public override string ToString() {
			return this.name.Name;
		}
	}

	public class PKCertificateWithKey {

		internal X509Certificate2 CertificateWithKey { get; }

		internal PKCertificateWithKey(X509Certificate2 certificate) {
			this.CertificateWithKey = certificate;
		}

		public PKCertificate Certificate => new PKCertificate(this.CertificateWithKey);
	}

	public class DigestAlgorithm {

		public static readonly DigestAlgorithm SHA1 = new DigestAlgorithm("SHA-1", "1.3.14.3.2.26", HashAlgorithmName.SHA1);
		public static readonly DigestAlgorithm SHA256 = new DigestAlgorithm("SHA-256", "2.16.840.1.101.3.4.2.1", HashAlgorithmName.SHA256);
		public static readonly DigestAlgorithm SHA384 = new DigestAlgorithm("SHA-384", "2.16.840.1.101.3.4.2.2", HashAlgorithmName.SHA384);
		public static readonly DigestAlgorithm SHA512 = new DigestAlgorithm("SHA-512", "2.16.840.1.101.3.4.2.3", HashAlgorithmName.SHA512);
		private static readonly DigestAlgorithm[] all = { SHA1, SHA256, SHA384, SHA512 };

		public string Name { get; }
		public string Oid { get; }
		internal HashAlgorithmName HashAlgorithmName { get; }

		private DigestAlgorithm(string name, string oid, HashAlgorithmName hashAlgorithmName) {
			this.Name = name;
			this.Oid = oid;
			this.HashAlgorithmName = hashAlgorithmName;
		}

		public static bool TryGetInstanceByOid(string oid, out DigestAlgorithm algorithm) {
			algorithm = all.FirstOrDefault(a => a.Oid == oid);
			return algorithm != null;
		}

		/// <summary>
		/// Finds "SHA-256", "SHA256" or "sha256" alike.
		/// </summary>
		public static bool TryGetInstanceByName(string name, out DigestAlgorithm algorithm) {
			algorithm = all.FirstOrDefault(a => string.Equals(a.Name.Replace("-", ""), name?.Replace("-", ""), StringComparison.OrdinalIgnoreCase));
			return algorithm != null;
		}

		internal byte[] ComputeHash(byte[] data) {
			return CryptographicOperations.HashData(this.HashAlgorithmName, data);
		}
	}

	public class SignatureAlgorithm {

		private static readonly SignatureAlgorithm[] all = {
			new SignatureAlgorithm("SHA1WithRSA", "1.2.840.113549.1.1.5", DigestAlgorithm.SHA1),
			new SignatureAlgorithm("SHA256WithRSA", "1.2.840.113549.1.1.11", DigestAlgorithm.SHA256),
			new SignatureAlgorithm("SHA384WithRSA", "1.2.840.113549.1.1.12", DigestAlgorithm.SHA384),
			new SignatureAlgorithm("SHA512WithRSA", "1.2.840.113549.1.1.13", DigestAlgorithm.SHA512),
		};

		public string Name { get; }
		public string Oid { get; }
		public DigestAlgorithm DigestAlgorithm { get; }

		private SignatureAlgorithm(string name, string oid, DigestAlgorithm digestAlgorithm) {
			this.Name = name;
			this.Oid = oid;
			this.DigestAlgorithm = digestAlgorithm;
		}

		public static SignatureAlgorithm GetInstanceByOid(string oid) {
			return all.FirstOrDefault(a => a.Oid == oid) ?? throw new ArgumentException("Unknown signature algorithm OID: " + oid);
		}

		public static SignatureAlgorithm GetInstanceByName(string name) {
			return all.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Unknown signature algorithm: " + name);
		}
	}

	public static class PkiUtil {
		public static byte[] DecodeHexString(string s) {
			return Convert.FromHexString(s);
		}
	}

	public static class ByteUtils {
		public static bool ByteArraySequenceEqual(byte[] a, byte[] b) {
			return a != null && b != null && a.SequenceEqual(b);
		}
	}

	/// <summary>
	/// Timeouts of the library's network requests. Revocation is not checked by this stand-in, so
	/// CrlDownloadTimeout is only kept.
	/// </summary>
	public static class PkiConfig {
		public static TimeSpan CrlDownloadTimeout { get; set; } = TimeSpan.FromSeconds(30);
		public static TimeSpan CAIssuersDownloadTimeout { get; set; } = TimeSpan.FromSeconds(30);
		public static TimeSpan TimestampRequestTimeout { get; set; } = TimeSpan.FromSeconds(30);
	}
}
