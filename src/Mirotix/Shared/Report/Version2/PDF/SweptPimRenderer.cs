/*
 * Renders the swept PIM test as PimRenderer does, replacing only the title with the upper-cased,
 * translated swept PIM test name.
 */
using System;

namespace Mirotix.Shared.Report.Version2.PDF
{
    public class SweptPimRenderer : PimRenderer
    {
        protected override String GetStateTitle(State state, PdfStyle style, StringFormatter sf)
        {
            return sf.T(Report.TestTypeName[TestType.SweptPIM]).ToUpper(sf.Culture);
        }
    }
}
