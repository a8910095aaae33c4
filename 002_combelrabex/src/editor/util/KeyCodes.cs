/*
 * Holds key code constants and helpers that recognise the four arrow codes and turn them into a
 * step of -1, 0 or 1 on each axis. The helpers rely on LEFT, UP, RIGHT and DOWN being the
 * consecutive values 37 to 40. The names ending in _KEY are aliases for the same values.
 */
namespace com.belrabex.editor.util {
	public class KeyCodes {

		public static bool isArrowKey(int keyCode) {
			// This range check stays correct only while the four arrow codes remain consecutive.
			return keyCode >= LEFT && keyCode <= DOWN;
		}

		public static bool isHorizontalArrowKey(int keyCode) {
			return keyCode == LEFT || keyCode == RIGHT;
		}

		public static bool isVerticalArrowKey(int keyCode) {
			return keyCode == UP || keyCode == DOWN;
		}

		public static int getArrowKeyHorizontalOffset(int keyCode) {
			// Left gives -1 and right gives +1; the vertical arrows and all other keys give 0.
			if (keyCode == LEFT) {
				return -1;
			}
			else if (keyCode == RIGHT) {
				return 1;
			}
			else {
				return 0;
			}
		}

		public static int getArrowKeyVerticalOffset(int keyCode) {
			// Up gives -1 and down gives +1; any other key gives 0.
			if (keyCode == UP) {
				return -1;
			}
			else if (keyCode == DOWN) {
				return 1;
			}
			else {
				return 0;
			}
		}

		public const int LEFT = 37;
		public const int UP = 38;
		public const int RIGHT = 39;
		public const int DOWN = 40;
		public const int B = 66;
		public const int C = 67;
		public const int I = 73;
		public const int V = 86;
		public const int X = 88;
		public const int Y = 89;
		public const int Z = 90;
		public const int BACK = 8;
		public const int ENTER = 10;
		public const int SPACE = 32;
		public const int END = 35;
		public const int HOME = 36;
		public const int NUMPAD_DIVIDE = 111;
		public const int F1 = 112;
		public const int F2 = 113;
		public const int F3 = 114;
		public const int F4 = 115;
		public const int F5 = 116;
		public const int F6 = 117;
		public const int F7 = 118;
		public const int F8 = 119;
		public const int F9 = 120;
		public const int F10 = 121;
		public const int F11 = 122;
		public const int F12 = 123;
		public const int DELETE = 127;
		public const int INSERT = 155;
		public const int ARROW_RIGHT_KEY = RIGHT;
		public const int ARROW_UP_KEY = UP;
		public const int ARROW_DOWN_KEY = DOWN;
		public const int HOME_KEY = HOME;
		public const int END_KEY = END;
		public const int BACKSPACE_KEY = BACK;
		public const int DELETE_KEY = DELETE;
		public const int ENTER_KEY = ENTER;
		public const int Y_KEY = Y;
		public const int Z_KEY = Z;
	}
}
