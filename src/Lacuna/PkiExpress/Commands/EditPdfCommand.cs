/*
 * Adds visual marks to a PDF as described by a JSON changes file, writing them to a new file or,
 * with --overwrite, over the input. Each mark is converted using a coordinate system in
 * centimetres with the page optimization from the JSON. PdfMarker writes all marks in one pass and
 * is allowed to process PDFs that are already signed. When overwriting, the input stays open for
 * reading while the output is written, so the result goes to a temporary file in the user temp
 * directory first and is then copied over the input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lacuna.Pki;
using Lacuna.Pki.Pdf;
using Lacuna.PkiExpress.ConsoleOutput;
using Lacuna.RestPki.Api;
using Lacuna.RestPki.Api.PadesSignature;
using Newtonsoft.Json;
using Serilog;

namespace Lacuna.PkiExpress.Commands {
	class EditPdfCommand : Command<EditPdfCommandOptions> {

		private static ILogger logger = Log.ForContext<Program>();

		public override string Name => "EditPdf";

		public override string Description => "Adds or removes visual representations (marks) from a PDF file intended for signature.";

		public override int MinArguments => 2;
		public override int? MaxArguments => 3;

		public override IEnumerable<string> Syntax => new[] { LocationAssemblyAppExeArg + " " + Name +
															  " <pdf-to-mark|pdf-marked> <changes> [<marked-pdf>]",
															  "Example:",
															  ""
													   };

		protected override IEnumerable<string> Execute(List<string> arguments, EditPdfCommandOptions options) {
			var pdfArg = arguments[0];
			var changesFile = arguments[1];
			var newPdf = arguments.Count > 2 ? arguments[2] : null;
			// Exactly one of an output path or -ow must be given: giving both fails, and so does
			// giving neither.
			if (string.IsNullOrEmpty(newPdf) != options.Overwrite) {
				throw new BadSyntaxException("-ow must be specified if and only if the marked PDF is not provided");
			}
			var changes = Util.ReadFileText(changesFile, Encoding.UTF8);

			PdfChangesModel pdfChangesModel;
			try {
				pdfChangesModel = JsonConvert.DeserializeObject<PdfChangesModel>(changes);
			} catch (Exception ex) {
				// Invalid JSON is reported with BadPdfChanges; the parser's message is included in
				// the text, but the exception itself is not attached.
				throw new CommandException("Error parsing JSON: " + ex.Message, ReturnCodes.BadPdfChanges);
			}

			var pdfMarker = new PdfMarker {
				ThrowIfSignedPdf = false
			};
			var coordinatesSystem = new PdfCoordinatesSystem { PageOptimization = pdfChangesModel.PageOptimization, MeasurementUnits = PadesMeasurementUnits.Centimeters };
			foreach (var mark in pdfChangesModel.Marks) {
				pdfMarker.AddMark(mark.ToEntity(coordinatesSystem, options, null));
			}

			// if we have the path for a file to be written to, write to that file
			if (newPdf != null) {
				using (var input = Util.OpenFileRead(pdfArg)) {
					using (var output = Util.OpenFileWrite(newPdf)) {
						pdfMarker.WriteMarks(input, output);
					}
				}
			} else {
				// otherwise, write to a temporary file and copy it over the original
				var tempFile = Path.Combine(Configuration.ConfigManager.UserTempDir, Guid.NewGuid().ToString());

				try {
					using (var input = Util.OpenFileRead(pdfArg)) {
						using (var output = File.Create(tempFile)) {
							pdfMarker.WriteMarks(input, output);
						}
					}

					// The original is replaced only after WriteMarks has finished without
					// throwing; if writing fails, the input file is left unchanged.
					File.Copy(tempFile, pdfArg, true);
				} finally {
					// The temp file is deleted whether or not the PDF was replaced; if it cannot
					// be deleted, this is only logged.
					try {
						// Cleanup runs whether or not the copy succeeded.
						File.Delete(tempFile);
					} catch (Exception ex) {
						logger.Information(ex, "Error deleting temporary file after editing PDF. Ignored");
					}
				}
			}

			return null;
		}

	}

	class EditPdfCommandOptions : CommonOptions {

		[Attributes.LongName("overwrite")]
		[Attributes.ShortName("ow")]
		public bool Overwrite { get; set; }

	}
}
