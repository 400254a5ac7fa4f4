using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.Store;
using RALBENOR.Rendering.Core;

namespace RALBENOR.Rendering.Utils;

/// <summary>
/// Scene Variation Manager - Stores named variations of LED mappings per scene type
/// - Users can save variations with custom names (e.g., "Bright Sunrise", "Gentle Sunset")
/// - Each variation stores named parameter values
/// </summary>
public static class SceneVariationManager
{
    // Store variations per scene type (from LED config file scene tabs)
    private static readonly Dictionary<(SceneTypeEnum sceneType, string variationName), Dictionary<string, byte>> _sceneVariations = new();
    
    // Flexible storage for IRhiScene instances (BarsScene, Plasma2Scene, or any IRhiScene)
    // Uses scene Name (string) plus variation name as key
    private static readonly Dictionary<(string sceneName, string variationName), IReadOnlyDictionary<string, object>> _irhiSceneVariations = new(StringPairComparer.Instance);

    private sealed class StringPairComparer : IEqualityComparer<(string sceneName, string variationName)>
    {
        public static readonly StringPairComparer Instance = new StringPairComparer();

        public bool Equals((string sceneName, string variationName) x, (string sceneName, string variationName) y)
        {
            return string.Equals(x.sceneName, y.sceneName, StringComparison.Ordinal)
                && string.Equals(x.variationName, y.variationName, StringComparison.Ordinal);
        }

        public int GetHashCode((string sceneName, string variationName) obj)
        {
            // Hashing the raw strings agrees with ordinal Equals; null parts are allowed here.
            return HashCode.Combine(obj.sceneName, obj.variationName);
        }
    }

    /// <summary>
    /// Save a variation for a specific scene type
    /// </summary>
    public static void SaveVariation(SceneTypeEnum sceneType, string variationName, Dictionary<string, byte> parameters)
    {
        var key = (sceneType, variationName);
        // The copy detaches the stored entry from the caller's dictionary; GetVariation still
        // returns this stored instance, so callers who change the result change the stored
        // variation.
        var copy = new Dictionary<string, byte>(parameters);
        _sceneVariations[key] = copy;
        // Keep the unified IRhiScene variation store in sync so variations
        // saved via the LED mapping UI are available to scenes too.
        CopyConfigToIRhiScene(sceneType, variationName, copy);
    }

    /// <summary>
    /// Get a variation by scene type and name
    /// </summary>
    public static Dictionary<string, byte>? GetVariation(SceneTypeEnum sceneType, string variationName)
    {
        var key = (sceneType, variationName);
        return _sceneVariations.TryGetValue(key, out var parameters) ? parameters : null;
    }

    /// <summary>
    /// Check if a variation exists
    /// </summary>
    public static bool HasVariation(SceneTypeEnum sceneType, string variationName)
    {
        var key = (sceneType, variationName);
        return _sceneVariations.ContainsKey(key);
    }

    /// <summary>
    /// Get all variation names for a scene type
    /// </summary>
    public static List<string> GetVariationNames(SceneTypeEnum sceneType)
    {
        // Order follows dictionary enumeration and is not sorted.
        return _sceneVariations.Keys
            .Where(k => k.sceneType == sceneType)
            .Select(k => k.variationName)
            .ToList();
    }

    /// <summary>
    /// Get all variations for all scene types
    /// </summary>
    public static IEnumerable<(SceneTypeEnum sceneType, string variationName)> GetAllVariations()
    {
        return _sceneVariations.Keys.Select(k => (k.sceneType, k.variationName));
    }

    /// <summary>
    /// Delete a variation
    /// </summary>
    public static void RemoveVariation(SceneTypeEnum sceneType, string variationName)
    {
        var key = (sceneType, variationName);
        _sceneVariations.Remove(key);
        // The scene-store key is built from the enum name, so removing here also drops the
        // matching entry that SaveVariation or LoadFromStore mirrored.
        var rhKey = (sceneType.ToString(), variationName);
        _irhiSceneVariations.Remove(rhKey);
    }

    /// <summary>
    /// Rename a variation
    /// </summary>
    public static bool RenameVariation(SceneTypeEnum sceneType, string oldName, string newName)
    {
        var parameters = GetVariation(sceneType, oldName);
        if (parameters == null)
            return false;
        // Renaming to the same name returns early, because save-then-remove would otherwise delete
        // the only entry.
        if (string.Equals(oldName, newName, StringComparison.Ordinal))
            return true;

        // Save before remove: the new name is written to both stores first, then the old one is
        // dropped from both. An existing variation under newName is overwritten without warning.
        SaveVariation(sceneType, newName, parameters);
        RemoveVariation(sceneType, oldName);
        return true;
    }

    /// <summary>
    /// Clear all variations
    /// </summary>
    public static void Clear()
    {
        _sceneVariations.Clear();
        _irhiSceneVariations.Clear();
    }
    
    /// <summary>
    /// Load variations from store (used when loading presets)
    /// </summary>
    public static void LoadFromStore(IEnumerable<SceneVariationStore> stores)
    {
        // Loading replaces everything, including variations saved only through the string-keyed
        // scene overloads.
        Clear();
        foreach (var store in stores)
        {
            // The stored int is cast with no range check, so an unknown value becomes an enum
            // value with no named member.
            var sceneType = (SceneTypeEnum)store.SceneType;
            // ToDictionary throws on duplicate parameter names, leaving the stores partly loaded
            // after the Clear above.
            var parameters = store.Parameters.ToDictionary(p => p.Name, p => p.Value);
            _sceneVariations[(sceneType, store.VariationName)] = parameters;
            // Also update IRhiScene variations so IRhiScene-based scenes see loaded LED mapping variations
            CopyConfigToIRhiScene(sceneType, store.VariationName, parameters);
        }
    }

    /// <summary>
    /// Convert to store array for serialization
    /// </summary>
    public static SceneVariationStore[] ToStoreArray()
    {
        // Only the LED mapping store is serialized; variations saved through the string-keyed
        // overloads are lost on a save and load round trip.
        return _sceneVariations.Select(kvp => new SceneVariationStore
        {
            SceneType = (int)kvp.Key.sceneType,
            VariationName = kvp.Key.variationName,
            Parameters = kvp.Value.Select(p => new SceneVariationParameterStore
            {
                Name = p.Key,
                Value = p.Value
            }).ToArray()
        }).ToArray();
    }
    #region IRhiScene Integration

    /// <summary>
    /// Save a variation for any IRhiScene (BarsScene, Plasma2Scene, or any custom scene).
    /// Uses the scene's Name as identifier instead of SceneTypeEnum.
    /// </summary>
    /// <param name="sceneName">The name of the scene</param>
    /// <param name="variationName">Name of the variation (e.g., "Bright Sunrise")</param>
    /// <param name="values">Property name to value mapping from scene properties</param>
    /// <exception cref="ArgumentNullException">If sceneName, variationName or values is null</exception>
    public static void SaveVariation(string sceneName, string variationName, IReadOnlyDictionary<string, object> values)
    {
        if (sceneName == null) throw new ArgumentNullException(nameof(sceneName));
        if (variationName == null) throw new ArgumentNullException(nameof(variationName));
        if (values == null) throw new ArgumentNullException(nameof(values));
        
        var rhKey = (sceneName, variationName);
        // Copied with ordinal keys, so property names must match the scene's property names case
        // for case.
        _irhiSceneVariations[rhKey] = new Dictionary<string, object>(values, StringComparer.Ordinal);
    }

    /// <summary>
    /// Apply a variation to any IRhiScene.
    /// Maps saved property names to actual scene properties via reflection.
    /// </summary>
    /// <param name="scene">The IRhiScene instance to apply variation to</param>
    /// <param name="variationName">Name of the variation to load</param>
    /// <exception cref="ArgumentNullException">If scene or variationName is null</exception>
    public static void ApplyVariation(IRhiScene scene, string variationName)
    {
        // ApplyVariation is best-effort: an unknown scene/variation pair is a silent no-op, and a
        // missing, read-only or unconvertible property is skipped, so a partial apply never
        // throws.
        if (scene == null) throw new ArgumentNullException(nameof(scene));
        if (variationName == null) throw new ArgumentNullException(nameof(variationName));

        // Lookup is by scene.Name, not the runtime type, so a scene whose Name matches a
        // SceneTypeEnum member name also sees variations saved through the LED mapping path.
        var rhKey = (scene.Name, variationName);
        if (!_irhiSceneVariations.TryGetValue(rhKey, out var values))
            return;

        var sceneType = scene.GetType();
        foreach (var (propName, target) in values)
        {
            var property = sceneType.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                var converted = ConvertToPropertyType(target, property.PropertyType);
                // Null from ConvertToPropertyType means "could not convert", so a saved value can
                // never set a property to null.
                if (converted != null)
                {
                    try
                    {
                        property.SetValue(scene, converted);
                    }
                    catch
                    {
                        // Property not applicable to this scene or conversion failed
                    }
                }
            }
        }
    }

    /// <summary>
    /// Check if a variation exists for any scene
    /// </summary>
    public static bool HasVariation(string sceneName, string variationName)
    {
        if (sceneName == null) throw new ArgumentNullException(nameof(sceneName));
        if (variationName == null) throw new ArgumentNullException(nameof(variationName));
        return _irhiSceneVariations.ContainsKey((sceneName, variationName));
    }

    /// <summary>
    /// Get all variation names for an IRhiScene
    /// </summary>
    public static IReadOnlyList<string> GetVariationNames(string sceneName)
    {
        if (sceneName == null) throw new ArgumentNullException(nameof(sceneName));
        return _irhiSceneVariations.Keys
            .Where(k => string.Equals(k.sceneName, sceneName, StringComparison.Ordinal))
            .Select(k => k.variationName)
            .ToList();
    }

    /// <summary>
    /// Delete a variation
    /// </summary>
    public static void RemoveVariation(string sceneName, string variationName)
    {
        if (sceneName == null) throw new ArgumentNullException(nameof(sceneName));
        if (variationName == null) throw new ArgumentNullException(nameof(variationName));
        
        var rhKey = (sceneName, variationName);
        _irhiSceneVariations.Remove(rhKey);
    }
    #endregion

    #region Private Helper Methods

    private static void CopyConfigToIRhiScene(SceneTypeEnum sceneType, string variationName, Dictionary<string, byte> parameters)
    {
        // The enum member name becomes the scene name, so the LED mapping store and the scene
        // store share keys only while that name matches the scene's Name.
        string sceneName = sceneType.ToString();
        // Each byte is boxed into a fresh dictionary, so later changes to the caller's parameters
        // do not reach the scene store.
        var dist = new Dictionary<string, object>(parameters.Count, StringComparer.Ordinal);
        foreach (var kvp in parameters)
            dist[kvp.Key] = kvp.Value;
        _irhiSceneVariations[(sceneName, variationName)] = dist;
    }

    private static object? ConvertToPropertyType(object? value, Type targetType)
    {
        if (value is null)
            return null;
        // An exact or assignable type is returned as is, which keeps the byte values from the LED
        // mapping path unchanged for byte properties.
        if (targetType.IsInstanceOfType(value))
            return value;
        var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        // Only IConvertible values aimed at IConvertible or primitive targets go through
        // Convert.ChangeType; anything else, such as a byte aimed at a struct or class, yields
        // null and is skipped.
        if (value is IConvertible && (typeof(IConvertible).IsAssignableFrom(underlyingType) || underlyingType.IsPrimitive))
        {
            try
            {
                // ChangeType is checked, so out-of-range targets fail: 300 into a byte throws and
                // yields null, while the byte 200 into an int gives 200. A Nullable<int> target
                // converts to int, and boxing makes the value fit int? too.
                return Convert.ChangeType(value, underlyingType);
            }
            catch
            {
                return null;
            }
        }
        return null;
    }
    #endregion
}
