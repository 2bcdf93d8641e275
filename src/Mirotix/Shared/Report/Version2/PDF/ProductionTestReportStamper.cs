/*
 * Decorates the production report pages. When the document opens, it writes the contractor name
 * and details at the head of the first page. At the end of each page it draws the logos, the page
 * number, a footer line of text and a rule along the bottom margin. The caller must set the
 * contractor fields before the document opens, since OnOpenDocument reads them at that moment.
 */
using System;

namespace Mirotix.Shared.Report.Version2.PDF {
	using iTextSharp.text;
	using iTextSharp.text.pdf;


	public class ProductionTestReportStamper : PdfPageEventHelper {
		PdfStyle m_style;
		StringFormatter m_sf;

		public iTextSharp.text.Image ContractorLogo { get; set; }
		public string ContractorName { get; set; }
		public string ContractorDetails { get; set; }

		public ProductionTestReportStamper(PdfStyle style, StringFormatter sf) {
			m_style = style;
			m_sf = sf;
		}

		public override void OnOpenDocument(PdfWriter writer, Document document) {
			if (!String.IsNullOrEmpty(ContractorName)) {
				Paragraph par = new Paragraph(new Phrase(ContractorName, m_style.Header));
				par.Alignment = Element.ALIGN_LEFT;
				par.IndentationLeft = 54;
				par.SetLeading(0f, 1.1f);
				// The negative spacing pulls the name up toward the top. Leading is 1.1 times the
				// font size, with no fixed part.
				par.SpacingBefore = -15;
				document.Add(par);
			}

			if (!String.IsNullOrEmpty(ContractorDetails)) {
				Paragraph par = new Paragraph(new Phrase(ContractorDetails, m_style.Header));
				par.Alignment = Element.ALIGN_LEFT;
				par.IndentationLeft = 54;
				par.SetLeading(0f, 1.1f);
				par.SpacingAfter = 5;
				document.Add(par);
			}
		}

		public override void OnEndPage(PdfWriter writer, Document document) {
			// OnEndPage passes no total, so each page shows its number alone.
			StampPage(writer.DirectContent, document.PageSize, document.PageNumber);
		}

		public void StampPage(PdfContentByte over, Rectangle pageSize, int pageNumber, int totalPages = -1) {
			// Saving and restoring the graphics state keeps the fill, stroke, font and line width
			// set here from carrying over into page content.
			over.SaveState();

			{
				var img = AbstractPdfReport.GetEmbeddedImage("dalrenia_hires_logo.png");
				img.ScaleToFit(127, 20);
				// This logo sits at the bottom left, its top 5 points below the footer rule.
				img.SetAbsolutePosition(30, m_style.MarginBottom - 5 - img.ScaledHeight);
				over.AddImage(img);
			} {
				var img = AbstractPdfReport.GetEmbeddedImage("gardezo_hires_logo.png");
				img.ScaleToFit(150, 41);
				// Scaled to fit 150 by 41 points and placed 60 points in from the right edge and
				// 20 down from the top.
				img.SetAbsolutePosition(pageSize.Width - img.ScaledWidth - 60, pageSize.Height - 20 - img.ScaledHeight);
				over.AddImage(img);
			}

			if (ContractorLogo != null) {
				// The contractor logo mirrors it on the left. It is rescaled on every page, always
				// to the same bounds.
				ContractorLogo.ScaleToFit(150, 41);
				ContractorLogo.SetAbsolutePosition(60, pageSize.Height - 20 - ContractorLogo.ScaledHeight);
				over.AddImage(ContractorLogo);
			}

			over.BeginText();
			over.SetColorFill(BaseColor.Black);
			over.SetFontAndSize(m_style.BaseFont, 8);
			// With a positive total, the translated format receives the page number and the total.
			// Otherwise the bare number is placed slightly off the page centre.
			if (totalPages > 0) {
				over.SetTextMatrix(pageSize.Width / 2 - 30, m_style.MarginBottom - 15);
				over.ShowText(string.Format(m_sf.T("Report_PageNumber"), pageNumber, totalPages));
			} else {
				over.SetTextMatrix(pageSize.Width / 2 - 5, m_style.MarginBottom - 15);
				over.ShowText(pageNumber.ToString());
			}

			over.SetColorFill(m_style.FooterColor);
			over.SetFontAndSize(m_style.BaseFont, 11);
			over.SetTextMatrix(pageSize.Width - 135, m_style.MarginBottom - 15);
			over.ShowText("www.gardezo.com");
			over.EndText();
			over.SetLineWidth(1.5f);
			over.SetColorStroke(m_style.FooterColor);
			// The rule runs at MarginBottom, 30 points in from each side.
			over.MoveTo(30, m_style.MarginBottom);
			over.LineTo(pageSize.Width - 30, m_style.MarginBottom);
			over.Stroke();

			over.RestoreState();
		}
	}
}
