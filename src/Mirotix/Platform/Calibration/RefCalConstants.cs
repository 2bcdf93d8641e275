namespace Mirotix.Platform.Calibration
{
    /// <summary>
    /// Error terms of the bilinear reflectometer model rhom = (A + B*rho) / (1 + C*rho) at one
    /// frequency; see RefCalUtilities.
    /// </summary>
    public class RefCalConstants
    {
        public ComplexNumber A;
        public ComplexNumber B;
        public ComplexNumber C;

        public RefCalConstants()
        {
        }

        public RefCalConstants(ComplexNumber a, ComplexNumber b, ComplexNumber c)
        {
            this.A = a;
            this.B = b;
            this.C = c;
        }
    }
}
