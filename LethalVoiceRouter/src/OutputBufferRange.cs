/*
 * Config range for the output buffer that limits values to 20–200 and snaps them to multiples of
 * 10. For example, 45 stays 45 after clamping, then 4.5 rounds away from zero to 5, giving 50.
 */
using System;
using BepInEx.Configuration;

namespace LethalVoiceRouter;

internal sealed class OutputBufferRange : AcceptableValueRange<float>
{
    internal const int Minimum = 20;
    internal const int Maximum = 200;
    internal const int Step = 10;

    internal OutputBufferRange()
        : base(Minimum, Maximum)
    {
    }

    public override object Clamp(object value)
    {
        var number = (float)base.Clamp(value);
        return MathF.Round(number / Step, MidpointRounding.AwayFromZero) * Step;
    }

    /// <summary>
    /// A valid value must be within range and an exact multiple of Step.
    /// </summary>
    public override bool IsValid(object value)
        => base.IsValid(value) && (float)value % Step == 0f;
}
