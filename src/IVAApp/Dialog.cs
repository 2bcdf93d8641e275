/*
 * Holds a dialog's window state, position, size and a list of extra strings, and converts it to
 * and from a JSON object keyed state, x, y, width, height and extras. FromJToken returns null for
 * any token that is not an object, and ToJObject returns null for a null instance, so the two pass
 * absence through unchanged.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using IVAApp.Data;

namespace IVAApp
{
    public class DialogInfo
    {
        #region Fields
        public enum DialogState { Closed, Normal, Maximized }
        #endregion

        #region Constructors
        public DialogInfo()
        {
            // Starts empty so a dialog read from JSON without an extras key still has a usable
            // list.
            Extras = new List<string>();
        }
        #endregion
        #region Properties
        public DialogState State { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public List<string> Extras {get; set;}
        #endregion

        public static DialogInfo FromJToken(JToken token)
        {
            var temp = token as JObject;

            if (temp == null)
                return null;

            // State, x, y, width and height are read directly from the object, with no fallback
            // for a missing key.
            var info = new DialogInfo
            {
                State = temp["state"].ToEnum<DialogState>(),
                X = (double)temp["x"],
                Y = (double)temp["y"],
                Width = (double)temp["width"],
                Height = (double)temp["height"]
            };

            JToken extras = null;
            // Extras is optional; when absent, the empty list from the constructor stays.
            if (temp.TryGetValue("extras", out extras))
                info.Extras = new List<string>(extras.Values<string>());

            return info;
        }
    }

    public static class DialogInfoExtensions
    {
        public static JObject ToJObject(this DialogInfo info)
        {
            if (info == null)
                return null;

            return new JObject(
                new JProperty("state", info.State),
                new JProperty("x", info.X),
                new JProperty("y", info.Y),
                new JProperty("width", info.Width),
                new JProperty("height", info.Height),
                new JProperty("extras", info.Extras)
            );
        }
    }
}
