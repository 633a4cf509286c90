/*
 * Pairs each command with its class and message ids and decodes the events the plug-in uses into
 * typed objects. A command method builds its payload with Payload, sends it through SendCommand
 * and reads the response fields in wire order into a response object. DecodeEvent runs on the
 * reader thread inside ParsePackets and picks the event class from the class and event id pair.
 * Fields are read in the order they lie in the packet, and PayloadReader gives zeros for bytes
 * that are missing.
 */
namespace Telvatec.Mdm.BgApiDriver
{
    /// <summary>
    /// The commands, responses and events of the BLE stack that the plug-in uses.
    /// </summary>
    public partial class BgApi
    {
        /// <summary>
        /// Class ids shared by commands, responses and events; the second id byte picks the message
        /// within the class.
        /// </summary>
        private const byte ClassSystem = 0, ClassConnection = 3, ClassAttClient = 4, ClassGap = 6;

        #region Responses

        public class ble_msg_system_hello_rsp_t : BgApiResponse
        {
        }

        public class ble_msg_system_address_get_rsp_t : BgApiResponse
        {
            public bd_addr address;
        }

        public class ble_msg_connection_disconnect_rsp_t : BgApiResponse
        {
            public byte connection;
        }

        public class ble_msg_attclient_read_by_group_type_rsp_t : BgApiResponse
        {
            public byte connection;
        }

        public class ble_msg_attclient_read_by_type_rsp_t : BgApiResponse
        {
            public byte connection;
        }

        public class ble_msg_attclient_read_by_handle_rsp_t : BgApiResponse
        {
            public byte connection;
        }

        public class ble_msg_attclient_attribute_write_rsp_t : BgApiResponse
        {
            public byte connection;
        }

        public class ble_msg_gap_discover_rsp_t : BgApiResponse
        {
        }

        public class ble_msg_gap_connect_direct_rsp_t : BgApiResponse
        {
            public byte connection_handle;
        }

        public class ble_msg_gap_end_procedure_rsp_t : BgApiResponse
        {
        }

        public class ble_msg_gap_set_scan_parameters_rsp_t : BgApiResponse
        {
        }

        #endregion

        #region Events

        public class ble_msg_system_protocol_error_evt_t : BgApiEvent
        {
            public ushort reason;
        }

        public class ble_msg_connection_status_evt_t : BgApiEvent
        {
            public byte connection;
            public byte flags;
            public bd_addr address;
            public byte address_type;
            public ushort conn_interval;
            public ushort timeout;
            public ushort latency;
            public byte bonding;
        }

        public class ble_msg_connection_disconnected_evt_t : BgApiEvent
        {
            public byte connection;
            public ushort reason;
        }

        public class ble_msg_attclient_procedure_completed_evt_t : BgApiEvent
        {
            public byte connection;
            public ushort result;
            public ushort chrhandle;
        }

        public class ble_msg_attclient_group_found_evt_t : BgApiEvent
        {
            public byte connection;
            public ushort start;
            public ushort end;
            public byte[] uuid;
        }

        public class ble_msg_attclient_attribute_value_evt_t : BgApiEvent
        {
            public byte connection;
            public ushort atthandle;
            public byte type;
            public byte[] value;

            /// <summary>
            /// Byte count of the attribute value.
            /// </summary>
            public int Length
            {
                get { return value.Length; }
            }
        }

        public class ble_msg_gap_scan_response_evt_t : BgApiEvent
        {
            public sbyte rssi;
            public byte packet_type;
            public bd_addr sender;
            public byte address_type;
            public byte bond;
            public byte[] data;

            public byte[] Data
            {
                get { return data; }
            }
        }

        private static BgApiEvent DecodeEvent(byte classId, byte eventId, PayloadReader r)
        {
            // Class id in the high byte and event id in the low byte: class 4, event 5 gives
            // 0x0405, an attribute value event.
            switch ((classId << 8) | eventId)
            {
                case (ClassSystem << 8) | 6:
                    // Protocol error events carry only a two-byte reason.
                    return new ble_msg_system_protocol_error_evt_t { reason = r.U16() };
                case (ClassConnection << 8) | 0:
                    return new ble_msg_connection_status_evt_t
                    {
                        connection = r.U8(), flags = r.U8(), address = r.Address(), address_type = r.U8(),
                        conn_interval = r.U16(), timeout = r.U16(), latency = r.U16(), bonding = r.U8()
                    };
                case (ClassConnection << 8) | 4:
                    return new ble_msg_connection_disconnected_evt_t { connection = r.U8(), reason = r.U16() };
                case (ClassAttClient << 8) | 1:
                    return new ble_msg_attclient_procedure_completed_evt_t { connection = r.U8(), result = r.U16(), chrhandle = r.U16() };
                case (ClassAttClient << 8) | 2:
                    return new ble_msg_attclient_group_found_evt_t { connection = r.U8(), start = r.U16(), end = r.U16(), uuid = r.Array8() };
                case (ClassAttClient << 8) | 5:
                    return new ble_msg_attclient_attribute_value_evt_t { connection = r.U8(), atthandle = r.U16(), type = r.U8(), value = r.Array8() };
                case (ClassGap << 8) | 0:
                    return new ble_msg_gap_scan_response_evt_t
                    {
                        rssi = (sbyte)r.U8(), packet_type = r.U8(), sender = r.Address(), address_type = r.U8(), bond = r.U8(), data = r.Array8()
                    };
                default:
                    _logger.Trace("BgApi unhandled event {0},{1}", classId, eventId);
                    // ParsePackets drops null events, so unhandled ids never reach NewBgApiEvent.
                    return null;
            }
        }

        #endregion

        #region Commands

        public ble_msg_system_hello_rsp_t ble_cmd_system_hello()
        {
            // The response carries nothing to read; success means that a matching response arrived
            // in time, and a timeout throws BgApiException.
            SendCommand(ClassSystem, 1, Payload());
            return new ble_msg_system_hello_rsp_t();
        }

        public ble_msg_system_address_get_rsp_t ble_cmd_system_address_get()
        {
            var r = SendCommand(ClassSystem, 2, Payload());
            // The address is six bytes taken straight from the response payload.
            return new ble_msg_system_address_get_rsp_t { address = r.Address() };
        }

        public ble_msg_connection_disconnect_rsp_t ble_cmd_connection_disconnect(int connection)
        {
            var r = SendCommand(ClassConnection, 0, Payload((byte)connection));
            // The disconnect response carries the connection byte first and then the two-byte
            // result.
            return new ble_msg_connection_disconnect_rsp_t { connection = r.U8(), result = r.U16() };
        }

        public ble_msg_attclient_read_by_group_type_rsp_t ble_cmd_attclient_read_by_group_type(int connection, int start, int end, byte[] uuid)
        {
            // Payload is connection (1), start (2), end (2), then the UUID with a length byte: a
            // two-byte UUID gives 8 bytes. Results arrive later as events.
            var r = SendCommand(ClassAttClient, 1, Payload((byte)connection, (ushort)start, (ushort)end, uuid));
            return new ble_msg_attclient_read_by_group_type_rsp_t { connection = r.U8(), result = r.U16() };
        }

        public ble_msg_attclient_read_by_type_rsp_t ble_cmd_attclient_read_by_type(int connection, int start, int end, byte[] uuid)
        {
            // Same layout as the group-type read.
            var r = SendCommand(ClassAttClient, 2, Payload((byte)connection, (ushort)start, (ushort)end, uuid));
            return new ble_msg_attclient_read_by_type_rsp_t { connection = r.U8(), result = r.U16() };
        }

        public ble_msg_attclient_read_by_handle_rsp_t ble_cmd_attclient_read_by_handle(int connection, int chrhandle)
        {
            // Payload is connection (1) then handle (2); the value arrives later as an event.
            var r = SendCommand(ClassAttClient, 4, Payload((byte)connection, (ushort)chrhandle));
            return new ble_msg_attclient_read_by_handle_rsp_t { connection = r.U8(), result = r.U16() };
        }

        public ble_msg_attclient_attribute_write_rsp_t ble_cmd_attclient_attribute_write(int connection, int atthandle, byte[] data)
        {
            // The data goes out with a one-byte length in front of it.
            var r = SendCommand(ClassAttClient, 5, Payload((byte)connection, (ushort)atthandle, data));
            return new ble_msg_attclient_attribute_write_rsp_t { connection = r.U8(), result = r.U16() };
        }

        public ble_msg_gap_discover_rsp_t ble_cmd_gap_discover(int mode)
        {
            // One mode byte; found devices arrive as scan response events.
            var r = SendCommand(ClassGap, 2, Payload((byte)mode));
            return new ble_msg_gap_discover_rsp_t { result = r.U16() };
        }

        public ble_msg_gap_connect_direct_rsp_t ble_cmd_gap_connect_direct(bd_addr address, int addr_type, int conn_interval_min, int conn_interval_max, int timeout, int latency)
        {
            // Payload is six address bytes, the address type, then four two-byte fields: 15 bytes
            // in all. The response carries the result before the handle.
            var r = SendCommand(ClassGap, 3, Payload(address, (byte)addr_type, (ushort)conn_interval_min, (ushort)conn_interval_max, (ushort)timeout, (ushort)latency));
            return new ble_msg_gap_connect_direct_rsp_t { result = r.U16(), connection_handle = r.U8() };
        }

        public ble_msg_gap_end_procedure_rsp_t ble_cmd_gap_end_procedure()
        {
            var r = SendCommand(ClassGap, 4, Payload());
            // The response carries only the result.
            return new ble_msg_gap_end_procedure_rsp_t { result = r.U16() };
        }

        public ble_msg_gap_set_scan_parameters_rsp_t ble_cmd_gap_set_scan_parameters(int scan_interval, int scan_window, int active)
        {
            // Two two-byte fields and then one byte: 5 bytes in all.
            var r = SendCommand(ClassGap, 7, Payload((ushort)scan_interval, (ushort)scan_window, (byte)active));
            return new ble_msg_gap_set_scan_parameters_rsp_t { result = r.U16() };
        }

        #endregion
    }
}
