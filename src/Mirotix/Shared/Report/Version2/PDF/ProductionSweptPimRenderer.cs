/*
 * Renders swept PIM tests exactly like production PIM tests, except that the table title is
 * upper-cased using the formatter's culture.
 */
using System;
using iTextSharp.text;
using Mirotix.Platform.Units;

namespace Mirotix.Shared.Report.Version2.PDF
{
  public class ProductionSweptPimRenderer : ProductionPimRenderer {

    protected override string GetStateTitle(State state, PdfStyle style, StringFormatter sf) {
      return sf.T(Report.TestTypeName[TestType.SweptPIM]).ToUpper(sf.Culture);
    }
  }
}
