/*
 * Holds raw bytes with an optional type and extension, and converts them to and from base64 text,
 * either bare or as a data URI of the form data:type/extension;base64,payload. Decode stores the
 * extension with a leading dot and Encode strips it again, so the two round-trip.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace IVAApp.Data
{
	public class Base64File
	{
		public readonly string FileType;
		public readonly string FileExtension;
		public readonly byte[] Data;

		public Base64File(byte[] data)
		{
			Data = data;
		}

		public Base64File(string fileType, string fileExtension, byte[] data)
		{
			FileType = fileType;
			FileExtension = fileExtension;
			Data = data;
		}

		public string Encode()
		{
			var fileType = FileType ?? "";
			var fileExtension = FileExtension ?? "";
			if (fileExtension.StartsWith("."))
				fileExtension = fileExtension.Substring(1);
			var data = Convert.ToBase64String(Data ?? new byte[0]);
			// With neither type nor extension set, the output is plain base64, which Decode's
			// pattern will not match, so it decodes the whole string.
			if (string.IsNullOrEmpty(fileType) && string.IsNullOrEmpty(fileExtension))
				return data;
			return string.Format("data:{0}/{1};base64,{2}", fileType, fileExtension, data);
		}

		public static Base64File Decode(string data)
		{
			var match = Regex.Matches(data, "^data:(\\w*)/([\\w.+-]*);base64,(.*)$");
			if (match.Count == 0)
				return new Base64File(Convert.FromBase64String(data));

			var matchParts = new List<string>();
			foreach (var matchSet in match[0].Groups)
			{
				matchParts.Add(matchSet.ToString());
			}
			// Group 0 is the whole match, so indices 1 to 3 are type, extension and payload; for
			// example, data:image/png;base64,AAAA gives type image and extension .png.
			return new Base64File(matchParts[1], "." + matchParts[2], Convert.FromBase64String(matchParts[3]));
		}
	}
}
