/*
 * Base for devices attached to an input: besides the identity inherited from DeviceWcfBase it
 * keeps a case-insensitive list of named parameters, each a string array. SetParameter handles a
 * few built-in names, stores any parameter already in the list, lets the derived device judge the
 * update through SetConfigParameter and, when the update ends valid, reports it through the owning
 * input's FireupdatedDeviceConfigDataEvent with this device's serial number. Changes to Connected
 * are reported the same way on a worker task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Interface
{
    public abstract partial class DeviceBase : DeviceWcfBase, IDeviceBase
    {
        static private Logger _logger = LogManager.GetLogger();

        private IInputBase _inputBase;

        public IInputBase InputBase
        {
            get { return _inputBase; }

            // Assigning an input also copies its Id into InputId, so the two stay in step only
            // through this setter.
            set
            {
                _logger.Trace("setInputbase(Value: {0})", value);

                if (value == null)
                {
                    _logger.Error("setInputBase Null Exception(Value: {0})", value);
                    throw new ArgumentNullException(nameof(value));
                }

                _inputBase = value;
                InputId = _inputBase.Id;
            }
        }

        // Liste mit Gerätespezifischen Einstellungen
        protected internal Dictionary<string, string[]> parameterList;

        private bool _connected;
        public bool Connected {
            get => _connected;
            set
            {
                if (value == _connected) return;
                _connected = value;
                // The event is raised on a worker task so the caller setting Connected is not
                // blocked by the listeners; it carries the value of this change.
                Task.Factory.StartNew(() => FireDeviceConfigUpdatedEvent("CONNECTED", new string[] { value.ToString() }));
            }
        }


        // Konstruktor
        public DeviceBase(IInputBase input, string serialNumber)
        {
            _logger.Trace("DeviceBase Construktor");

            // SerialNumber and InputBase are set first because the Id entry reads InputBase.Id;
            // name takes the Name at this moment, empty from DeviceWcfBase unless it was set
            // earlier.
            if (input != null)
            {
                SerialNumber = serialNumber;
                InputBase = input;

                // Standard parameters of every device.
                parameterList = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
                {
                    {"name", new String[]{ Name } },
                    {"hasError", new String[]{ _hasError.ToString() } },
                    { "Id", new string[]{InputBase.Id} }
                };
            }
            else
            {
                _logger.Error("DeviceBase Construktor Null Exception(Input: {0})", input);
                throw new ArgumentNullException("Input darf nicht Null sein.");
            }

        }

        /// <summary>
        /// Hook for derived devices, called on every SetParameter after the built-in handling; it
        /// may set ParameterValid and ValueValid, and its return value is not used.
        /// </summary>
        protected internal abstract bool SetConfigParameter(ParameterValueUpdate parameterValueUpdate);

        public virtual void SetParameter(ParameterValueUpdate parameterValueUpdate)
        {
            _logger.Trace("SetParameter({0})", parameterValueUpdate);
            if (parameterValueUpdate == null)
            {
                _logger.Error("setParameter Null Exception({0})", parameterValueUpdate);
                throw new ArgumentNullException("parameter");
            }

            var parameter = parameterValueUpdate.Parameter;
            var values = parameterValueUpdate.Value;

            // Built-in branches mark the parameter as known, but the value as valid only when a
            // usable first value exists; isActive needs text that bool.TryParse accepts, such as
            // True.
            if (parameter.Equals("Name", StringComparison.OrdinalIgnoreCase))
            {
                parameterValueUpdate.ParameterValid = true;

                if (values.Length != 0 && values[0] != null)
                {
                    Name = values[0];
                    parameterValueUpdate.ValueValid = true;
                }
            }
            else if (parameter.Equals("DeviceType", StringComparison.OrdinalIgnoreCase))
            {
                parameterValueUpdate.ParameterValid = true;

                if (values.Length != 0 && values[0] != null)
                {
                    DeviceType = values[0];
                    parameterValueUpdate.ValueValid = true;
                }
            }
            else if (parameter.Equals("isActive", StringComparison.OrdinalIgnoreCase))
            {
                // Value[0] : Can be Empty
                parameterValueUpdate.ParameterValid = true;

                bool value;
                if (values.Length != 0 && bool.TryParse(values[0], out value))
                {
                    IsActive = value;

                    parameterValueUpdate.ValueValid = true;
                }
            }
            else if (InputBase.DeviceListEditable && parameter.Equals("remove", StringComparison.OrdinalIgnoreCase))
            {
                parameterValueUpdate.ParameterValid = true;
                parameterValueUpdate.ValueValid = true;

                InputBase.RemoveDevice(this);
            }

            // Wenn Parameter bin Device vorhanden
            if (parameterList.ContainsKey(parameter))
            {
                parameterList[parameter] = values;
                parameterValueUpdate.ParameterValid = true;
                parameterValueUpdate.ValueValid = true;
            }

            SetConfigParameter(parameterValueUpdate);

            // Only updates valid on both flags are announced; an unknown parameter stays silent
            // unless SetConfigParameter accepted it.
            if(parameterValueUpdate.ParameterValid  && parameterValueUpdate.ValueValid)
                FireDeviceConfigUpdatedEvent(parameter, values);
        }

        /// <summary>
        /// Connected is answered from the live property; every other name must be in the list, and
        /// the stored array itself is returned, so changing it changes the device's parameter.
        /// </summary>
        public virtual string[] GetParameter(string parameter)
        {
            if (parameter.Equals("Connected", StringComparison.OrdinalIgnoreCase))
            {
                return new string[] { Connected.ToString() };
            }


            if (parameterList.ContainsKey(parameter))
                return parameterList[parameter];

            _logger.Warn("GetParameter InvalidConfigParameter Exception(Parameter: {0}", parameter);
            throw new InvalidConfigParameterException(InputId, SerialNumber, parameter);
        }

        protected internal virtual void FireDeviceConfigUpdatedEvent(string parameter, string[] value)
        {
            _logger.Trace("FireDeviceConfigUpdatedEvent(Parameter: {0}, Value: {1})", parameter, value);
            InputBase.FireupdatedDeviceConfigDataEvent(SerialNumber, parameter, value);
        }

        public virtual void ShutDown()
        {
            
        }
    }
}
