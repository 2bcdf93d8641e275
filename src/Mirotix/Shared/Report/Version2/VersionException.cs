/*
 * Signals a report file whose version is newer than the software supports. The message is built on
 * demand from the two stored version numbers instead of being passed to the base constructor.
 */
using System;

namespace Mirotix.Shared.Report.Version2 {
	public class VersionException : Exception {
		public readonly int FileVersion, SoftwareVersion;
		public VersionException(int fileVersion, int softwareVersion) {
			FileVersion = fileVersion;
			SoftwareVersion = softwareVersion;
		}

		public override string Message {
			get {
				return $"A version {FileVersion} report was encountered. The software only supports up to version {SoftwareVersion}. An update is required.";
			}
		}
	}
}
