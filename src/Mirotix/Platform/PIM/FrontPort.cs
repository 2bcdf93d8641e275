namespace Mirotix.Platform.PIM
{
    /// <summary>
    /// A port on the front panel, as a Measurement's Tx or Rx port. No caller names a value yet.
    /// </summary>
    public enum FrontPort
    {
    }

    /// <summary>
    /// Receive switch setting of a Measurement. No caller names a value yet.
    /// </summary>
    public enum RxSwitch
    {
    }
}
