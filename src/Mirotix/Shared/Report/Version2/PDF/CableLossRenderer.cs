/*
 * Renders the cable loss test as RlRenderer does, replacing only the state title with the
 * upper-cased, translated cable loss test name.
 */
using System;

namespace Mirotix.Shared.Report.Version2.PDF
{
    public class CableLossRenderer : RlRenderer
    {
        protected override String GetStateTitle(State state, PdfStyle style, StringFormatter sf)
        {
            return sf.T(Report.TestTypeName[TestType.CableLoss]).ToUpper(sf.Culture);
        }
    }
}
