/*
 * Device categories, exposed to WCF as data contract enum members with fixed numeric values.
 */
using System.Runtime.Serialization;
using System.Timers;

namespace Telvatec.Mdm.Interface
{
    [DataContract(Namespace = "http://Telvatec.Mdm")]
    public enum DeviceCatagoryEnum
    {
        [EnumMember]MeasurementDevice = 0b0,
        [EnumMember]RequestDevice = 0b1,
        [EnumMember]ComPortDevice = 0b10
    }
}
