/*
 * Holds a complex value as two doubles and gives it arithmetic, text and binary forms. Each
 * operator returns a new value, and the forms mixed with a double treat the double as purely real.
 * ToString and Parse use the invariant culture and round-trip formatting, so text restores the
 * same value. Serialize and Deserialize take precisions from a shared queue in the same order,
 * real part first, so a caller can give one precision per part or one for both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Mirotix.Platform
{
    /// <summary>
    /// A complex value. ToString writes the invariant text "(re, im)" that Parse reads back, so
    /// values written to XML attributes round-trip.
    /// </summary>
    public struct ComplexNumber : Serializer.ISerializable
    {
        /// <summary>
        /// Read-only from outside; apart from the constructor, only Deserialize writes these
        /// fields.
        /// </summary>
        private double m_real;
        private double m_imag;

        public ComplexNumber(double real, double imag)
        {
            this.m_real = real;
            this.m_imag = imag;
        }

        public double Real
        {
            get { return this.m_real; }
        }

        public double Imag
        {
            get { return this.m_imag; }
        }

        public static ComplexNumber operator -(ComplexNumber a)
        {
            return new ComplexNumber(-a.m_real, -a.m_imag);
        }

        public static ComplexNumber operator +(ComplexNumber a, ComplexNumber b)
        {
            return new ComplexNumber(a.m_real + b.m_real, a.m_imag + b.m_imag);
        }

        public static ComplexNumber operator +(ComplexNumber a, double b)
        {
            return new ComplexNumber(a.m_real + b, a.m_imag);
        }

        public static ComplexNumber operator +(double a, ComplexNumber b)
        {
            return new ComplexNumber(a + b.m_real, b.m_imag);
        }

        public static ComplexNumber operator -(ComplexNumber a, ComplexNumber b)
        {
            return new ComplexNumber(a.m_real - b.m_real, a.m_imag - b.m_imag);
        }

        public static ComplexNumber operator -(ComplexNumber a, double b)
        {
            return new ComplexNumber(a.m_real - b, a.m_imag);
        }

        public static ComplexNumber operator -(double a, ComplexNumber b)
        {
            return new ComplexNumber(a - b.m_real, -b.m_imag);
        }

        public static ComplexNumber operator *(ComplexNumber a, ComplexNumber b)
        {
            // (a+bj)(c+dj) = (ac-bd) + (ad+bc)j; e.g. (1+2j)(3+4j) = (3-8) + (4+6)j = -5+10j.
            return new ComplexNumber(a.m_real * b.m_real - a.m_imag * b.m_imag, a.m_real * b.m_imag + a.m_imag * b.m_real);
        }

        public static ComplexNumber operator *(ComplexNumber a, double b)
        {
            return new ComplexNumber(a.m_real * b, a.m_imag * b);
        }

        public static ComplexNumber operator *(double a, ComplexNumber b)
        {
            return new ComplexNumber(a * b.m_real, a * b.m_imag);
        }

        /// <summary>
        /// Division by zero gives NaN or infinite parts, as double division does.
        /// </summary>
        public static ComplexNumber operator /(ComplexNumber a, ComplexNumber b)
        {
            // Multiplying top and bottom by the conjugate of b makes the denominator |b|^2; e.g.
            // (1+2j)/(3+4j) = (11 + 2j)/25 = 0.44+0.08j.
            double denominator = b.m_real * b.m_real + b.m_imag * b.m_imag;
            return new ComplexNumber((a.m_real * b.m_real + a.m_imag * b.m_imag) / denominator,
                                     (a.m_imag * b.m_real - a.m_real * b.m_imag) / denominator);
        }

        public static ComplexNumber operator /(ComplexNumber a, double b)
        {
            return new ComplexNumber(a.m_real / b, a.m_imag / b);
        }

        public static ComplexNumber operator /(double a, ComplexNumber b)
        {
            // Promotes a to a real complex value and reuses the complex division.
            return new ComplexNumber(a, 0.0) / b;
        }

        /// <summary>
        /// Reads "(re, im)" as ToString writes it; a single number is a real value.
        /// </summary>
        public static ComplexNumber Parse(string s)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }
            // Leading '(' and trailing ')' are stripped before splitting on the comma, so "(1.5,
            // -2)", "1.5,-2" and "3" are all accepted. An empty string leaves an empty first part,
            // which double.Parse rejects.
            var parts = s.Trim().TrimStart('(').TrimEnd(')').Split(',');
            if (parts.Length > 2)
            {
                throw new FormatException("Not a complex number: " + s);
            }
            // The invariant culture keeps '.' as the decimal point whatever the thread's culture,
            // so the comma only ever separates the parts.
            double real = double.Parse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            double imag = parts.Length == 2 ? double.Parse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture) : 0.0;
            return new ComplexNumber(real, imag);
        }

        public override string ToString()
        {
            // The R format gives text that parses back to the same double, so Parse restores the
            // exact value.
            return string.Format(CultureInfo.InvariantCulture, "({0:R}, {1:R})", this.m_real, this.m_imag);
        }

        /// <summary>
        /// Real then imaginary part. Each part takes the next queued precision; a part with none
        /// left takes the one before it (AsIs if the queue was empty).
        /// </summary>
        public byte[] Serialize(Queue<Serializer.Precision> precisions)
        {
            // With a queue of {P1}, both parts use P1. With {P1, P2, P3}, the parts use P1 and P2,
            // and P3 is left for whatever the caller serializes next.
            Serializer.Precision realPrecision = precisions.Count > 0 ? precisions.Dequeue() : Serializer.Precision.AsIs;
            Serializer.Precision imagPrecision = precisions.Count > 0 ? precisions.Dequeue() : realPrecision;

            var data = new List<byte>();
            data.AddRange(Serializer.Serialize(this.m_real, realPrecision));
            data.AddRange(Serializer.Serialize(this.m_imag, imagPrecision));
            return data.ToArray();
        }

        public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions, int version)
        {
            // The precisions must be dequeued exactly as Serialize dequeues them, or each part
            // would be read at a different precision from the one it was written with.
            Serializer.Precision realPrecision = precisions.Count > 0 ? precisions.Dequeue() : Serializer.Precision.AsIs;
            Serializer.Precision imagPrecision = precisions.Count > 0 ? precisions.Dequeue() : realPrecision;

            this.m_real = Serializer.Deserialize<double>(bytes, ref index, realPrecision, version);
            this.m_imag = Serializer.Deserialize<double>(bytes, ref index, imagPrecision, version);
        }
    }
}
