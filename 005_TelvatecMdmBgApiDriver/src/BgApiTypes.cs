/*
 * Holds the stack's result codes, their texts, and the shared types used by commands and events:
 * the exception SendCommand throws, the device address, and the base classes of responses and
 * events. The codes fall into ranges by their high byte: 0x01xx for the names of general errors,
 * 0x02xx for the link and connection errors and 0x04xx for the attribute errors.
 * BgApi.Ble_Error2String is the shared instance of the text table.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Telvatec.Mdm.BgApiDriver
{
    /// <summary>
    /// Result and reason codes of the BLE stack.
    /// </summary>
    public enum ble_error : ushort
    {
        /// <summary>
        /// Zero marks success and is also the default of BgApiResponse.result.
        /// </summary>
        ble_err_success = 0,
        ble_err_invalid_param = 0x0180,
        ble_err_wrong_state = 0x0181,
        ble_err_out_of_memory = 0x0182,
        ble_err_not_implemented = 0x0183,
        ble_err_invalid_command = 0x0184,
        ble_err_timeout = 0x0185,
        ble_err_not_connected = 0x0186,
        ble_err_flow = 0x0187,
        ble_err_user_attribute = 0x0188,
        ble_err_invalid_license_key = 0x0189,
        ble_err_command_too_long = 0x018A,
        ble_err_out_of_bonds = 0x018B,
        ble_err_script_overflow = 0x018C,
        ble_err_auth_fail = 0x0205,
        ble_err_pin_or_key_missing = 0x0206,
        ble_err_memory_capacity_exceeded = 0x0207,
        ble_err_connection_timeout = 0x0208,
        ble_err_connection_limit_exceeded = 0x0209,
        ble_err_command_disallowed = 0x020C,
        ble_err_invalid_command_parameters = 0x0212,
        ble_err_remote_user_terminated = 0x0213,
        ble_err_connection_terminated_by_local_host = 0x0216,
        ble_err_ll_response_timeout = 0x0222,
        ble_err_ll_instant_passed = 0x0228,
        ble_err_controller_busy = 0x023A,
        ble_err_unacceptable_connection_interval = 0x023B,
        ble_err_directed_advertising_timeout = 0x023C,
        ble_err_mic_failure = 0x023D,
        ble_err_connection_failed_to_be_established = 0x023E,
        ble_err_att_invalid_handle = 0x0401,
        ble_err_att_read_not_permitted = 0x0402,
        ble_err_att_write_not_permitted = 0x0403,
        ble_err_att_invalid_pdu = 0x0404,
        ble_err_att_insufficient_authentication = 0x0405,
        ble_err_att_request_not_supported = 0x0406,
        ble_err_att_invalid_offset = 0x0407,
        ble_err_att_insufficient_authorization = 0x0408,
        ble_err_att_prepare_queue_full = 0x0409,
        ble_err_att_attribute_not_found = 0x040A,
        ble_err_att_attribute_not_long = 0x040B,
        ble_err_att_insufficient_enc_key_size = 0x040C,
        ble_err_att_invalid_attribute_value_length = 0x040D,
        ble_err_att_unlikely_error = 0x040E,
        ble_err_att_insufficient_encryption = 0x040F,
        ble_err_att_unsupported_group_type = 0x0410,
        ble_err_att_insufficient_resources = 0x0411,
        ble_err_att_application = 0x0480
    }

    /// <summary>
    /// Texts of the error codes, indexed by code; a code without text gives its number.
    /// </summary>
    public class BleErrorStrings
    {
        /// <summary>
        /// One text per named code; codes missing from this table fall back to their number.
        /// </summary>
        private readonly Dictionary<ble_error, string> _texts = new Dictionary<ble_error, string>
        {
            { ble_error.ble_err_success, "Success" },
            { ble_error.ble_err_invalid_param, "Invalid Parameter" },
            { ble_error.ble_err_wrong_state, "Device in Wrong State" },
            { ble_error.ble_err_out_of_memory, "Out Of Memory" },
            { ble_error.ble_err_not_implemented, "Feature Not Implemented" },
            { ble_error.ble_err_invalid_command, "Command Not Recognized" },
            { ble_error.ble_err_timeout, "Timeout" },
            { ble_error.ble_err_not_connected, "Not Connected" },
            { ble_error.ble_err_flow, "Flow" },
            { ble_error.ble_err_user_attribute, "User Attribute" },
            { ble_error.ble_err_invalid_license_key, "Invalid License Key" },
            { ble_error.ble_err_command_too_long, "Command Too Long" },
            { ble_error.ble_err_out_of_bonds, "Out of Bonds" },
            { ble_error.ble_err_script_overflow, "Script Overflow" },
            { ble_error.ble_err_auth_fail, "Authentication Failure" },
            { ble_error.ble_err_pin_or_key_missing, "Pin or Key Missing" },
            { ble_error.ble_err_memory_capacity_exceeded, "Memory Capacity Exceeded" },
            { ble_error.ble_err_connection_timeout, "Connection Timeout" },
            { ble_error.ble_err_connection_limit_exceeded, "Connection Limit Exceeded" },
            { ble_error.ble_err_command_disallowed, "Command Disallowed" },
            { ble_error.ble_err_invalid_command_parameters, "Invalid Command Parameters" },
            { ble_error.ble_err_remote_user_terminated, "Remote User Terminated Connection" },
            { ble_error.ble_err_connection_terminated_by_local_host, "Connection Terminated by Local Host" },
            { ble_error.ble_err_ll_response_timeout, "Link Layer Response Timeout" },
            { ble_error.ble_err_ll_instant_passed, "Link Layer Instant Passed" },
            { ble_error.ble_err_controller_busy, "Controller Busy" },
            { ble_error.ble_err_unacceptable_connection_interval, "Unacceptable Connection Interval" },
            { ble_error.ble_err_directed_advertising_timeout, "Directed Advertising Timeout" },
            { ble_error.ble_err_mic_failure, "MIC Failure" },
            { ble_error.ble_err_connection_failed_to_be_established, "Connection Failed to be Established" },
            { ble_error.ble_err_att_invalid_handle, "Invalid Handle" },
            { ble_error.ble_err_att_read_not_permitted, "Read Not Permitted" },
            { ble_error.ble_err_att_write_not_permitted, "Write Not Permitted" },
            { ble_error.ble_err_att_invalid_pdu, "Invalid PDU" },
            { ble_error.ble_err_att_insufficient_authentication, "Insufficient Authentication" },
            { ble_error.ble_err_att_request_not_supported, "Request Not Supported" },
            { ble_error.ble_err_att_invalid_offset, "Invalid Offset" },
            { ble_error.ble_err_att_insufficient_authorization, "Insufficient Authorization" },
            { ble_error.ble_err_att_prepare_queue_full, "Prepare Queue Full" },
            { ble_error.ble_err_att_attribute_not_found, "Attribute Not Found" },
            { ble_error.ble_err_att_attribute_not_long, "Attribute Not Long" },
            { ble_error.ble_err_att_insufficient_enc_key_size, "Insufficient Encryption Key Size" },
            { ble_error.ble_err_att_invalid_attribute_value_length, "Invalid Attribute Value Length" },
            { ble_error.ble_err_att_unlikely_error, "Unlikely Error" },
            { ble_error.ble_err_att_insufficient_encryption, "Insufficient Encryption" },
            { ble_error.ble_err_att_unsupported_group_type, "Unsupported Group Type" },
            { ble_error.ble_err_att_insufficient_resources, "Insufficient Resources" },
            { ble_error.ble_err_att_application, "Application Error" }
        };

        public string this[ble_error error]
        {
            get
            {
                string text;
                // A code with no text is shown as hex: 0x0199 gives "Unknown Error 0x0199", and
                // 0x0401 gives "Invalid Handle".
                return _texts.TryGetValue(error, out text) ? text : string.Format("Unknown Error 0x{0:X4}", (int)error);
            }
        }

        public string this[int error]
        {
            // Lets callers pass a raw result, such as a ushort field widened to int, without
            // casting it to the enum.
            get { return this[(ble_error)error]; }
        }
    }

    /// <summary>
    /// A command that got no answer, or a port that is not open.
    /// </summary>
    public class BgApiException : Exception
    {
        public BgApiException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A Bluetooth device address. Address holds the bytes as on the wire, least significant
    /// first; the text form is hex, most significant first.
    /// </summary>
    public class bd_addr
    {
        /// <summary>
        /// Six zeros until filled; an address decoded from a short packet can hold fewer bytes.
        /// </summary>
        public byte[] Address = new byte[6];

        public override string ToString()
        {
            var hex = new StringBuilder(Address.Length * 2);
            // Walks from the last byte to the first: bytes 01 02 03 04 05 06 print as
            // 060504030201.
            for (int i = Address.Length - 1; i >= 0; i--)
                hex.AppendFormat("{0:X2}", Address[i]);
            return hex.ToString();
        }
    }

    /// <summary>
    /// Base of all responses. Responses of commands whose answer carries no result have 0.
    /// </summary>
    public abstract class BgApiResponse
    {
        /// <summary>
        /// Read from the response payload by each command method; 0 means success.
        /// </summary>
        public ushort result;
    }

    /// <summary>
    /// Base of all events.
    /// </summary>
    public abstract class BgApiEvent
    {
    }
}
