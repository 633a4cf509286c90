/*
 * Config access for outputs: set and read named parameters as string arrays.
 */
using System;

namespace Telvatec.Mdm.Interface
{
    public interface OutputConfigInterface
    {
        void SetOutputConfigParameter(String parameter, String[] value);

        String[] GetOutputConfigParameter(String parameter);
    }
}
