/*
 * Extension methods that turn a JSON token's string value into an enum member or into a port
 * looked up by name in the user state.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IVAApp.Data
{
	public static class JTokenExtensions
	{
		public static TEnum ToEnum<TEnum>(this JToken token) where TEnum : struct
		{
			TEnum result;
			var str = (string)token;
			if (Enum.TryParse(str, out result))
				return result;
			throw new ArgumentException(string.Format("Requested value '{0}' was not found.", str));
		}

		public static PortModel ToPort(this JToken token, UserStateModel state)
		{
			var port = (string)token;
			// A null or empty name yields null without a lookup.
			if (!string.IsNullOrEmpty(port))
				return state.GetPortByName(port, true);
			return null;
		}
	}
}
