// Stand-in for the Portable.Licensing package, which NuGet does not serve here. Only the members
// that LicenseChecker calls. A licence is an XML file whose Signature element holds an ECDSA
// (SHA-256) signature over the licence element without that Signature element; it is verified
// with Portable.BouncyCastle against the public key the caller passes in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Security;
using Portable.Licensing.Validation;

namespace Portable.Licensing
{
    public enum LicenseType
    {
        Trial = 1,
        Standard = 2
    }

    public class License
    {
        private readonly XElement _xml;

        private License(XElement xml)
        {
            _xml = xml;
            AdditionalAttributes = new LicenseAttributes(xml.Element("LicenseAttributes"));
            ProductFeatures = new LicenseAttributes(xml.Element("ProductFeatures"));
        }

        public static License Load(TextReader reader)
        {
            return new License(XElement.Load(reader, LoadOptions.None));
        }

        public LicenseType Type
        {
            get
            {
                LicenseType type;
                return Enum.TryParse((string)_xml.Element("Type"), true, out type) ? type : LicenseType.Trial;
            }
        }

        public DateTime Expiration
        {
            get
            {
                var text = (string)_xml.Element("Expiration");
                DateTime date;
                return text != null && DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out date) ? date : DateTime.MaxValue;
            }
        }

        public LicenseAttributes AdditionalAttributes { get; private set; }

        public LicenseAttributes ProductFeatures { get; private set; }

        public IValidationChain Validate()
        {
            return new ValidationChain(this);
        }

        /// <summary>
        /// The bytes the signature covers: the licence element, unformatted, without Signature.
        /// </summary>
        internal byte[] SignedData()
        {
            var copy = new XElement(_xml);
            copy.Elements("Signature").Remove();
            return Encoding.UTF8.GetBytes(copy.ToString(SaveOptions.DisableFormatting));
        }

        internal bool VerifySignature(string publicKey)
        {
            var signature = (string)_xml.Element("Signature");
            if (string.IsNullOrEmpty(signature))
                return false;
            try
            {
                var signer = SignerUtilities.GetSigner("SHA256withECDSA");
                signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey)));
                var data = SignedData();
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(Convert.FromBase64String(signature));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Named values of a licence, read from child elements of the form &lt;X name="..."&gt;value&lt;/X&gt;.
    /// </summary>
    public class LicenseAttributes
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        internal LicenseAttributes(XElement parent)
        {
            if (parent == null)
                return;
            foreach (var element in parent.Elements())
            {
                var name = (string)element.Attribute("name");
                if (name != null)
                    _values[name] = element.Value;
            }
        }

        public string Get(string name)
        {
            string value;
            return _values.TryGetValue(name, out value) ? value : null;
        }

        public bool Contains(string name)
        {
            return _values.ContainsKey(name);
        }
    }
}
