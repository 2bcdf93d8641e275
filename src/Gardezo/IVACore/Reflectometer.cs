/*
 * Concrete reflectometer whose constructor only passes the instrument to AbstractReflectometer;
 * all behaviour is inherited.
 */
using System.Reactive.Subjects;
using Gardezo.IVACommon;
using Mirotix.Platform;
using Mirotix.Platform.Calibration;

namespace Gardezo.IVACore
{
    public class Reflectometer : AbstractReflectometer
    {
        public Reflectometer(AbstractIVA iva) : base(iva)
        {
        }
    }
}
