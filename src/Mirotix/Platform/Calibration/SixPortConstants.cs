/*
 * Holds one six-port calibration set and converts it to and from bytes through the shared
 * Serializer. The set is made of the real arrays F, G, H and q, the scalar Kpwr, four complex A
 * terms and the reference coefficient RhoRef. Serialize and Deserialize walk the fields in the
 * same fixed order with one precision for all of them. A byte stream must therefore be read back
 * with the same array lengths and precision it was written with.
 */
using static Mirotix.Platform.Serializer;
using System;
using System.Collections.Generic;

namespace Mirotix.Platform.Calibration
{
    [Preserve(AllMembers = true)]
    public class SixPortConstants : ISerializable
    {
        /// <summary>
        /// Array lengths are part of the byte layout: Serialize writes exactly this many values per
        /// array, and Deserialize reads exactly this many.
        /// </summary>
        public double[] F = new double[4];
        public double[] G = new double[4];
        public double[] H = new double[3];
        public double[] q = new double[3];
        public double Kpwr;

        public ComplexNumber[] A = new ComplexNumber[4];
        public ComplexNumber RhoRef;

        /// <summary>
        /// Takes at most one entry from precisions (AsIs if the queue is empty) and uses it for
        /// every value. It writes F, G, H, q, Kpwr, the four A terms and RhoRef in that order.
        /// </summary>
        public byte[] Serialize(Queue<Precision> precisions)
        {
            List<byte> data = new List<byte>();

            Precision precision = Precision.AsIs;
            if(precisions.Count > 0) { precision = precisions.Dequeue(); }

            Precision[] complexPrecision = new Precision[] { precision, precision };
            double[][] doublesToSerialise = new double[4][];

            doublesToSerialise[0] = F;
            doublesToSerialise[1] = G;
            doublesToSerialise[2] = H;
            doublesToSerialise[3] = q;

            foreach (var item in doublesToSerialise)
            {
                for (int i = 0; i < item.Length; i++)
                {
                    data.AddRange(Serializer.Serialize(item[i], precision));
                }
            }
            data.AddRange(Serializer.Serialize(Kpwr, precision));
            for (int i = 0; i < A.Length; i++)
            {
                // Each complex value gets a new queue holding the precision twice, so whatever the
                // callee takes from it cannot leave the next value short.
                data.AddRange(Serializer.Serialize(A[i], new Queue<Precision>(complexPrecision)));
            }
            data.AddRange(Serializer.Serialize(RhoRef, new Queue<Precision>(complexPrecision)));

            return data.ToArray();
        }
        /// <summary>
        /// Reads in exactly the order Serialize writes and advances index past each value. version
        /// is passed on only to the complex values.
        /// </summary>
        public void Deserialize(byte[] bytes, ref int index, Queue<Precision> precisions, int version)
        {
            Precision precision = Precision.AsIs;
            if (precisions.Count > 0) { precision = precisions.Dequeue(); }

            Precision[] complexPrecision = new Precision[] { precision, precision };
            double[][] doublesToDeserialise = new double[4][];

            // These are references to the existing arrays, so the loop below fills F, G, H and q
            // in place.
            doublesToDeserialise[0] = F;
            doublesToDeserialise[1] = G;
            doublesToDeserialise[2] = H;
            doublesToDeserialise[3] = q;

            foreach (double[] item in doublesToDeserialise)
            {
                for (int i = 0; i < item.Length; i++)
                {
                    item[i] = Serializer.Deserialize<double>(bytes, ref index, precision);
                }
            }
            Kpwr = Serializer.Deserialize<double>(bytes, ref index, precision); ;
            for (int i = 0; i < A.Length; i++)
            {
                A[i] = Serializer.Deserialize<ComplexNumber>(bytes, ref index, new Queue<Precision>(complexPrecision), version);
            }
            RhoRef = Serializer.Deserialize<ComplexNumber>(bytes, ref index, new Queue<Precision>(complexPrecision), version);
        }
        /// <summary>
        /// Shows F, G and H to three decimals, followed by RhoRef. q, Kpwr and A are not printed.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "{0:0.000}, {1:0.000}, {2:0.000}, {3:0.000}\n" +
                "{4:0.000}, {5:0.000}, {6:0.000}, {7:0.000}\n" +
                "{8:0.000}, {9:0.000}, {10:0.000}\n" + 
                " {11}", F[0], F[1], F[2], F[3], G[0], G[1], G[2], G[3], H[0], H[1], H[2], RhoRef);
        }
        /// <summary>
        /// Returns true if any entry of F, G or H, or either part of RhoRef, is NaN. q, Kpwr and A
        /// are not checked.
        /// </summary>
        public static bool IsNaN(SixPortConstants c)
        {
            for (int i = 0; i < 4; i++)
            {
                if (Double.IsNaN(c.F[i])) { return true; }
            }
            for (int i = 0; i < 4; i++)
            {
                if (Double.IsNaN(c.G[i])) { return true; }
            }
            for (int i = 0; i < 3; i++)
            {
                if (Double.IsNaN(c.H[i])) { return true; }
            }
            if(Double.IsNaN(c.RhoRef.Real) || Double.IsNaN(c.RhoRef.Imag)) { return true; }
            return false;
        }
    }
}
