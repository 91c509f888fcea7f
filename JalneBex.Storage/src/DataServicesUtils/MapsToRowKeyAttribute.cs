namespace JalneBex.Storage.DataServicesUtils
{
	// Attribute that specified the property as the one that maps to table row key
	// and will be serialized as the table row key.
	public class MapsToRowKeyAttribute : DoNotSerializeAttribute
	{
		/// <summary>
		/// Carries no state; it adds nothing to the base attribute's behaviour beyond its type.
		/// </summary>
		public MapsToRowKeyAttribute()
		{}
	}
}
