// Stand-in for LethalConfig's item options: how a control is labelled and limited in the menu.
namespace LethalConfig.ConfigItems.Options;

public abstract class BaseOptions
{
    public string? Name { get; set; }
    public string? Section { get; set; }
    public bool RequiresRestart { get; set; }
}

public sealed class BoolCheckBoxOptions : BaseOptions;

public sealed class EnumDropDownOptions : BaseOptions;

public sealed class IntSliderOptions : BaseOptions
{
    public int Min { get; set; }
    public int Max { get; set; }
}

public sealed class FloatSliderOptions : BaseOptions
{
    public float Min { get; set; }
    public float Max { get; set; }
}

public sealed class FloatStepSliderOptions : BaseOptions
{
    public float Min { get; set; }
    public float Max { get; set; }
    public float Step { get; set; }
}

public sealed class TextDropDownOptions(string[] values) : BaseOptions
{
    public string[] Values { get; } = values;
}
