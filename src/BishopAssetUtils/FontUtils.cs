namespace BishopAssetUtils
{
    /// <summary>
    /// Font keys of the UI texts, passed to LocalizationUtils.LocalizeFont/LocalizeText, which look the
    /// localized font up under that key. They are the keys LocalizationUtils declares.
    /// </summary>
    public static class FontUtils
    {
        public const string UI_TEXT_FONT_NAME = LocalizationUtils.KEY_FONT_UI_TEXT;
        public const string UI_TEXT_LIGHT_FONT_NAME = LocalizationUtils.KEY_FONT_UI_TEXT_LIGHT;
        public const string UI_NUMBERS_FONT_NAME = LocalizationUtils.KEY_FONT_UI_NUMBERS;
    }
}
