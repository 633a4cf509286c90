/*
 * License exception recording which limit was hit; its constructor reads demo mode from
 * Database.Instance, so creating it builds and loads the Database if none exists yet.
 */
using System;

namespace Telvatec.Mdm.Interface
{
    public class InvalidLicenseException : Exception
    {
        public enum LimitEnum
        {
            LimitedDevicesOnly,
            InputNotLicensed
        }

        public LimitEnum Limit { get; private set; }
        public bool IsDemoMode { get; private set; }

        public InvalidLicenseException(LimitEnum limit, string message) : base(message)
        {
            this.Limit = limit;

            this.IsDemoMode = Database.Instance.LicenseChecker.IsDemoMode;
        }
    }
}
