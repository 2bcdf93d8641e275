/*
 * Writes spectral-analysis data as ASCII text files, each opened with append off so an existing
 * file is overwritten. A ready-made StringBuilder is written as it is, a complex vector becomes
 * one line per element, and a complex matrix is split into separate real and imaginary files.
 */
using System.IO;
using System.Text;
using Gardezo.Maths.CLAPACKDotNet;
using Mirotix.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    static class FileUtils
    {
        public static void SaveToFile(string filename, string path, StringBuilder data)
        {
            // ASCII encoding turns any non-ASCII character in the data into '?'.
            using (StreamWriter outfile = new StreamWriter(Path.Combine(path, filename), false, Encoding.ASCII))
            {
                outfile.Write(data.ToString());
                outfile.Flush();
                outfile.Close();
            }
        }

        public static void SaveToFile(string filename, string path, ComplexNumber[] Vect)
        {
            string filenameFull = Path.Combine(path, filename);

            StringBuilder stbuilder = new StringBuilder();
            for (int i = 0; i < Vect.Length; ++i)
            {
                // Each line holds real, tab, imaginary in E16 form ending in CRLF; the number
                // format follows the current culture, so the decimal separator can vary.
                stbuilder.Append(Vect[i].Real.ToString("E16") + "\t" + Vect[i].Imag.ToString("E16") + "\r\n");
            }

            using (StreamWriter outfile = new StreamWriter(filenameFull, false, Encoding.ASCII))
            {
                outfile.Write(stbuilder.ToString());
                outfile.Flush();
                outfile.Close();
            }
        }

        public static void SaveToFile(string filenameprefix, string path, ComplexMatrix Mat)
        {
            // Example: prefix "A" gives "ARe.dat" and "AIm.dat" in the same folder.
            string filenameReal = Path.Combine(path, filenameprefix + "Re.dat");
            string filenameImag = Path.Combine(path, filenameprefix + "Im.dat");

            // Index 0 is written as the real part and index 1 as the imaginary part, matching the
            // two file names.
            StringBuilder[] Strs = ComplexMatrixMath.MatrixToString(Mat, "E16");

            using (StreamWriter outfile = new StreamWriter(filenameReal, false, System.Text.Encoding.ASCII))
            {
                outfile.Write(Strs[0].ToString());
                outfile.Flush();
                outfile.Close();
            }
            using (StreamWriter outfile = new StreamWriter(filenameImag, false, System.Text.Encoding.ASCII))
            {
                outfile.Write(Strs[1].ToString());
                outfile.Flush();
                outfile.Close();
            }

        }
    }
}
