/*
 * Gives fixed Base64 strings readable names in a nested static class, so code can compare against
 * UziPas2, UziPas3, UziPas4 or CyroRoSmartcard instead of repeating the literals.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop
{
    internal static class Constants
    {
        public static class AtrBase64
        {           
            public const string UziPas2 = "O/0YAP+BMf5FQ0lCR1VaSUoyQTA4MVg=";
            public const string UziPas3 = "O9wY/4GR/h/DBgorBgEEAekQBQID0Q==";
            public const string UziPas4 = "O9wY/4GR/h/DBgorBgEEAekQBQIE1g==";
            public const string CyroRoSmartcard = "O9wY/4GR/h/DBgorBgEEAekQBQYB1w==";
        }
    }
}
