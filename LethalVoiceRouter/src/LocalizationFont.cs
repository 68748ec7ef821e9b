/*
 * Finds a TextMeshPro font asset exposed by another loaded plugin, for use as the localization
 * font. The parameterless Resolve scans loaded plugins whose GUID or name contains a fixed marker.
 * The Type overload reads static font fields from each matching plugin class and returns the first
 * live asset, or null.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;

namespace LethalVoiceRouter;

internal static class LocalizationFont
{
    internal static TMP_FontAsset? Resolve()
    {
        foreach (var info in Chainloader.PluginInfos.Values)
        {
            // The match is case-insensitive on either GUID or name; a plugin matching neither is
            // skipped.
            if (info.Metadata.GUID.IndexOf("LCKR", StringComparison.OrdinalIgnoreCase) < 0
                && info.Metadata.Name.IndexOf("LCKR", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            // An error from one plugin is swallowed so the scan continues with the next.
            try
            {
                if (info.Instance is not BepInEx.BaseUnityPlugin owner)
                {
                    continue;
                }

                var font = Resolve(owner.GetType());
                // Unity's bool conversion is false for both null and destroyed assets, so only a
                // usable font ends the search.
                if (font) return font;
            }
            catch
            {
            }
        }

        return null;
    }

    internal static TMP_FontAsset? Resolve(Type pluginType)
    {
        // OrderByDescending on a bool puts the exact-name field first, ahead of other static
        // TMP_FontAsset fields with Regular in their names. A field whose value is not a font is
        // skipped by the type check below.
        var orderedFields = pluginType
            .GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(
                field => field.Name == "font3270_Regular_SDF"
                    || (field.FieldType == typeof(TMP_FontAsset)
                        && field.Name.IndexOf("Regular", StringComparison.OrdinalIgnoreCase) >= 0))
            .OrderByDescending(field => field.Name == "font3270_Regular_SDF");
        foreach (var field in orderedFields)
        {
            try
            {
                if (field.GetValue(null) is TMP_FontAsset font && font)
                {
                    return font;
                }
            }
            catch
            {
            }
        }

        return null;
    }
}
