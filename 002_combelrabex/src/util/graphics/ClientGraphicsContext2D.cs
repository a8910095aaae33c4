/*
 * Empty interface; it is the type ImageInterface.getClientGraphics2D returns.
 */
namespace com.belrabex.util.graphics{
	public interface ClientGraphicsContext2D{
	}
}
