/*
 * Tests the command-line front end. Config settings persist across runs through HOME, and command
 * and key names are matched without case. Malformed arguments or an unknown command exit with
 * BadSyntax, and a missing command lists the commands.
 */
using System.IO;
using Lacuna.PkiExpress;
using Xunit;

namespace Security.Tests {

	public class RunnerTests {

		[Fact]
		public void ConfigSetsListsAndGetsSettingsAcrossRuns() {
			var p = new ProgramRun();
			var set = p.Run("Config", "-s", "TsaUrl=https://tsa.example:8080/", "--set", "TempDir=/tmp/x");
			Assert.Equal(0, set.Code);
			Assert.Contains("TsaUrl = https://tsa.example:8080/.", set.Out);
			// The listing sorts keys by name and pads them to the longest one. Entries that were
			// never set, such as HttpTimeout, appear only with -e.
			Assert.Contains("TempDir = /tmp/x\nTsaUrl  = https://tsa.example:8080/\n", p.Run("Config").Out);
			// Lowercase command and key names are accepted, and -g prints only the value.
			Assert.Equal("https://tsa.example:8080/\n", p.Run("config", "-g", "tsaurl").Out);
			Assert.Contains("HttpTimeout", p.Run("Config", "-e").Out);
			Assert.DoesNotContain("HttpTimeout", p.Run("Config").Out);
		}

		[Theory]
		[InlineData("Config", "-s", "NoSuch=1")]
		[InlineData("Config", "-s", "TsaUrl")]
		[InlineData("Config", "-nosuch")]
		[InlineData("Config", "-s")]
		[InlineData("Config", "extra")]
		[InlineData("CreatePfx", "only-one")]
		[InlineData("NoSuchCommand")]
		public void BadSyntaxExitsWithItsCode(params string[] args) {
			var r = new ProgramRun().Run(args);
			Assert.Equal((int)ReturnCodes.BadSyntax, r.Code);
		}

		[Fact]
		public void ArgumentCountErrorPrintsTheSyntax() {
			Assert.Contains("CompleteAuth <nonce> <certificate> <signature>", new ProgramRun().Run("CompleteAuth", "a", "b").Err);
		}

		[Fact]
		public void NoCommandListsTheCommands() {
			var r = new ProgramRun().Run();
			Assert.Equal(0, r.Code);
			Assert.Contains("EditPdf", r.Out);
		}
	}
}
