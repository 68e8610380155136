/*
 * Tests EditPdf on a blank two-page PDF with a changes file holding two marks. The first mark has
 * no page option and two text elements; the second is limited to page 2 and has one. textsPerPage
 * counts Tj operators per page, so {2, 3} means page 1 shows two texts and page 2 all three.
 */
using System.IO;
using System.Linq;
using Lacuna.PkiExpress;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace Security.Tests {

	public class EditPdfTests {

		private readonly ProgramRun p = new ProgramRun();

		public EditPdfTests() {
			var document = new PdfDocument();
			document.AddPage();
			document.AddPage();
			document.Save(this.p.Path("two.pdf"));
			File.WriteAllText(this.p.Path("changes.json"), @"{""Marks"": [
				{""Container"": {""Left"": 2, ""Top"": 20, ""Width"": 8, ""Height"": 3}, ""BorderWidth"": 2, ""BackgroundColor"": ""#FFFF99"",
				 ""Elements"": [{""RelativeContainer"": {""Left"": 0.3, ""Top"": 0.3, ""Width"": 7, ""Height"": 1}, ""Text"": ""Signed by Maria""},
				               {""RelativeContainer"": {""Left"": 0.3, ""Top"": 1.5, ""Width"": 7, ""Height"": 1}, ""Text"": ""Second line"", ""TextColor"": ""Red""}]},
				{""Container"": {""Left"": 12, ""Top"": 2, ""Width"": 6, ""Height"": 2}, ""PageOption"": ""SinglePage"", ""PageOptionNumber"": 2,
				 ""Elements"": [{""RelativeContainer"": {""Left"": 0.2, ""Top"": 0.2, ""Width"": 5, ""Height"": 1}, ""Text"": ""Only on page two""}]}]}");
		}

		private int[] textsPerPage(string pdf) {
			var document = PdfReader.Open(this.p.Path(pdf), PdfDocumentOpenMode.Import);
			return document.Pages.Cast<PdfPage>().Select(page => ContentReader.ReadContent(page).OfType<COperator>().Count(o => o.OpCode.Name == "Tj")).ToArray();
		}

		[Fact]
		public void DrawsMarksOnAllPagesOrOnOne() {
			Assert.Equal(0, this.p.Run("EditPdf", "two.pdf", "changes.json", "marked.pdf").Code);
			Assert.Equal(new[] { 2, 3 }, this.textsPerPage("marked.pdf"));
		}

		[Fact]
		public void OverwritesTheInputLeavingNoTemporaryFile() {
			Directory.CreateDirectory(this.p.Path("tmp"));
			// Config stores TempDir in settings under HOME, which is this ProgramRun's folder, so
			// the later runs use tmp for their temporary files.
			this.p.Run("Config", "-s", "TempDir=" + this.p.Path("tmp"));
			Assert.Equal(0, this.p.Run("EditPdf", "two.pdf", "changes.json", "-ow").Code);
			Assert.Equal(new[] { 2, 3 }, this.textsPerPage("two.pdf"));
			// The folder must stay empty both after a successful overwrite and after a failed one.
			Assert.Empty(Directory.GetFiles(this.p.Path("tmp")));
			File.WriteAllText(this.p.Path("bad.pdf"), "not a pdf");
			Assert.Equal((int)ReturnCodes.UnexpectedError, this.p.Run("EditPdf", "bad.pdf", "changes.json", "-ow").Code);
			Assert.Empty(Directory.GetFiles(this.p.Path("tmp")));
		}

		[Fact]
		public void TargetAndChangesErrorsFailWithTheirCode() {
			// Giving both an output name and -ow is a syntax error, and so is giving neither.
			Assert.Equal((int)ReturnCodes.BadSyntax, this.p.Run("EditPdf", "two.pdf", "changes.json", "out.pdf", "-ow").Code);
			Assert.Equal((int)ReturnCodes.BadSyntax, this.p.Run("EditPdf", "two.pdf", "changes.json").Code);
			File.WriteAllText(this.p.Path("bad.json"), "not json");
			Assert.Equal((int)ReturnCodes.BadPdfChanges, this.p.Run("EditPdf", "two.pdf", "bad.json", "out.pdf").Code);
		}
	}
}
