/*
 * Exception naming the rejected id in its message, for example Invalid id: "X", and keeping it in
 * Id.
 */
using System;

namespace Telvatec.Mdm.Interface
{
    public class InvalidIdException : Exception
    {
        public string Id { get; private set; }

        public InvalidIdException(string id)
            : base(String.Format("Invalid id: \"{0}\"", id))
        {
            Id = id;
        }
    }
}
