/*
 * Tests CompleteSig for XML signatures. Start computes a real SignedXml signature over the fixed
 * document, blanks its SignatureValue, and stores the Signature element in td.json. It returns the
 * removed value for the program to put back. verifies reloads the output and checks it with the
 * user's certificate, optionally after changing the text of one element.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Lacuna.PkiExpress;
using Newtonsoft.Json;
using Xunit;

namespace Security.Tests {

	public class CompleteSigXmlTests {

		private const string xml = "<doc>\n  <n Id=\"n1\">one</n>\n  <n Id=\"n2\">two</n>\n</doc>";
		private readonly ProgramRun p = new ProgramRun();
		private readonly X509Certificate2 user;

		public CompleteSigXmlTests() {
			var users = this.p.MakeCertificates();
			this.user = users[0];
			File.WriteAllText(this.p.Path("doc.xml"), xml);
		}

		/// <summary>
		/// Writes the transfer data with the Signature element as a start step prepares it and
		/// returns the signature over its SignedInfo.
		/// </summary>
		public static string Start(ProgramRun p, X509Certificate2 signer, string elementId, string policy = "", string tsaUrl = null) {
			// PreserveWhitespace keeps the newlines and indentation, so the digests match the
			// bytes of doc.xml as it was written.
			var document = new XmlDocument { PreserveWhitespace = true };
			document.LoadXml(xml);
			var signedXml = new SignedXml(document) { SigningKey = signer.GetRSAPrivateKey() };
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			// A null id gives an empty URI covering the whole document, with the
			// enveloped-signature transform so the Signature element is left out of its own
			// digest. Otherwise the reference covers only the element with that Id.
			var reference = new Reference(elementId == null ? "" : "#" + elementId) { DigestMethod = SignedXml.XmlDsigSHA256Url };
			if (elementId == null) {
				reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			}
			signedXml.AddReference(reference);
			signedXml.KeyInfo.AddClause(new KeyInfoX509Data(signer));
			signedXml.ComputeSignature();
			var signature = signedXml.GetXml();
			var value = signature["SignatureValue"].InnerText;
			// The program receives this value as its signature argument and must insert it into
			// the prepared element.
			signature["SignatureValue"].InnerText = "";
			File.WriteAllText(p.Path("td.json"), JsonConvert.SerializeObject(new { Format = "Xml", Policy = policy, Certificate = signer.RawData, XmlElementId = elementId, PkiTransferData = System.Text.Encoding.UTF8.GetBytes(signature.OuterXml), TsaUrl = tsaUrl }));
			return value;
		}

		private bool verifies(string file, string change = null) {
			var document = new XmlDocument { PreserveWhitespace = true };
			document.LoadXml(File.ReadAllText(this.p.Path(file)));
			var signedXml = new SignedXml(document);
			signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
			if (change != null) {
				// The change is made after LoadXml, and CheckSignature resolves the references
				// against the document at check time, so editing a covered element makes the check
				// fail.
				document.SelectSingleNode("//*[@Id='" + change + "']").InnerText = "changed";
			}
			// Passing true checks only the signature with this certificate's key, without
			// validating the certificate chain.
			return signedXml.CheckSignature(this.user, true);
		}

		[Fact]
		public void SignsTheWholeDocument() {
			Assert.Equal(0, this.p.Run("CompleteSig", "doc.xml", "td.json", Start(this.p, this.user, null), "out.xml", "-tr", "ca.cer").Code);
			Assert.True(this.verifies("out.xml"));
			Assert.False(this.verifies("out.xml", "n2"));
		}

		[Fact]
		public void SignsOneElementAlone() {
			Assert.Equal(0, this.p.Run("CompleteSig", "doc.xml", "td.json", Start(this.p, this.user, "n1"), "out.xml", "-tr", "ca.cer").Code);
			// Only n1 is referenced, so changing n2 keeps the signature valid while changing n1
			// breaks it.
			Assert.True(this.verifies("out.xml", "n2"));
			Assert.False(this.verifies("out.xml", "n1"));
		}

		[Fact]
		public void SignatureOverOtherBytesFailsAndWritesNothing() {
			// This value signs the SignedInfo for n2. td.json is then rewritten for n1, so the
			// value cannot match.
			var other = Start(this.p, this.user, "n2");
			Start(this.p, this.user, "n1");
			Assert.Equal((int)ReturnCodes.UnexpectedError, this.p.Run("CompleteSig", "doc.xml", "td.json", other, "out.xml", "-tr", "ca.cer").Code);
			Assert.False(File.Exists(this.p.Path("out.xml")));
		}
	}
}
