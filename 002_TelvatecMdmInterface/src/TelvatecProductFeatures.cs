using System;
using System.Reflection;

namespace Telvatec.Mdm.Interface
{
	/// <summary>
	/// Describes the features that are available for a certain product.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public class TelvatecProductFeatures : Attribute
	{
		/// <summary>
		/// No argument means an empty feature list.
		/// </summary>
		public TelvatecProductFeatures() : this(new string[0])
		{}

		/// <summary>
		/// The array is stored as given; it is not copied.
		/// </summary>
		public TelvatecProductFeatures(string[] productFeatures)
		{
			this.ProductFeatures = productFeatures;
		}

		/// <summary>
		/// Returns product features.
		/// </summary>
		public string[] ProductFeatures
		{
			get;
		}
	}
}
