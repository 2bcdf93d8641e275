using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Mirotix.Platform.Units;
using Mirotix.Shared.Report.Version2;
using Mirotix.Shared.Report.Version2.PDF;

namespace Mirotix.Shared
{
    /// <summary>
    /// Renders one block of report items that share a state into a PDF document.
    /// </summary>
    public interface IContentRenderer
    {
        void Render(PdfWriter writer, Document document, PdfStyle style, StringFormatter sf, State state, List<TestPoint> testPoints, string assetPath, List<HashSet<Unit>> limitUnits);
    }
}
