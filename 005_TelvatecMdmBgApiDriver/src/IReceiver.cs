namespace Telvatec.Common.Serial
{
    /// <summary>
    /// A serial device that a receiver can be opened on.
    /// </summary>
    public interface IReceiver
    {
        /// <summary>
        /// Path that opens the device, unique on this machine.
        /// </summary>
        string UniqueName { get; }

        /// <summary>
        /// Name that tells maker and product of the device.
        /// </summary>
        string FriendlyName { get; }
    }
}
