/*
 * Tests CompleteSig for CMS output by doing the start step in the test itself. Start DER-encodes a
 * signed-attribute set over the data, writes it with the signer certificate and options into
 * td.json, and returns the RSA signature over those exact attribute bytes. That signature is the
 * program's argument. Outputs are parsed and verified with BouncyCastle. The PDF and timestamp
 * tests reuse Start to build their transfer data.
 */
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lacuna.PkiExpress;
using Newtonsoft.Json;
using Org.BouncyCastle.Cms;
using Xunit;

namespace Security.Tests {

	public class CompleteSigCadesTests {

		private readonly ProgramRun p = new ProgramRun();
		private readonly X509Certificate2 user, second;
		private readonly byte[] data = System.Text.Encoding.UTF8.GetBytes("hello, signed world");

		public CompleteSigCadesTests() {
			var users = this.p.MakeCertificates("Test User", "Second");
			(this.user, this.second) = (users[0], users[1]);
			File.WriteAllBytes(this.p.Path("doc.txt"), this.data);
		}

		/// <summary>
		/// Writes transfer data as the start step would and returns the signature over its
		/// signed attributes (content-type and message-digest).
		/// </summary>
		public static string Start(ProgramRun p, X509Certificate2 signer, byte[] data, string policy, bool detached = false, string tsaUrl = null, string tsaBasicAuth = null, string tsaToken = null) {
			// DER is needed because the returned signature covers these exact bytes, and the
			// program has to embed the same attributes for the result to verify.
			var w = new AsnWriter(AsnEncodingRules.DER);
			using (w.PushSetOf()) {
				using (w.PushSequence()) {
					w.WriteObjectIdentifier("1.2.840.113549.1.9.3");
					using (w.PushSetOf()) { w.WriteObjectIdentifier("1.2.840.113549.1.7.1"); }
				}
				using (w.PushSequence()) {
					w.WriteObjectIdentifier("1.2.840.113549.1.9.4");
					// The message-digest value is SHA-256 of the data passed in. If that data
					// differs from the file given to the program, the digest and the signature no
					// longer match.
					using (w.PushSetOf()) { w.WriteOctetString(SHA256.HashData(data)); }
				}
			}
			var attributes = w.Encode();
			// Json.NET writes the byte arrays as Base64 strings. Unused TSA fields are written as
			// JSON null.
			File.WriteAllText(p.Path("td.json"), JsonConvert.SerializeObject(new { Format = "Cades", Policy = policy, Certificate = signer.RawData, ToSignData = attributes, Detached = detached, TsaUrl = tsaUrl, TsaBasicAuth = tsaBasicAuth, TsaToken = tsaToken }));
			return Convert.ToBase64String(signer.GetRSAPrivateKey().SignData(attributes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}

		/// <summary>
		/// Counts the signers whose signature verifies with the embedded certificate that matches
		/// their SignerID. First throws when no certificate matches, so a missing certificate fails
		/// the test rather than lowering the count.
		/// </summary>
		private static int verifiedSigners(byte[] cms) {
			var signed = new CmsSignedData(cms);
			var certificates = signed.GetCertificates();
			return signed.GetSignerInfos().GetSigners().Count(s => s.Verify(certificates.EnumerateMatches(s.SignerID).First()));
		}

		[Fact]
		public void SignsWithTheContentInsideThenCoSigns() {
			var r = this.p.Run("CompleteSig", "doc.txt", "td.json", Start(this.p, this.user, this.data, ""), "doc.p7s", "--trust-root", "ca.cer");
			Assert.Equal(0, r.Code);
			Assert.Contains("\"SubjectDisplayName\": \"CN=Test User\"", r.Out);
			var cms = File.ReadAllBytes(this.p.Path("doc.p7s"));
			var content = new MemoryStream();
			new CmsSignedData(cms).SignedContent.Write(content);
			Assert.Equal(this.data, content.ToArray());
			Assert.Equal(1, verifiedSigners(cms));

			// Takes the first output as input and signs with the second user, so a correct
			// co-signature leaves two signers that both verify.
			r = this.p.Run("CompleteSig", "doc.p7s", "td.json", Start(this.p, this.second, this.data, "cades-bes"), "co.p7s", "-tr", "ca.cer", "-off");
			Assert.Equal(0, r.Code);
			Assert.Equal(2, verifiedSigners(File.ReadAllBytes(this.p.Path("co.p7s"))));
		}

		[Fact]
		public void DetachedSignatureIsCoSignedWithTheDataFile() {
			this.p.Run("CompleteSig", "doc.txt", "td.json", Start(this.p, this.user, this.data, "cades-bes", true), "det.p7s", "-tr", "ca.cer");
			Assert.Null(new CmsSignedData(File.ReadAllBytes(this.p.Path("det.p7s"))).SignedContent);
			var r = this.p.Run("CompleteSig", "det.p7s", "td.json", Start(this.p, this.second, this.data, ""), "co.p7s", "-tr", "ca.cer", "--data-file", "doc.txt");
			Assert.Equal(0, r.Code);
			// The detached CMS carries no content, so the data has to be supplied here for the
			// signatures to verify.
			var cms = new CmsSignedData(new CmsProcessableByteArray(this.data), File.ReadAllBytes(this.p.Path("co.p7s")));
			Assert.Equal(2, cms.GetSignerInfos().GetSigners().Count(s => s.Verify(cms.GetCertificates().EnumerateMatches(s.SignerID).First())));
		}

		[Theory]
		[InlineData("other bytes", "", "-tr", "ca.cer", (int)ReturnCodes.UnexpectedError)]
		[InlineData("", "", "-tc", "-tt", (int)ReturnCodes.UnexpectedError)]
		[InlineData("", "nosuch", "-tr", "ca.cer", (int)ReturnCodes.BadPolicy)]
		[InlineData("", "cades-t", "-off", "-tt", (int)ReturnCodes.PolicyRequiresNetwork)]
		[InlineData("", "", "-tsrt", "abc", (int)ReturnCodes.InvalidTimeoutValue)]
		public void FailingChecksWriteNothing(string signedOther, string policy, string option, string value, int code) {
			// Each row breaks one check: a signature over other bytes, untrusted chain options, an
			// unknown policy, a timestamp policy with -off, or a non-numeric -tsrt value. In every
			// case no output file may be left behind.
			var signature = Start(this.p, this.user, this.data, policy);
			if (signedOther != "") {
				signature = Start(this.p, this.user, System.Text.Encoding.UTF8.GetBytes(signedOther), policy);
				// Rewrites td.json with the attributes for the real data, so only the returned
				// signature is over other bytes.
				Start(this.p, this.user, this.data, policy);
			}
			Assert.Equal(code, this.p.Run("CompleteSig", "doc.txt", "td.json", signature, "out.p7s", option, value).Code);
			Assert.False(File.Exists(this.p.Path("out.p7s")));
		}
	}
}
