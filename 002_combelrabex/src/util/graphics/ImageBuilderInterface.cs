namespace com.belrabex.util.graphics{
	using Bytes=com.belrabex.std.Bytes;
	public interface ImageBuilderInterface{
		ImageInterface newImage(int w,int h);
		ImageInterface load(Bytes b,string format);
		/// <summary>The first entry is the format of the rendered image.</summary>
		string[] getFormats();
	}
}
