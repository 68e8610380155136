/*
 * Tests CompleteSig for PDF output. PreparePdf builds a one-page PDF in memory with an empty
 * signature field. Start signs the bytes that /ByteRange covers through the CAdES Start, then
 * rewraps those attributes as Pades transfer data. VerifiedSigner pulls the CMS out of /Contents
 * in the program's output and verifies it against the same covered bytes. PreparePdf uses no
 * random input, so each call yields identical bytes and offsets.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Lacuna.PkiExpress;
using Newtonsoft.Json;
using Org.BouncyCastle.Cms;
using Xunit;

namespace Security.Tests {

	public class CompleteSigPadesTests {

		private readonly ProgramRun p = new ProgramRun();
		private readonly X509Certificate2 user;

		public CompleteSigPadesTests() {
			var users = this.p.MakeCertificates();
			this.user = users[0];
		}

		/// <summary>
		/// A one-page PDF with a signature field whose /ByteRange frames a zero-filled /Contents.
		/// </summary>
		public static (byte[] Pdf, byte[] SignedBytes) PreparePdf() {
			var objects = new[] {
				"<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] /SigFlags 3 >> >>",
				"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
				"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Annots [4 0 R] >>",
				"<< /Type /Annot /Subtype /Widget /FT /Sig /T (Signature1) /Rect [0 0 0 0] /F 132 /P 3 0 R /V 5 0 R >>",
				"<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /ByteRange [0 0000000000 0000000000 0000000000] /Contents <" + new string('0', 16384) + "> >>",
			};
			var pdf = new StringBuilder("%PDF-1.7\n");
			// Records each object's offset before appending it, for the cross-reference table. The
			// text is ASCII only, so character offsets equal byte offsets.
			var offsets = objects.Select((o, i) => { var offset = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return offset; }).ToList();
			var xref = pdf.Length;
			// "0 6" covers the free entry 0 plus the five objects. Each entry holds a 10-digit
			// offset and a 5-digit generation, matching the order of the objects list.
			pdf.Append($"xref\n0 6\n0000000000 65535 f \n{string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n"))}trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
			var text = pdf.ToString();
			// Adding 10 to the index of "/Contents <" lands on the '<', and b is just past the
			// closing '>'. So the excluded span is the whole hex string with its delimiters. For
			// example, a match at 900 gives a = 910, and with 16384 digits the '>' sits at 27295,
			// so b = 27296.
			var a = text.IndexOf("/Contents <") + 10;
			var b = text.IndexOf('>', a) + 1;
			// Each value is padded to width 10, so the replacement is exactly as long as the zero
			// placeholder. Because of this, a, b and the xref offsets computed earlier stay valid.
			var bytes = Encoding.ASCII.GetBytes(text.Replace("[0 0000000000 0000000000 0000000000]", $"[0 {a,10} {b,10} {text.Length - b,10}]"));
			// The covered bytes are everything except the hex string: the first a bytes and all
			// bytes from b on.
			return (bytes, bytes.Take(a).Concat(bytes.Skip(b)).ToArray());
		}

		/// <summary>
		/// When signOther is given, the returned signature covers those bytes, while td.json is
		/// rewritten with attributes for the real covered bytes, so the program gets a mismatching
		/// signature.
		/// </summary>
		public static string Start(ProgramRun p, X509Certificate2 signer, string policy, string tsaUrl = null, byte[] signOther = null) {
			var (pdf, signedBytes) = PreparePdf();
			var signature = CompleteSigCadesTests.Start(p, signer, signOther ?? signedBytes, policy);
			if (signOther != null) {
				CompleteSigCadesTests.Start(p, signer, signedBytes, policy);
			}
			// Reads back the DER attributes that the CAdES Start just wrote, before td.json is
			// overwritten below in the Pades shape.
			var attributes = JsonConvert.DeserializeAnonymousType(File.ReadAllText(p.Path("td.json")), new { ToSignData = new byte[0] }).ToSignData;
			File.WriteAllBytes(p.Path("prepared.pdf"), pdf);
			var pkiTransferData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Pdf = pdf, Certificate = signer.RawData, SignedAttributes = attributes }));
			File.WriteAllText(p.Path("td.json"), JsonConvert.SerializeObject(new { Format = "Pades", Policy = policy, Certificate = signer.RawData, PkiTransferData = pkiTransferData, TsaUrl = tsaUrl }));
			return signature;
		}

		/// <summary>
		/// The CMS in the signed PDF's /Contents, checked against the bytes that /ByteRange frames.
		/// </summary>
		public static SignerInformation VerifiedSigner(byte[] pdf) {
			var (prepared, signedBytes) = PreparePdf();
			// Adding 11 skips past '<' to the first hex digit. All 16384 digits are read,
			// including zero padding after the CMS. Asn1InputStream reads only the first DER
			// object, so the trailing zero bytes are dropped.
			var a = Encoding.ASCII.GetString(prepared).IndexOf("/Contents <") + 11;
			var cms = new CmsSignedData(new CmsProcessableByteArray(signedBytes), new Org.BouncyCastle.Asn1.Asn1InputStream(Convert.FromHexString(Encoding.ASCII.GetString(pdf, a, 16384))).ReadObject().GetEncoded());
			var signer = cms.GetSignerInfos().GetSigners().Single();
			Assert.True(signer.Verify(cms.GetCertificates().EnumerateMatches(signer.SignerID).First()));
			return signer;
		}

		[Theory]
		[InlineData("", "-off")]
		[InlineData("pkibr-basic", "-tt")]
		public void SignsThePreparedPdf(string policy, string option) {
			var r = this.p.Run("CompleteSig", "prepared.pdf", "td.json", Start(this.p, this.user, policy), "out.pdf", "-tr", "ca.cer", option);
			Assert.Equal(0, r.Code);
			VerifiedSigner(File.ReadAllBytes(this.p.Path("out.pdf")));
		}

		[Fact]
		public void FailingChecksWriteNothing() {
			// The signature covers bytes 1, 2, 3 instead of the PDF's covered bytes, so completion
			// fails.
			var other = Start(this.p, this.user, "", null, new byte[] { 1, 2, 3 });
			Assert.Equal((int)ReturnCodes.UnexpectedError, this.p.Run("CompleteSig", "prepared.pdf", "td.json", other, "out.pdf", "-tr", "ca.cer", "-off").Code);
			// A policy that asks for a network step is rejected with -off, and neither failure may
			// leave out.pdf behind.
			Assert.Equal((int)ReturnCodes.PolicyRequiresNetwork, this.p.Run("CompleteSig", "prepared.pdf", "td.json", Start(this.p, this.user, "pades-basic"), "out.pdf", "-off").Code);
			Assert.False(File.Exists(this.p.Path("out.pdf")));
		}
	}
}
