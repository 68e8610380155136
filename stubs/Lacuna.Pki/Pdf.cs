// Stand-in for the outside PKI library's PDF marks: boxes with a border, a background and text
// drawn on the pages through PdfSharpCore, with the machine's DejaVu fonts.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Lacuna.RestPki.Api.PadesSignature;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf.IO;

namespace Lacuna.Pki.Pdf {

	/// <summary>
	/// How a mark's positions are measured: in centimetres or points from the page's top-left
	/// corner; with a page optimization, they scale from that page size to each page's own.
	/// </summary>
	public class PdfCoordinatesSystem {

		public PadesPageOptimizationModel PageOptimization { get; set; }
		public PadesMeasurementUnits MeasurementUnits { get; set; }

		private double toPoints(double value) {
			return this.MeasurementUnits == PadesMeasurementUnits.Centimeters ? value * 72 / 2.54 : value;
		}

		internal XRect ToPageRect(PadesVisualRectangleModel r, double left, double top, double pageWidth, double pageHeight, out double scale) {
			var scaleX = this.PageOptimization == null ? 1 : pageWidth / this.toPoints(this.PageOptimization.Width);
			var scaleY = this.PageOptimization == null ? 1 : pageHeight / this.toPoints(this.PageOptimization.Height);
			scale = Math.Min(scaleX, scaleY);
			return new XRect(left + this.toPoints(r.Left) * scaleX, top + this.toPoints(r.Top) * scaleY, this.toPoints(r.Width) * scaleX, this.toPoints(r.Height) * scaleY);
		}
	}

	public class PdfTextElement {
		public PadesVisualRectangleModel RelativeContainer { get; set; }
		public string Text { get; set; }
		public double FontSize { get; set; }
		public Color TextColor { get; set; }
	}

	public class PdfMark {
		public PdfCoordinatesSystem CoordinatesSystem { get; set; }
		public PadesVisualRectangleModel Container { get; set; }
		public double BorderWidth { get; set; }
		public Color BorderColor { get; set; }
		public Color BackgroundColor { get; set; }
		public PdfMarkPageOptions PageOption { get; set; }
		public int PageOptionNumber { get; set; }
		public List<PdfTextElement> Elements { get; set; } = new List<PdfTextElement>();
	}

	public class PdfMarker {

		private readonly List<PdfMark> marks = new List<PdfMark>();

		public bool ThrowIfSignedPdf { get; set; } = true;

		public void AddMark(PdfMark mark) {
			this.marks.Add(mark);
		}

		public void WriteMarks(Stream input, Stream output) {
			var content = new MemoryStream();
			input.CopyTo(content);
			if (this.ThrowIfSignedPdf && Encoding.ASCII.GetString(content.ToArray()).Contains("/ByteRange")) {
				throw new InvalidOperationException("The PDF is signed: marks would break its signatures");
			}
			content.Position = 0;
			var document = PdfReader.Open(content, PdfDocumentOpenMode.Modify);
			for (var i = 0; i < document.PageCount; i++) {
				var page = document.Pages[i];
				using (var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append)) {
					foreach (var mark in this.marks) {
						if (mark.PageOption == PdfMarkPageOptions.SinglePage && mark.PageOptionNumber != i + 1) {
							continue;
						}
						double scale;
						var box = mark.CoordinatesSystem.ToPageRect(mark.Container, 0, 0, page.Width.Point, page.Height.Point, out scale);
						if (mark.BackgroundColor.A > 0) {
							graphics.DrawRectangle(new XSolidBrush(toXColor(mark.BackgroundColor)), box);
						}
						if (mark.BorderWidth > 0) {
							graphics.DrawRectangle(new XPen(toXColor(mark.BorderColor), mark.BorderWidth * scale), box);
						}
						foreach (var element in mark.Elements) {
							var rect = mark.CoordinatesSystem.ToPageRect(element.RelativeContainer, box.X, box.Y, page.Width.Point, page.Height.Point, out scale);
							var font = new XFont("DejaVu Sans", element.FontSize * scale);
							graphics.DrawString(element.Text ?? string.Empty, font, new XSolidBrush(toXColor(element.TextColor)), rect, XStringFormats.TopLeft);
						}
					}
				}
			}
			document.Save(output, false);
		}

		private static XColor toXColor(Color c) {
			return XColor.FromArgb(c.A, c.R, c.G, c.B);
		}
	}
}
