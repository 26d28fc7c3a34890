/*
 * Central table of UI colours, each a "#" followed by six hex digits for red, green and blue.
 * Every entry is a public static string, so code reads a value by name, for example
 * ColorCodes.BTN_PRIMARY, without creating an instance. The empty constructor does nothing.
 */
namespace Jalnevel.InstallerToolkit
{
	public class ColorCodes
	{
		public ColorCodes()
		{
		}
		/// <summary>
		/// These fields are not readonly, so any code can reassign one at runtime, and every later
		/// reader then sees the new value.
		/// </summary>
		public static string BACKGROUND = "#505963";
		public static string SECTION_HEADERS = "#dbdbea";
		public static string SECTION_HEADERS_NEW = "#d7d8e8"; //updated accoring to new branding guidelines
		public static string LISTVIEW_HEADERS = "#f7f7f7";

		public static string LOGINVIEW_LOGINBUTTON = "#157DFA";
		public static string LOGINVIEW_SECONDBUTTON = "#93A1A1";

		public static string LANDINGPAGE_BUTTON = "#157DFA";
		public static string LANDINGPAGE_SEPERATOR = "#7a7c80";

		public static string CONNECTTOENVOY_BACKGROUND = "#343e44";
		public static string CONNECTTOENVOY_CONNECTVIAIPBUTTON = "#3B4040";

		public static string SETTINGSPAGE_LOGOUTBUTTON = "#157DFA";
		public static string SETTINGSPAGE_CHECKDATABASE = "#2a5ee7";

		public static string BTN_DANGER = "#DC322F"; //solarized red
		public static string BTN_DANGER_LT = "#D8434D";
		/// <summary>
		/// BTN_PRIMARY holds the same value as LOGINVIEW_LOGINBUTTON, LANDINGPAGE_BUTTON and
		/// SETTINGSPAGE_LOGOUTBUTTON. They are separate fields, so changing one leaves the others
		/// as they are.
		/// </summary>
		public static string BTN_PRIMARY = "#157DFA";
		public static string EE_ORANGE = "#f27220";
		public static string SEPARATOR = "#888888";

		public static string BTN_PRIMARY2 = "#268BD2"; //solarized divider
		public static string MENU_SELECTED = "#5F6A76";//updated according to new branding guidelines
		public static string MENU_STATUS = "#c2c2c8";
		public static string AND_MENU_STATUS = "#020202";
		public static string NON_EDITABLE_ENTRY_TEXT = "#B0B0B0";
		public static string SETTINGS_TERTIARY_TEXT = "#C6CCD4";//updated according to new branding guidelines

		public static string COCOS_ARRAY_VIEW_BACKGROUND = "#636D78";//updated according to new branding guidelines

		public static string ALERT_ORANGE_NEW = "#f37321";//updated according to new branding guidelines
		public static string ALERT_ORANGE = "#F1843D";
		public static string ALERT_BLUE = "#AFCEF3";
		public static string ALERT_GREEN = "#A1DB9C";
		public static string ALERT_RED = "#E04846";

		public static string ALERT_BACKGROUND = "#E9EAEB";
	}
}
