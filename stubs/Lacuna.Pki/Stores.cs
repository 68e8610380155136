// Stand-in for the outside PKI library's key stores: PKCS#12 files are written through
// BouncyCastle and read through .NET, the personal stores are .NET's X509Store.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Lacuna.Pki.Stores {

	public class Pkcs12Generator {

		private readonly Pkcs12Store store = new Pkcs12StoreBuilder()
			.SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
			.SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
			.Build();

		/// <summary>
		/// Adds the key with its certificates; the name becomes the entry's friendly name.
		/// </summary>
		public void AddKeyEntry(string name, RSA key, IEnumerable<PKCertificate> certificates) {
			var chain = certificates.Select(c => new X509CertificateEntry(DotNetUtilities.FromX509Certificate(c.Certificate))).ToArray();
			this.store.SetKeyEntry(name, new AsymmetricKeyEntry(DotNetUtilities.GetRsaKeyPair(key).Private), chain);
		}

		public byte[] Generate(string password) {
			using (var output = new MemoryStream()) {
				this.store.Save(output, password.ToCharArray(), new SecureRandom());
				return output.ToArray();
			}
		}
	}

	public class Pkcs12CertificateStore {

		private readonly X509Certificate2Collection certificates;

		private Pkcs12CertificateStore(X509Certificate2Collection certificates) {
			this.certificates = certificates;
		}

		public static Pkcs12CertificateStore Load(byte[] content, string password) {
			return new Pkcs12CertificateStore(X509CertificateLoader.LoadPkcs12Collection(content, password));
		}

		public List<PKCertificateWithKey> GetCertificatesWithKey() {
			return this.certificates.Where(c => c.HasPrivateKey).Select(c => new PKCertificateWithKey(c)).ToList();
		}
	}

	public class WindowsCertificateStore {

		private readonly StoreLocation location;

		private WindowsCertificateStore(StoreLocation location) {
			this.location = location;
		}

		public static WindowsCertificateStore LoadPersonalCurrentUser() {
			return new WindowsCertificateStore(StoreLocation.CurrentUser);
		}

		public static WindowsCertificateStore LoadPersonalLocalMachine() {
			return new WindowsCertificateStore(StoreLocation.LocalMachine);
		}

		public List<PKCertificateWithKey> GetCertificatesWithKey() {
			using (var store = new X509Store(StoreName.My, this.location)) {
				store.Open(OpenFlags.ReadOnly);
				return store.Certificates.Where(c => c.HasPrivateKey).Select(c => new PKCertificateWithKey(c)).ToList();
			}
		}
	}
}
