using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using Lacuna.Pki;
using Lacuna.Pki.Pdf;
using Lacuna.PkiExpress.ConsoleOutput;
using Lacuna.RestPki.Api;
using Lacuna.RestPki.Api.PadesSignature;

namespace Lacuna.PkiExpress {

	/// <summary>
	/// The changes file of EditPdf.
	/// </summary>
	class PdfChangesModel {
		/// <summary>
		/// Starts empty, so a model whose Marks is never set holds no marks rather than null.
		/// </summary>
		public PadesPageOptimizationModel PageOptimization { get; set; }
		public List<PdfMarkModel> Marks { get; set; } = new List<PdfMarkModel>();
	}

	/// <summary>
	/// Conversions between the library's entities and the API models.
	/// </summary>
	static class ModelExtensions {

		/// <summary>
		/// With fillContent, the model also carries the certificate's encoding.
		/// </summary>
		public static CertificateModel ToModel(this PKCertificate cert, bool fillContent) {
			return new CertificateModel {
				SubjectDisplayName = cert.SubjectName.ToString(),
				IssuerDisplayName = cert.IssuerName.ToString(),
				SerialNumber = cert.SerialNumber,
				ValidityStart = cert.ValidityStart,
				ValidityEnd = cert.ValidityEnd,
				Thumbprint = Util.GetThumbprint(cert),
				Content = fillContent ? cert.EncodedValue : null,
			};
		}

		public static ValidationResultsModel ToModel(this ValidationResults results) {
			// Keeps only the type and message of each item, in the given order.
			List<ValidationItemModel> toModels(List<ValidationItem> items) => items.Select(i => new ValidationItemModel { Type = i.Type, Message = i.Message }).ToList();
			return new ValidationResultsModel {
				Errors = toModels(results.Errors),
				Warnings = toModels(results.Warnings),
				PassedChecks = toModels(results.PassedChecks),
			};
		}

		public static void AddConsoleOutputItems(this CertificateModel cert, ConsoleOutputTable table) {
			table.AddRow("Subject", cert.SubjectDisplayName);
			table.AddRow("Issuer", cert.IssuerDisplayName);
			table.AddRow("Serial number", cert.SerialNumber);
			// The "s" format is sortable and the same in every culture (yyyy-MM-ddTHH:mm:ss), with
			// no time zone.
			table.AddRow("Valid from", cert.ValidityStart.ToString("s"));
			table.AddRow("Valid until", cert.ValidityEnd.ToString("s"));
			table.AddRow("Thumbprint", cert.Thumbprint);
		}

		public static void WriteConsoleOutput(this ValidationResultsModel results, ConsoleOutputBuilder output) {
			// Groups always print in this order. An empty group still prints its title, as
			// "Warnings: none".
			foreach (var (title, items) in new[] { ("Errors", results.Errors), ("Warnings", results.Warnings), ("Passed checks", results.PassedChecks) }) {
				output.AppendLine(title + ":" + (items.Any() ? string.Empty : " none"));
				foreach (var item in items) {
					output.AppendLine("- " + item.Message);
				}
			}
		}

		public static RSAParameters ToRSAParameters(this RSAParametersModel model) {
			// Each part is copied as given, so the private parts come along when the model has
			// them.
			return new RSAParameters {
				Modulus = model.Modulus,
				Exponent = model.Exponent,
				D = model.D,
				P = model.P,
				Q = model.Q,
				DP = model.DP,
				DQ = model.DQ,
				InverseQ = model.InverseQ,
			};
		}

		/// <summary>
		/// Colours are HTML colours ("#RRGGBB" or a name); a mark with no background colour has
		/// none.
		/// </summary>
		public static PdfMark ToEntity(this PdfMarkModel model, PdfCoordinatesSystem coordinates, CommonOptions options, PKCertificate certificate) {
			// Only the background has a null-or-empty fallback, to transparent. Border and text
			// colours go straight to FromHtml. Elements must not be null, since Select on it
			// throws.
			return new PdfMark {
				CoordinatesSystem = coordinates,
				Container = model.Container,
				BorderWidth = model.BorderWidth,
				BorderColor = ColorTranslator.FromHtml(model.BorderColor),
				BackgroundColor = string.IsNullOrEmpty(model.BackgroundColor) ? Color.Transparent : ColorTranslator.FromHtml(model.BackgroundColor),
				PageOption = model.PageOption,
				PageOptionNumber = model.PageOptionNumber,
				Elements = model.Elements.Select(e => new PdfTextElement { RelativeContainer = e.RelativeContainer, Text = e.Text, FontSize = e.FontSize, TextColor = ColorTranslator.FromHtml(e.TextColor) }).ToList(),
			};
		}
	}
}
