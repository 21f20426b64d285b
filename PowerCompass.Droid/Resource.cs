/*
 * Updates Android resource ID values once, before the Resource class is first used.
 */
#pragma warning disable 1591

namespace PowerCompass.Droid {
	public partial class Resource {
		static Resource()
		{
					global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		}
}
#pragma warning restore 1591
