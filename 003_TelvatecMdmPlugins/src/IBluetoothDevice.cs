using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Connection and work phase of a device. Only DISCONNECTED blocks writes, and
    /// READINGCHARACTERISTICS keeps a firmware change from refreshing the handles.
    /// </summary>
    public enum BleDeviceStateEnum {
        DISCONNECTED,           // Device is disconnected
        FINDINGSERVICE,         // Searchin for Parent Service
        FOUNDELIASSERVICE,      // Found Service and Connect to devoce
        MEASUREMENT,            // Measurement mode
        SENDINGTXBUFFER,        // Writing TXBuffer Characteristic
        FINDINGCHARACTERISTICS, // Find Handles for all Characteristics
        READINGCONFIGURATIONS,  // Read all unknown Characteristics
        CHECKINGVERSION,        // Checking Device Version
        READINGCHARACTERISTICS  // Reading all Characteristics of this Device (from User Validation)
    }

    /// <summary>
    /// What Characteristic and the helpers need from a Bluetooth device: the link handle, the
    /// state, the list that characteristics register into, and the lock that orders requests.
    /// </summary>
    public interface IBluetoothDevice
    {
        // Properties
        Characteristic FirmwareRevision { get; }
        /// <summary>
        /// A negative value means disconnected.
        /// </summary>
        int ConnectionHandle { get; set; }
        BleDeviceStateEnum State { get; set; }
        List<Characteristic> CharacteristicList { get; }
        string SerialNumber { get; }
        /// <summary>
        /// Serialises requests on the link. Whoever takes it must make sure it is set again once
        /// the answer comes or the request fails.
        /// </summary>
        AutoResetEvent WaitAnswerHandle { get; }
        /// <summary>
        /// Raw Bluetooth device address bytes.
        /// </summary>
        byte[] ByteAdress { get; } // Device adress in byte[]

        // Methods
        /// <summary>
        /// Search all Handles of these Device Characteristics and set these Handles
        /// </summary>
        void RefreshCharacteristicHandles();

        /// <summary>
        /// Update changed Parameter from device (No Change request)
        /// </summary>
        /// <param name="handle">Value Handle</param>
        /// <param name="properties">Characteristic Properties</param>
        /// <param name="valueLen">Byte Value length</param>
        /// <param name="value">Value</param>
        void SetCharacteristicValue(Byte handle, Byte properties, int valueLen, Byte[] value);

        /// <summary>
        /// Read the next not read Characteristic
        /// </summary>
        /// <returns></returns>
        bool ReadNextCharacteristic();
    }
}
