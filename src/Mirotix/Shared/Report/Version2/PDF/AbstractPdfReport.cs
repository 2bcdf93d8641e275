/*
 * Gives PDF report subclasses a Write entry point and static helpers that load iTextSharp images,
 * either from resources embedded in the running assembly or from a path. Both helpers return null
 * for a blank name and log to the console and return null when loading throws.
 */
using System;
using System.IO;
using System.Reflection;

using iTextSharp.text;

namespace Mirotix.Shared.Report.Version2.PDF {
	public abstract class AbstractPdfReport {
		private static string m_resourceNamespace = "IVAApp.Report.";

		public abstract void Write(Stream stream);

		public static iTextSharp.text.Image GetEmbeddedImage(string name) {
			if (string.IsNullOrWhiteSpace(name)) {
				return null;
			}
			try {
				var asm = Assembly.GetExecutingAssembly();
				// The resource name is the fixed namespace prefix followed by the given name, so
				// callers pass only the part after that prefix.
				var path = m_resourceNamespace + name;
				using (var stream = asm.GetManifestResourceStream(path)) {
					return iTextSharp.text.Image.GetInstance(stream);
				}
			} catch (Exception ex) {
				Log("Failed to load {0}:\n{1}", name, ex);
				return null;
			}
		}

		public static iTextSharp.text.Image GetImage(string path) {
			if (string.IsNullOrWhiteSpace(path)) {
				return null;
			}
			try {
				return iTextSharp.text.Image.GetInstance(path);
			} catch (Exception ex) {
				Log("Failed to load {0}:\n{1}", path, ex);
				return null;
			}
		}

		protected static void Log(string message, params object[] args) {
			// The message goes through composite formatting with args, so literal braces in the
			// message must be doubled.
			Console.WriteLine("[AbstractPdfReport] " + message, args);
		}
	}
}
