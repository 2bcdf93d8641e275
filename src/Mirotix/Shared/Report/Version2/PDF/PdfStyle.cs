/*
 * Holds the fonts, colours, margins and cell settings for a PDF report, and builds iTextSharp
 * tables, cells and phrases that use them. The constructor picks one embedded font by walking the
 * culture's parent chain, and builds every Font field from that one BaseFont. All CreateTable
 * overloads end in the width-array version. Cells come from CreateCell. Both paths go through
 * StyleCell, so default cells and explicit cells look alike. AddTableRow fills rows through
 * CreateCell, and every titled table from one style shares a single header-painting event object.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Mirotix.Platform;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2.PDF
{
  public class PdfStyle
  {
    /// <summary>
    /// CreateTable reads this: Portrait gives tables 80 percent of the page width, and any other
    /// value gives 85.
    /// </summary>
    public Orientation Layout;

    // Page layout
    public float Margin;
    public float MarginTop;
    public float MarginBottom;

    // Generic table style
    public float TableCellPadding;
    public float TableBorderWidth;

    public BaseColor BorderColor;
    public BaseColor FooterColor;

    /// <summary>
    /// Set once in the constructor from an embedded resource, and every Font field below is built
    /// on it. Assigning a new BaseFont later does not change the fonts already made.
    /// </summary>
    public BaseFont BaseFont;

    public Font Header;
    public Font Footer;
    public Font H1;
    public Font H2;
    public Font TH;
    public Font TD;
    public Font P;
    public Font I;
    public Font Subscript;
    public Font VR;
    public Font HR;

    public Font PassFailLarge;

    /// <summary>
    /// Builds the manifest resource name that CreateFont loads. It depends on the assembly search
    /// registered in the static constructor.
    /// </summary>
    private string GetFontPath(string name)
    {
      return "IVAApp.Report." + name;
    }

    /// <summary>
    /// Holds no state, so one instance can serve every titled table this style creates.
    /// </summary>
    TableHeaderStamper m_tableStamper = new TableHeaderStamper();

    static PdfStyle()
    {
      // Lets BaseFont find the fonts embedded in this assembly by their resource names.
      BaseFont.AddToResourceSearch(typeof(PdfStyle).Assembly);
    }

    /// <summary>
    /// Paints a filled and stroked band behind the top row of a titled table. It draws on the
    /// background canvas, so the title text stays on top of it.
    /// </summary>
    public class TableHeaderStamper : IPdfPTableEvent
    {
      public void TableLayout(PdfPTable table, float[][] widths, float[] heights, int headerRows, int rowStart, PdfContentByte[] canvases)
      {

        PdfContentByte cb = canvases[PdfPTable.BACKGROUNDCANVAS];
        // SaveState and RestoreState keep the colour and line width changes from leaking into
        // later drawing on the shared canvas.
        cb.SaveState();
        // widths[0] holds the x edges of the first row's columns, so its first and last entries
        // give the row's left and right edges. heights[0] is the top y. Example: a top at 700
        // gives a 20-high band from 678 to 698, which lies inside the 32.5-high title row.
        float x = widths.First().First();
        float y = heights.First() - 22;
        float w = widths.First().Last() - x;
        float h = 20;
        cb.Rectangle(x, y, w, h);
        cb.SetRgbColorFill(88, 172, 37);
        cb.Fill();
        cb.Rectangle(x, y, w, h);
        cb.SetLineWidth(0.5f);
        cb.SetRgbColorFill(0, 0, 0);
        cb.Stroke();
        cb.RestoreState();
      }
    }

    public PdfStyle(Orientation layout, CultureInfo culture)
    {
      this.Layout = layout;
      this.Margin = 10;
      this.MarginTop = 80;
      this.MarginBottom = 50;

      this.TableCellPadding = 2;
      this.TableBorderWidth = 0.5f;
      this.BorderColor = BaseColor.Black;
      FooterColor = new BaseColor(66, 166, 42);

      CultureInfo language = culture;

      bool isChinese = false;
      // Walks up the Parent chain, so any culture below the neutral "zh" culture matches. The loop
      // stops at a match, at null, or at InvariantCulture, whose Parent is itself and would
      // otherwise loop forever. A null culture skips the loop and gets the default fonts.
      while (!isChinese && language != null && language != CultureInfo.InvariantCulture)
      {
        isChinese = language.Name == "zh";
        language = language.Parent;
      }

      // Uses the same sizes as the default branch, but every font is NORMAL. The early return
      // keeps the default branch from overwriting these fonts.
      if (isChinese)
      {
        string font_path = GetFontPath("msyh.ttf");
        this.BaseFont = BaseFont.CreateFont(font_path, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
        this.Header = new Font(BaseFont, 14);
        this.Footer = new Font(BaseFont, 14);
        this.H1 = new Font(BaseFont, 22);
        this.H2 = new Font(BaseFont, 14, Font.NORMAL, BaseColor.White);
        this.P = new Font(BaseFont, 12);
        this.I = new Font(BaseFont, 12);
        this.TH = new Font(BaseFont, 12);
        this.TD = new Font(BaseFont, 12);
        this.Subscript = new Font(BaseFont, 8);
        this.VR = new Font(BaseFont, 14, Font.NORMAL, BorderColor);
        this.HR = new Font(BaseFont, 22, Font.NORMAL, BorderColor);
        this.PassFailLarge = new Font(BaseFont, 36);
        return;
      }

      string TTFPath = GetFontPath("CALIBRI.TTF");

      this.BaseFont = BaseFont.CreateFont(TTFPath, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
      this.Header = new Font(BaseFont, 14, Font.ITALIC);
      this.Footer = new Font(BaseFont, 14, Font.ITALIC);
      this.H1 = new Font(BaseFont, 22, Font.BOLD);
      this.H2 = new Font(BaseFont, 14, Font.BOLD, BaseColor.White);
      this.P = new Font(BaseFont, 12);
      this.I = new Font(BaseFont, 12, Font.ITALIC);
      this.TH = new Font(BaseFont, 12, Font.BOLD);
      this.TD = new Font(BaseFont, 12);
      this.Subscript = new Font(BaseFont, 8);
      this.VR = new Font(BaseFont, 14, Font.BOLD, BorderColor);
      this.HR = new Font(BaseFont, 22, Font.BOLD, BorderColor);
      this.PassFailLarge = new Font(BaseFont, 36, Font.BOLD);
    }

    public PdfPTable CreateTable(float[] relativeWidths)
    {

      PdfPTable table = new PdfPTable(relativeWidths);
      // Rows may break across pages, but SplitLate first moves a row that does not fit onto the
      // next page, and splits it only if it is still too tall there.
      table.SplitRows = true;
      table.SplitLate = true;
      table.SpacingBefore = 15;

      // Styling DefaultCell gives cells added as plain text the same padding, border and alignment
      // as cells from CreateCell.
      StyleCell(table.DefaultCell);

      table.WidthPercentage = Layout == Orientation.Portrait ? 80 : 85;

      return table;
    }

    public PdfPTable CreateTable(int columns)
    {
      // Gives equal relative widths. Example: 3 columns give {1,1,1}, so each column takes a third
      // of the table width.
      float[] relativeWidths = new float[columns];

      for (int i = 0; i < columns; i++)
      {
        relativeWidths[i] = 1;
      }

      return CreateTable(relativeWidths);
    }

    public PdfPTable CreateTable(object[] columns, float[] relativeWidths = null)
    {
      return CreateTable(null, columns, relativeWidths);
    }

    public PdfPTable CreateTable(string title, int columns)
    {
      PdfPTable table = CreateTable(columns);
      if (!string.IsNullOrWhiteSpace(title))
      {
        table.AddCell(new PdfPCell(new Phrase(title, H2))
        {
          Border = 0,
          FixedHeight = 32.5f,
          HorizontalAlignment = Element.ALIGN_LEFT,
          Colspan = columns,
          PaddingLeft = 10
        });
        // The stamper paints the band under the title row. This overload sets no HeaderRows, so
        // the title is not repeated on later pages.
        table.TableEvent = m_tableStamper;
      }

      return table;
    }

    /// <summary>
    /// Throws when widths are given and their count differs from the column count. The title row,
    /// if any, and the grey header row are added here, and both are repeated as a header on later
    /// pages.
    /// </summary>
    public PdfPTable CreateTable(string title, object[] columns, float[] relativeWidths = null)
    {
      PdfPTable table;

      if (relativeWidths != null)
      {
        if (relativeWidths.Length != columns.Length)
        {
          throw new ArgumentException("Column count does not match relative width count");
        }

        table = CreateTable(relativeWidths);
      }
      else
      {
        table = CreateTable(columns.Length);
      }

      if (!string.IsNullOrWhiteSpace(title))
      {
        table.AddCell(new PdfPCell(new Phrase(title, H2))
        {
          Border = 0,
          FixedHeight = 32.5f,
          HorizontalAlignment = Element.ALIGN_LEFT,
          Colspan = columns.Length,
          PaddingLeft = 10
        });
        table.TableEvent = m_tableStamper;
      }


      foreach (object column in columns)
      {
        Phrase phrase;
        // A Phrase keeps its own font, while any other object is rendered through ToString in the
        // TH font.
        if (column is Phrase)
        {
          phrase = column as Phrase;
        }
        else
        {
          phrase = new Phrase(column.ToString(), TH);
        }

        PdfPCell cell = CreateCell(phrase);
        cell.BackgroundColor = new BaseColor(220, 220, 220);
        table.AddCell(cell);
      }

      table.HeaderRows = string.IsNullOrWhiteSpace(title) ? 1 : 2;

      return table;
    }

    public PdfPCell CreateCell(object contents)
    {
      PdfPCell cell;

      // A Paragraph, being a Phrase, takes the Phrase branch. Null gives an empty cell, and
      // anything unmatched becomes text in the TD font.
      if (contents == null)
      {
        cell = new PdfPCell();
      }
      else if (contents is PdfPCell)
      {
        // A passed-in cell is used itself rather than copied, and StyleCell below overwrites its
        // padding, border and alignment.
        cell = contents as PdfPCell;
      }
      else if (contents is iTextSharp.text.Image)
      {
        // Passing true lets the image scale to fit the cell.
        cell = new PdfPCell(contents as iTextSharp.text.Image, true);
      }
      else if (contents is PdfPTable)
      {
        cell = new PdfPCell(contents as PdfPTable);
      }
      else if (contents is Phrase)
      {
        cell = new PdfPCell(contents as Phrase);
      }
      else
      {
        cell = new PdfPCell(new Phrase(contents.ToString(), TD));
      }

      // Styling runs before the nested-table check so that the zero padding set below survives. In
      // the opposite order, StyleCell would reset the padding.
      StyleCell(cell);

      // Zero out the padding if we're contained a table
      if (contents is PdfPTable)
      {
        cell.Padding = 0;
      }

      return cell;
    }

    public PdfPCell CreateCommentCell(string comment)
    {
      PdfPCell cell = CreateCell(new Phrase(comment, I));
      cell.HorizontalAlignment = Element.ALIGN_JUSTIFIED;
      cell.VerticalAlignment = Element.ALIGN_MIDDLE;
      cell.BorderColor = BorderColor;
      cell.BorderWidth = TableBorderWidth;
      // Padding sets all four sides, so PaddingTop must come after it for the top to stay at 0.
      cell.Padding = 3;
      cell.PaddingTop = 0;
      return cell;
    }

    /// <summary>
    /// Applied both to each table's DefaultCell and to every cell from CreateCell, so a change here
    /// restyles both.
    /// </summary>
    public void StyleCell(PdfPCell cell)
    {
      cell.Padding = TableCellPadding;
      cell.BorderColor = BorderColor;
      cell.BorderWidth = TableBorderWidth;
      cell.HorizontalAlignment = Element.ALIGN_CENTER;
      cell.VerticalAlignment = Element.ALIGN_MIDDLE;
    }

    public void AddTableRow(PdfPTable table, object[] cells, int[] colSpans = null, int[] rowSpans = null)
    {
      // Each cell needs one span entry. A length mismatch throws before any cell is added, so the
      // table is left unchanged.
      if (colSpans != null && colSpans.Length != cells.Length)
      {
        throw new ArgumentException("ColSpans length mismatch");
      }
      if (rowSpans != null && rowSpans.Length != cells.Length)
      {
        throw new ArgumentException("RowSpans length mismatch");
      }

      for (int i = 0; i < cells.Length; i++)
      {
        PdfPCell cell = CreateCell(cells[i]);

        if (colSpans != null)
        {
          cell.Colspan = colSpans[i];
        }

        if (rowSpans != null)
        {
          cell.Rowspan = rowSpans[i];
        }

        table.AddCell(cell);
      }

      // CompleteRow pads an unfinished row with default cells, so passing fewer cells than there
      // are columns still ends the row.
      table.CompleteRow();
    }

    /// <summary>
    /// Assumes each row has the same number of columns
    /// </summary>
    /// <param name="table"></param>
    /// <param name="cells"></param>
    public void AddTableRow(PdfPTable table, object[,] cells)
    {
      if (cells == null)
      {
        return;
      }

      // A null below a cell extends that cell downward instead of adding a new cell. Example:
      // column values A, null, null, B give A a rowspan of 3 and B a rowspan of 1, and rows 1 and
      // 2 add nothing in that column.
      for (int i = 0; i < cells.GetLength(0); i++)
      {
        for (int j = 0; j < cells.GetLength(1); j++)
        {
          int rowspan = 1;
          // Nulls in the first row still get an empty cell, because nothing above them can span
          // into their place.
          if (cells[i, j] != null || i == 0)
          {
            for (int k = i + 1; k < cells.GetLength(0); k++)
            {
              if (cells[k, j] != null) break;

              rowspan++;
            }

            PdfPCell cell = CreateCell(cells[i, j]);
            cell.Rowspan = rowspan;
            table.AddCell(cell);
          }
        }

        table.CompleteRow();
      }
    }

    public Paragraph CreateTitle(string title)
    {
      return new Paragraph(new Phrase(title, H1))
      {
        Alignment = Element.ALIGN_CENTER
      };
    }

    public Phrase CreateLocationPhrase(string description, Location location)
    {
      Phrase phrase = new Phrase(description, P);

      // With no location, only the description is returned. Otherwise the coordinates go on a new
      // line as a chunk with a link action.
      if (location != null)
      {
        phrase.Add(Chunk.Newline);

        // The shown coordinates use the N6 format with the document culture, but the map query
        // uses the invariant culture, so the two may be formatted differently.
        Chunk link = new Chunk(string.Format("({0:N6},{1:N6})", location.Latitude, location.Longitude), Subscript);
        link.SetAction(new PdfAction(string.Format(CultureInfo.InvariantCulture, "http://maps.google.com/?q={0}%2C{1}", location.Latitude, location.Longitude)));

        phrase.Add(link);
      }

      return phrase;
    }

    public Chunk EmbedAndAnnotateImage(iTextSharp.text.Image image, PdfWriter writer, string path)
    {
      // Places the image inline at no offset, and lets it change the line leading. The annotation
      // below is tied to this chunk.
      Chunk result = new Chunk(image, 0, 0, true) { Font = P };

      // Attaches the file at path, labelled with its file name.
      PdfAnnotation annotation = PdfAnnotation.CreateFileAttachment(writer, null, null, null, path, Path.GetFileName(path));
      // The same appearance is used for the normal, pressed and rollover states. Nothing is drawn
      // into it, so it adds no marks of its own over the image.
      PdfAppearance appearance = writer.DirectContent.CreateAppearance(image.ScaledWidth, image.ScaledHeight);
      annotation.SetAppearance(PdfAnnotation.AppearanceNormal, appearance);
      annotation.SetAppearance(PdfAnnotation.AppearanceDown, appearance);
      annotation.SetAppearance(PdfAnnotation.AppearanceRollover, appearance);

      result.SetAnnotation(annotation);

      return result;
    }

    public Phrase CreateSuperSub(string super, string sub)
    {
      Phrase p;
      p = new Phrase(super, P);
      // A blank sub adds nothing, so the phrase holds only the super text.
      if (!string.IsNullOrWhiteSpace(sub))
      {
        p.Add(Chunk.Newline);
        Chunk c = new Chunk(sub.ToString(), Subscript);
        p.Add(c);
      }

      return p;
    }


    public Phrase CreateSuperSub(string[] super, string[] sub)
    {
      Phrase p;
      p = new Phrase((string)null, P);
      // Runs to the longer array's length and adds each non-blank entry followed by a newline, so
      // blank entries leave no empty line. Example: super {A, B} and sub {x} give A, x and B, each
      // on its own line, with a trailing newline.
      for (int i = 0; i < Math.Max(super.Length, sub.Length); i++)
      {
        if (i < super.Length && !string.IsNullOrWhiteSpace(super[i]))
        {
          Chunk c = new Chunk(super[i], P);
          p.Add(c);
          p.Add(Chunk.Newline);
        }

        if (i < sub.Length && !string.IsNullOrWhiteSpace(sub[i]))
        {
          Chunk c = new Chunk(sub[i], Subscript);
          p.Add(c);
          p.Add(Chunk.Newline);
        }
      }

      return p;
    }

    public Paragraph CreateComment(string comment)
    {
      Paragraph p = new Paragraph(11.5f); 
      p.Add(new Phrase(comment, I));
      p.Add(Chunk.Newline);
      p.IndentationLeft = 60;
      p.IndentationRight = 60;
      p.SpacingBefore = 5;
      p.Alignment = Element.ALIGN_LEFT;
      return p;
    }

  }
}
