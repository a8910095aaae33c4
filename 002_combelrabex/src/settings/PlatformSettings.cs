namespace com.belrabex.settings{
	/// <summary>Settings of the platform the editor runs on: here .NET.</summary>
	public class PlatformSettings{
		public static bool IS_FLASH=false;

		/// <summary>Whether token boxes get an even width; only some clients need it.</summary>
		public static bool evenTokensBoxWidth(){
			return false;
		}
	}
}
