namespace Fortune.Core;

/// <summary>
/// FontScale is a percentage of the normal text size.
/// </summary>
public sealed record DisplaySettings(int FontScale, string FontFamily, string LineSpacing)
{
    public DisplaySettings Validate()
    {
        if (FontScale is < 80 or > 200) throw new ArgumentException("글자 크기를 확인해 주세요.");
        if (FontFamily is not ("batang" or "gothic")) throw new ArgumentException("글꼴을 확인해 주세요.");
        if (LineSpacing is not ("normal" or "wide")) throw new ArgumentException("줄 간격을 확인해 주세요.");
        return this;
    }
}
