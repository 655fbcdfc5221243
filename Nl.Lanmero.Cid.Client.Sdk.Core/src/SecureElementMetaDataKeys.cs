/*
 * Defines the three secure element metadata key strings: Label, ATR and IsPersonalized.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    public static class SecureElementMetaDataKeys
    {
        public const string Label = "Label";
        public const string ATR = "ATR";
        public const string IsPersonalized = "IsPersonalized";
    }
}
