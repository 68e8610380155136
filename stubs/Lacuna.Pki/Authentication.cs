// Stand-in for the outside PKI library's certificate login: the nonce store, the signature over
// the nonce (RSA PKCS#1 v1.5 with SHA-256) and the certificate's validation.
using System.Security.Cryptography;

namespace Lacuna.Pki {

	public interface INonceStore {
		/// <summary>
		/// True when the nonce is in the store; it is taken out, so it is found once.
		/// </summary>
		bool CheckAndRemove(byte[] nonce);
	}

	public class PKCertificateAuthentication {

		private readonly INonceStore nonceStore;

		public PKCertificateAuthentication(INonceStore nonceStore) {
			this.nonceStore = nonceStore;
		}

		public ValidationResults Complete(byte[] nonce, byte[] certificate, byte[] signature, ITrustArbitrator trustArbitrator, out PKCertificate pkCertificate) {
			pkCertificate = PKCertificate.Decode(certificate);
			var results = new ValidationResults();
			results.Check(this.nonceStore.CheckAndRemove(nonce), "Nonce", "Nonce issued by this server");
			var signatureValid = pkCertificate.PublicKey.VerifyData(nonce, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			results.Check(signatureValid, "Signature", signatureValid ? "Signature over the nonce verified" : "The signature over the nonce does not match the certificate's key");
			var certificateResults = ValidationResults.ValidateCertificate(pkCertificate, trustArbitrator, null);
			results.Errors.AddRange(certificateResults.Errors);
			results.PassedChecks.AddRange(certificateResults.PassedChecks);
			return results;
		}
	}
}
