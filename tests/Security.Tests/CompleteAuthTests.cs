/*
 * Exercises the CompleteAuth command end to end. The constructor issues a user certificate under a
 * new CA, writes it to user.cer, and signs the fixed nonce bytes with the user's key. Each test
 * then passes the URL-safe nonce text, the certificate file and that Base64 signature to the
 * program, and checks its output or exit code. Each test instance builds its own ProgramRun, so
 * each test gets a fresh folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lacuna.PkiExpress;
using Xunit;

namespace Security.Tests {

	public class CompleteAuthTests {

		private readonly ProgramRun p = new ProgramRun();
		// URL-safe Base64 "AQID----____..." with no padding.
		private readonly byte[] nonce = { 1, 2, 3, 0xfb, 0xef, 0xbe, 0xff, 0xff, 0xff, 4, 5, 6, 7, 8, 9, 10 };
		private readonly string nonceArg;
		private readonly string signature;

		public CompleteAuthTests() {
			var users = this.p.MakeCertificates();
			var user = users[0];
			File.WriteAllBytes(this.p.Path("user.cer"), user.RawData);
			// Maps standard Base64 to the URL-safe alphabet and strips the '=' padding, so the
			// program must undo both steps to recover the signed bytes.
			this.nonceArg = Convert.ToBase64String(this.nonce).Replace('+', '-').Replace('/', '_').TrimEnd('=');
			// The signature covers the raw nonce bytes, not their text form.
			this.signature = Convert.ToBase64String(user.GetRSAPrivateKey().SignData(this.nonce, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}

		[Fact]
		public void TrustedSignatureOverTheUrlSafeNonceHasNoErrors() {
			var r = this.p.Run("CompleteAuth", this.nonceArg, "user.cer", this.signature, "--trust-root", "ca.cer");
			Assert.Equal(0, r.Code);
			Assert.Contains("CN=Test User", r.Out);
			Assert.Contains("Errors: none", r.Out);
		}

		[Fact]
		public void UntrustedRootAndWrongSignatureAreErrors() {
			Assert.Contains("does not reach a trusted root", this.p.Run("CompleteAuth", this.nonceArg, "user.cer", this.signature, "-tc").Out);
			// "AAAA" is a different nonce from the one signed, so the signature check fails while
			// the chain check passes. That is why the trust-root message must be absent.
			var other = this.p.Run("CompleteAuth", "AAAA", "user.cer", this.signature, "-tr", "ca.cer").Out;
			Assert.Contains("signature over the nonce does not match", other);
			Assert.DoesNotContain("reach a trusted root", other);
		}

		[Fact]
		public void NonceStoreAcceptsEachNonceOnce() {
			Directory.CreateDirectory(this.p.Path("ns"));
			// An empty file named after the nonce marks it as issued. The successful run deletes
			// it, so the same nonce is rejected with NonceNotFound afterwards.
			File.WriteAllText(this.p.Path("ns/" + this.nonceArg), "");
			Assert.Contains("Errors: none", this.p.Run("CompleteAuth", this.nonceArg, "user.cer", this.signature, "-tr", "ca.cer", "-ns", "ns").Out);
			Assert.False(File.Exists(this.p.Path("ns/" + this.nonceArg)));
			Assert.Equal((int)ReturnCodes.NonceNotFound, this.p.Run("CompleteAuth", this.nonceArg, "user.cer", this.signature, "-ns", "ns").Code);
			Assert.Equal((int)ReturnCodes.DirectoryNotFound, this.p.Run("CompleteAuth", this.nonceArg, "user.cer", this.signature, "-ns", "nodir").Code);
			// The signature argument is not valid Base64, so this run fails before any nonce store
			// is involved.
			Assert.Equal((int)ReturnCodes.BadSignature, this.p.Run("CompleteAuth", this.nonceArg, "user.cer", "not*a*signature").Code);
		}
	}
}
