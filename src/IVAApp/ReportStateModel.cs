/*
 * User state whose calibration is cleared; LoadTraces takes its ports from it.
 */
namespace IVAApp
{
    public class ReportStateModel : UserStateModel
    {
        public ReportStateModel()
        {
            Calibration = null;
        }
    }
}
