/*
 * Holds an optional minimum, maximum and value that cannot change after construction, plus one
 * shared empty instance.
 */
namespace Mirotix.Platform.PIM
{
    public class Alarm
    {
        /// <summary>
        /// One shared instance with all three values null; the private setters keep it from
        /// changing.
        /// </summary>
        public static readonly Alarm Null = new Alarm(null, null, null);

        public Alarm(double? minimum, double? maximum, double? value)
        {
            Minimum = minimum;
            Maximum = maximum;
            Value = value;
        }

        public double? Minimum { get; private set; }
        public double? Maximum { get; private set; }
        public double? Value { get; private set; }
    }
}
