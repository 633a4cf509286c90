using Telvatec.Common.Logging;
using System;

namespace Telvatec.Mdm.Interface
{
    /// <summary>
    /// Holds updated for Parameters and Values.
    /// </summary>
    public class ParameterValueUpdate
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Name of the parameter that should be set.
        /// </summary>
        public String Parameter { get; private set; }

        /// <summary>
        /// Values that need to be set.
        /// </summary>
        public String[] Value { get; private set; }

        /// <summary>
        /// Gets or set if the parameter is valid but sets the parameter only
        /// to true.
        /// </summary>
        public bool ParameterValid
        {
            get
            { return _parameterValid; }
            // Can only go from false to true: assigning false later never clears an earlier true.
            // This lets several handlers in a class chain report results without one undoing
            // another.
            set
            { _parameterValid = value || _parameterValid; }
        }

        /// <summary>
        /// Gets or set if the value is valid but sets the parameter only
        /// to true.
        /// </summary>
        public bool ValueValid
        {
            get
            { return _valueValid; }
            set
            { _valueValid = value || _valueValid; }
        }

        private bool _parameterValid;

        private bool _valueValid;

        /// <summary>
        /// Constructor for Parameter Value update.
        /// </summary>
        /// <param name="parameter">Name of the parameter.</param>
        /// <param name="value">New Values for the parameter.</param>
        public ParameterValueUpdate(String parameter, String[] value)
        {
            _logger.Trace("Cunstructor ParameterValueUpdate(Parameter: {0}, Value: {1})", parameter, value);
            if (parameter != null && value != null)
            {
                // Rejects an empty name with ArgumentException. A null parameter or a null value
                // array throws ArgumentNullException.
                if (parameter != String.Empty)
                {
                    Parameter = parameter;
                    _parameterValid = false;
                    Value = value;
                    _valueValid = false;
                }
                else
                {
                    _logger.Error("ParameterValueUpdate Value Exception({0})", parameter);
                    throw new ArgumentException("Parameter is empty");
                }
            }
            else
            {
                _logger.Error("ParameterValueUpdate Null Exception(Parameter: {0}, Value: {1})", parameter, value);
                throw new ArgumentNullException("parameter");
            }
        }

        public override string ToString()
        {
            // Value is an array, so it is formatted by type name, not by its contents.
            return String.Format("Parameter: {0}, Value: {1}", Parameter, Value);
        }
    }
}
