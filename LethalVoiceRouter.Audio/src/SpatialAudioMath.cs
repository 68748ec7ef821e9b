/*
 * Blends a source pan linearly toward a directional pan by the spatial blend, after clamping each
 * input and turning non-finite values into zero.
 */
namespace LethalVoiceRouter.Audio;

public static class SpatialAudioMath
{
    public static float Pan(float sourcePan, float directionalPan, float spatialBlend)
    {
        float source = float.IsFinite(sourcePan) ? System.Math.Clamp(sourcePan, -1f, 1f) : 0f;
        float directional = float.IsFinite(directionalPan) ? System.Math.Clamp(directionalPan, -1f, 1f) : 0f;
        float blend = float.IsFinite(spatialBlend) ? System.Math.Clamp(spatialBlend, 0f, 1f) : 0f;
        // For example, source -1, directional 1 and blend 0.25 give -1 + 2 × 0.25 = -0.5.
        return source + (directional - source) * blend;
    }
}
