namespace com.belrabex.util.graphics{
	/// <summary>An image to draw on in tests.</summary>
	public class ImageForTest{
		protected System.Drawing.Bitmap bi;

		public ImageForTest(){
			bi=new System.Drawing.Bitmap(1,1);
		}
	}
}
