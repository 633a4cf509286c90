using System;
using System.Reflection;

namespace Telvatec.Mdm.Interface
{
	/// <summary>
	/// Describes whether a certain product is license free.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public class TelvatecProductLicenseFree : Attribute
	{
		/// <summary>
		/// No argument means the product needs a licence.
		/// </summary>
		public TelvatecProductLicenseFree() : this(false)
		{}

		public TelvatecProductLicenseFree(bool isLicenseFree)
		{
			this.IsLicenseFree = isLicenseFree;
		}

		/// <summary>
		/// Returns product license free status.
		/// </summary>
		public bool IsLicenseFree
		{
			get;
		}
	}
}
