/*
 * Static helpers for the blue-DAT plugin. One starts characteristic discovery on a connected
 * device through its receiver's dongle. The others convert between byte arrays, UTF-8 text and
 * reversed-order hex text, clean decoded strings, and search byte arrays for a pattern.
 * HexStringToByteArray and ByteArrayToHexString undo each other for even-length hex.
 */
using System;
using System.Text;
using System.Xml;
using Telvatec.Common.Logging;
using Telvatec.Mdm.BgApiDriver;

namespace Telvatec.Mdm.Plugins
{
    public static class BlueDatHelper
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Starts discovery only when the device has a non-negative connection handle; otherwise it
        /// returns at once. The device's WaitAnswerHandle acts as a one-command gate. The call
        /// waits up to one second for it, and if it never comes no command is sent and the state
        /// stays FINDINGCHARACTERISTICS.
        /// </summary>
        public static void RefreshCharacteristicHandles(IBluetoothDevice device, BlueDatReceiver receiver)
        {
            _logger.Trace("BlueDatReceiver RefreshCharacteristicHandles ib {0}", device);
            if (device.ConnectionHandle >= 0)
            {
                device.State = BleDeviceStateEnum.FINDINGCHARACTERISTICS;
                if (device.WaitAnswerHandle.WaitOne(1000))
                {
                    try 
                    {
                        var response = receiver.BgDongle.ble_cmd_attclient_read_by_type((byte)device.ConnectionHandle, 0x0001, 0xFF, new byte[] { 0x03, 0x28 });
                        // On a failed result or an exception the gate is set again, so the next
                        // command is not blocked. On success it stays taken until it is set
                        // elsewhere.
                        if (response.result != 0)
                        {
                            device.WaitAnswerHandle.Set();
                            _logger.Warn("RefreshCharacteristicHandles: {0}", BgApi.Ble_Error2String[response.result]);
                        }
                    }
                    catch (BgApiException ex)
                    {
                        device.WaitAnswerHandle.Set();
                        _logger.WarningException(ex, "RefreshCharacteristicHandles");
                    }
                }
                else
                {
                    _logger.Error("RefreshCharacteristicHandles Timeout!");
                }
            }
        }

        /// <summary>
        /// A default UTF8Encoding turns invalid byte sequences into replacement characters instead
        /// of throwing.
        /// </summary>
        public static string ByteArrayToString(byte[] arrayToConvert)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string msg = encoding.GetString(arrayToConvert);
            return msg;
        }

        /// <summary>
        /// Drops NUL characters, then copies over only the characters that XmlConvert.IsXmlChar
        /// accepts. The returned string holds the kept characters, so "A\x00B\x01" gives "AB".
        /// </summary>
        public static string RemoveAllUnwritableChars(string value)
        {
            string returnValue = value.Replace("\x00", string.Empty);
            string unprintable = string.Empty;
            foreach (char c in returnValue)
            {
                if (XmlConvert.IsXmlChar(c))
                {
                    unprintable += c;
                }
            }

            return unprintable;
        }

        /// <summary>
        /// Expects hex text with the most significant byte first and returns the bytes least
        /// significant first. For example, "1A2B" gives { 0x2B, 0x1A }. With an odd length the
        /// leading character is never read, and a non-hex pair throws.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i + 1 < NumberChars; i += 2)
            {
                 bytes[i/2] = Convert.ToByte(hex.Substring(NumberChars-2 - i, 2), 16);
            }
            return bytes;
        }

        public static byte[] StringToByteArray(string hex)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] bytes = encoding.GetBytes(hex);
            return bytes;
        }

        /// <summary>
        /// Writes the bytes from last to first, two upper-case hex digits each, so { 0x2B, 0x1A }
        /// gives "1A2B". An empty array gives an empty string.
        /// </summary>
        public static string ByteArrayToHexString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            for (int i = ba.Length - 1; i >= 0; i--)
                hex.AppendFormat("{0:X2}", ba[i]);

            return hex.ToString().Substring(0, hex.ToString().Length);
        }

        /// <summary>
        /// An empty toFind matches at offset 0 and returns true, even when toSearch is empty.
        /// </summary>
        public static bool ContainsSqeuence(byte[] toSearch, byte[] toFind)
        {
            // Every window is checked, up to the one that ends on the last byte. With a 4-byte
            // array and a 2-byte pattern, offsets 0 to 2 are checked.
            for (int i = 0; i + toFind.Length <= toSearch.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < toFind.Length; j++)
                    if (toSearch[i + j] != toFind[j])
                    {
                        match = false;
                        break;
                    }
                if (match)
                {
                    return (true);
                }
            }

            return (false);
        }

    }
}
