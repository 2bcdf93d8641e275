/*
 * Renders the Tx test as RlRenderer does, replacing only the state title with the upper-cased,
 * translated Tx test name.
 */
using System;

namespace Mirotix.Shared.Report.Version2.PDF
{
    public class TxRenderer : RlRenderer
    {
        protected override String GetStateTitle(State state, PdfStyle style, StringFormatter sf)
        {
            return sf.T(Report.TestTypeName[TestType.Tx]).ToUpper(sf.Culture);
        }
    }
}
