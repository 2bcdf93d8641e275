/*
 * Generates synthetic data for testing the spectral estimators: swept-frequency PIM or reflection
 * signals, and Gaussian noise, real or complex, at a given power. Each fault adds a
 * constant-amplitude phasor whose phase falls linearly with frequency at a rate set by its
 * round-trip delay, the same model PronyEstimator inverts to find distance. Noise comes from a
 * Box–Muller transform seeded explicitly, so equal seeds give equal output, while the overloads
 * without a seed draw one from a new Random.
 */
using System;

using Mirotix.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    public static class SimulatedSignals
    {
        /// <summary>
        /// Levels and locations are paired by index, so PIMLevel_dBm needs at least as many entries
        /// as PIMLocation_metres; each output sample is the sum over faults of v·e^{-iωτ}.
        /// </summary>
        public static ComplexNumber[] PIMVsFreq(
            double[] PIMFreq_MHz,
            double[] PIMLocation_metres,
            double[] PIMLevel_dBm,
            double Zo, double vf)
        {
            ComplexNumber[] Vpim;  // PIM voltage vector (complex)

            double[] w;               // Radian frequency vector
            double[] v;               // PIM voltage vector (real)
            double[] td;              // Propagation delay vector

            int Nfaults;
            int Npts;

            Nfaults = PIMLocation_metres.Length;
            Npts = PIMFreq_MHz.Length;

            // Convert PIM frequency (MHz) to radian frequency and PIM product levels into voltages
            w = new double[Npts];
            for (int i = 0; i < Npts; i++)
            {
                w[i] = 2.0 * Math.PI * Math.Pow(10.0, 6.0) * PIMFreq_MHz[i];
            }

            double[] p;  // Power vector (W)
            p = new double[Nfaults];
            v = new double[Nfaults];
            for (int i = 0; i < Nfaults; i++)
            {
                // Converts dBm to watts, then to peak voltage across Zo: 0 dBm at 50 Ω gives 0.001
                // W and sqrt(0.1) ≈ 0.316 V.
                p[i] = Math.Pow(10.0, PIMLevel_dBm[i] / 10.0) / 1000.0;
                v[i] = Math.Sqrt(2.0 * Zo * p[i]);
            }

            // Convert PIM locations to delay relative to port 1

            td = new double[Nfaults];
            for (int i = 0; i < Nfaults; i++)
            {
                // Round-trip delay: a fault at 30 m with vf 1 gives 2·30/3e8 = 2e-7 s.
                td[i] = 2.0 * PIMLocation_metres[i] / (3.0E8 * vf);
            }

            // Compute frequency-domain signal
            Vpim = new ComplexNumber[Npts];

            for (int k = 0; k < Npts; k++)
            {
                Vpim[k] = ComplexMath.GetNumber(0.0, 0.0);
                for (int j = 0; j < Nfaults; j++)
                {
                    double dArg;        // Temporary variable used to hold computed phase

                    // At 1 MHz with τ = 2e-7 s the phase lag is 2π·1e6·2e-7 = 0.4π rad.
                    dArg = -w[k] * td[j];
                    Vpim[k] = Vpim[k] + v[j] * ComplexMath.ExpJ(dArg);
                }
            }

            return Vpim;
        }

        /// <summary>
        /// Same model as PIMVsFreq, but each level is a linear amplitude ratio taken from dB, so no
        /// impedance is needed.
        /// </summary>
        public static ComplexNumber[] ReflectionCoefficientVsFreq(
            double[] Freq_MHz,
            double[] FaultLocation_metres,
            double[] ReturnLoss_dB,
            double vf)
        {
            ComplexNumber[] Vscat;  // Scattering (Reflection) coefficient vector (complex)
            double[] w;               // Radian frequency vector
            double[] v;               // Scattering voltage vector (real)
            double[] td;              // Propagation delay vector

            int Nfaults;
            int Npts;

            Nfaults = FaultLocation_metres.Length;
            Npts = Freq_MHz.Length;

            // Convert Frequency (MHz) to radian frequency and level into absolute voltages
            w = new double[Npts];
            for (int i = 0; i < Npts; i++)
            {
                w[i] = 2.0 * Math.PI * Math.Pow(10.0, 6.0) * Freq_MHz[i];
            }

            v = new double[Nfaults];
            for (int i = 0; i < Nfaults; i++)
            {
                // Amplitude ratio 10^(dB/20): -20 dB gives 0.1 and 0 dB gives 1.
                v[i] = Math.Pow(10.0, ReturnLoss_dB[i] / 20.0);
            }

            // Convert reflection locations to delay relative to port 1
            td = new double[Nfaults];

            for (int i = 0; i < Nfaults; i++)
            {
                td[i] = 2.0 * FaultLocation_metres[i] / (3.0E8 * vf);
            }

            // Compute frequency-domain signal
            Vscat = new ComplexNumber[Npts];

            for (int k = 0; k < Npts; k++)
            {
                Vscat[k] = ComplexMath.GetNumber(0.0, 0.0);
                for (int j = 0; j < Nfaults; j++)
                {
                    double dArg;        // Temporary variable used to hold computed phase
                    dArg = -w[k] * td[j];
                    Vscat[k] = Vscat[k] + v[j] * ComplexMath.ExpJ(dArg);
                }
            }

            return Vscat;
        }

        /// <summary>
        /// Real noise with standard deviation sqrt(2·Zo·Pn); -30 dBm at 50 Ω gives Pn = 1e-6 W and
        /// σ ≈ 0.01 V.
        /// </summary>
        public static double[] AWGNReal(double NoisePower_dBm, double Zo, int Npts, int Seed)
        {
            double[] Noise;
            double Pn;      // Noise power (linear)
            double V;       // Noise voltage standard deviation

            Pn = Math.Pow(10.0, NoisePower_dBm / 10.0) / 1000.0;
            V = Math.Sqrt(2.0 * Zo * Pn);

            Noise = RandomNormalReal(0, V, Npts, Seed);

            return Noise;
        }

        /// <summary>
        /// The seed comes from a new Random, so repeated calls give different noise.
        /// </summary>
        public static double[] AWGNReal(double NoisePower_dBm, double Zo, int Npts)
        {
            return AWGNReal(NoisePower_dBm, Zo, Npts, new Random().Next());
        }

        public static ComplexNumber[] AWGNComplex(double NoisePower_dBm, double Zo, int Npts, int Seed)
        {
            ComplexNumber[] Noise;
            double Pn;      // Noise power (linear)
            double V;       // Noise voltage standard deviation

            Pn = Math.Pow(10.0, NoisePower_dBm / 10.0) / 1000.0;
            // Real and imaginary parts each get σ = sqrt(Zo·Pn), so their variances sum to
            // 2·Zo·Pn, the same total as the real version.
            V = Math.Sqrt(Zo * Pn);

            Noise = RandomNormalComplex(0, V, Npts, Seed);

            return Noise;
        }

        public static ComplexNumber[] AWGNComplex(double NoisePower_dBm, double Zo, int Npts)
        {
            return AWGNComplex(NoisePower_dBm, Zo, Npts, new Random().Next());
        }

        /// <summary>
        /// Only the first value of each Box–Muller pair is used; v is discarded.
        /// </summary>
        public static double[] RandomNormalReal(double Mean, double StdDev, int Npts, int Seed)
        {
            double[] u, v;
            double[] Re;

            u = new double[Npts];
            v = new double[Npts];

            GetBoxMullerPairs(u, v, Seed);

            for (int i = 0; i < Npts; i++)
            {
                u[i] = u[i] * StdDev + Mean;
            }

            Re = u;

            return Re;
        }

        public static double[] RandomNormalReal(double Mean, double StdDev, int Npts)
        {
            return RandomNormalReal(Mean, StdDev, Npts, new Random().Next());
        }

        public static ComplexNumber[] RandomNormalComplex(double Mean, double StdDev, int Npts, int Seed)
        {
            ComplexNumber[] X;
            double[] Re, Im;

            Re = new double[Npts];
            Im = new double[Npts];
            X = new ComplexNumber[Npts];

            GetBoxMullerPairs(Re, Im, Seed);

            X = new ComplexNumber[Npts];

            for (int i = 0; i < Npts; i++)
            {
                // Mean is added to both the real and the imaginary part.
                X[i] = ComplexMath.GetNumber(Re[i] * StdDev + Mean, Im[i] * StdDev + Mean);
            }

            return X;
        }

        public static ComplexNumber[] RandomNormalComplex(double Mean, double StdDev, int Npts)
        {
            return RandomNormalComplex(Mean, StdDev, Npts, new Random().Next());
        }

        /// <summary>
        /// Fills u and v with standard normal values from a single Random(Seed); if the lengths
        /// differ it returns without writing, leaving both arrays unchanged.
        /// </summary>
        public static void GetBoxMullerPairs(double[] u, double[] v, int Seed)
        {
            int Nelem;  // Nbr of elements in output arrays
            Random rng;

            rng = new Random(Seed);

            if (u.Length != v.Length)
            {
                return;
            }

            Nelem = u.Length;

            for (int i = 0; i < Nelem; i++)
            {
                double U1, U2;

                // A zero draw is redrawn, since Log(0) in the radius would be infinite.
                do
                {
                    U1 = rng.NextDouble();
                    U2 = rng.NextDouble();
                }
                while ((U1 == 0) || (U2 == 0));

                // Radius sqrt(-2·ln U1) and angle 2π·U2; the cosine and sine give two independent
                // normal values.
                u[i] = Math.Sqrt(-2.0 * Math.Log(U1)) * Math.Cos(2.0 * Math.PI * U2);
                v[i] = Math.Sqrt(-2.0 * Math.Log(U1)) * Math.Sin(2.0 * Math.PI * U2);
            }
        }
    }
}
