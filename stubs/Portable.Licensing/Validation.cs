// Stand-in for the Portable.Licensing package (validation part), see License.cs.
using System;
using System.Collections.Generic;

namespace Portable.Licensing.Validation
{
    public interface IValidationFailure
    {
        string Message { get; }
        string HowToResolve { get; }
    }

    public interface IValidationChain
    {
        IValidationChain ExpirationDate();
        IValidationChain Signature(string publicKey);
        IValidationChain When(Predicate<License> predicate);
        IValidationChain And();
        IEnumerable<IValidationFailure> AssertValidLicense();
    }

    internal class ValidationFailure : IValidationFailure
    {
        public string Message { get; set; }
        public string HowToResolve { get; set; }
    }

    /// <summary>
    /// Collects the checks in the order they are named; When limits the check just named. The
    /// checks run in AssertValidLicense, which stops at the first failure.
    /// </summary>
    internal class ValidationChain : IValidationChain
    {
        private class Check
        {
            public Func<License, IValidationFailure> Run;
            public Predicate<License> Condition;
        }

        private readonly License _license;
        private readonly List<Check> _checks = new List<Check>();

        public ValidationChain(License license)
        {
            _license = license;
        }

        public IValidationChain ExpirationDate()
        {
            _checks.Add(new Check
            {
                Run = l => l.Expiration > DateTime.UtcNow ? null : new ValidationFailure
                {
                    Message = "Licensing for this product has expired!",
                    HowToResolve = "Your license is expired. Please contact your distributor to obtain a new license."
                }
            });
            return this;
        }

        public IValidationChain Signature(string publicKey)
        {
            _checks.Add(new Check
            {
                Run = l => l.VerifySignature(publicKey) ? null : new ValidationFailure
                {
                    Message = "License signature validation error!",
                    HowToResolve = "The license signature and data does not match. This usually happens when a license file is corrupted or has been altered."
                }
            });
            return this;
        }

        public IValidationChain When(Predicate<License> predicate)
        {
            if (_checks.Count > 0)
                _checks[_checks.Count - 1].Condition = predicate;
            return this;
        }

        public IValidationChain And()
        {
            return this;
        }

        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            foreach (var check in _checks)
            {
                if (check.Condition != null && !check.Condition(_license))
                    continue;
                var failure = check.Run(_license);
                if (failure != null)
                {
                    yield return failure;
                    yield break;
                }
            }
        }
    }
}
