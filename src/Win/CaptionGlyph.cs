namespace BrileVel.Win
{
    /// <summary>What a title-bar button glyph is drawn as.</summary>
    enum CaptionGlyph { None, Minimize, Close }
}
