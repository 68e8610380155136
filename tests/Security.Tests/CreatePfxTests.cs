/*
 * Tests CreatePfx, which takes key text and a certificate file and writes PKCS#12 bytes to
 * standard output. The constructor saves a self-signed certificate for a new key. assertPfx loads
 * the captured output with the expected password, requires a private key, and compares the RSA
 * modulus with that key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lacuna.PkiExpress;
using Newtonsoft.Json;
using Xunit;

namespace Security.Tests {

	public class CreatePfxTests {

		private readonly ProgramRun p = new ProgramRun();
		private readonly RSA key = RSA.Create(2048);

		public CreatePfxTests() {
			var request = new CertificateRequest("CN=Maria Silva", this.key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			File.WriteAllBytes(this.p.Path("cert.cer"), request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).RawData);
		}

		private void assertPfx(string keyText, string password, params string[] options) {
			var r = this.p.Run(new[] { "CreatePfx", keyText, "cert.cer" }.Concat(options));
			Assert.Equal(0, r.Code);
			var pfx = X509CertificateLoader.LoadPkcs12(r.Bytes, password);
			Assert.True(pfx.HasPrivateKey);
			Assert.Equal(this.key.ExportParameters(false).Modulus, pfx.GetRSAPublicKey().ExportParameters(false).Modulus);
		}

		[Fact]
		public void PacksAnXmlKeyWithThePassword() {
			// The key is given as RSA XML with its private parts.
			this.assertPfx(this.key.ToXmlString(true), "s3cret", "-pwd", "s3cret");
		}

		[Fact]
		public void ReadsJsonAndCapiKeysAndDefaultsToAnEmptyPassword() {
			// Serializing RSAParameters gives JSON with Base64 byte arrays. The CSP blob is then
			// given both as Base64 and as hex, and every form must produce the same key.
			var parameters = this.key.ExportParameters(true);
			this.assertPfx(JsonConvert.SerializeObject(parameters), "");
			var capi = new RSACryptoServiceProvider();
			capi.ImportParameters(parameters);
			this.assertPfx(Convert.ToBase64String(capi.ExportCspBlob(true)), "");
			this.assertPfx(Convert.ToHexString(capi.ExportCspBlob(true)), "");
		}

		[Theory]
		[InlineData("not a key", (int)ReturnCodes.BadKeyFormat)]
		[InlineData("<RSAKeyValue><Modulus>", (int)ReturnCodes.BadKey)]
		[InlineData("{\"Modulus\":\"AQ==\",\"InverseQ\":\"AQ==\"}", (int)ReturnCodes.BadKey)]
		[InlineData("00ff", (int)ReturnCodes.BadKey)]
		public void BadKeysFailWithTheirCode(string keyText, int code) {
			Assert.Equal(code, this.p.Run("CreatePfx", keyText, "cert.cer").Code);
		}

		[Fact]
		public void MissingCertificateFailsWithFileNotFound() {
			Assert.Equal((int)ReturnCodes.FileNotFound, this.p.Run("CreatePfx", this.key.ToXmlString(true), "missing.cer").Code);
		}
	}
}
