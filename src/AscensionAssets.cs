/*
 * Loads the asset bundle embedded in the assembly and serves sprites, prefabs and raw assets from
 * it, caching sprites and prefabs by name. It also generates two white circle sprites that serve
 * as fallbacks and shapes. Load must run first; without a graphics device it sets up neither the
 * audio nor the shapes. Objects created at runtime go into Owned, which Dispose destroys before
 * unloading the bundle without destroying assets already loaded from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VikingsAscension;

static class AscensionAssets
{
    internal const string BundleName = "rd_ascension";

    static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
    static readonly Dictionary<string, GameObject> Prefabs =
        new Dictionary<string, GameObject>();
    static readonly List<UnityEngine.Object> Owned =
        new List<UnityEngine.Object>();
    static AssetBundle _bundle;
    internal static Sprite Circle = null, Ring = null;

    internal static void Load()
    {
        try
        {
            // The resource stream is copied into memory because LoadFromMemory takes a byte array.
            // Any failure only warns, so the mod runs on with missing assets.
            using (Stream stream = typeof(AscensionAssets).Assembly
                .GetManifestResourceStream("VikingsAscension.rd_ascension"))
            {
                if (stream != null)
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        _bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                    }
                if (!_bundle) AscensionPlugin.Warn(
                    "AssetBundle unavailable; icons and effects will be missing.");
            }
        }
        catch (Exception exception)
        {
            AscensionPlugin.Warn("AssetBundle unavailable; icons and effects will be missing. " +
                exception.Message);
        }
        // Without a graphics device, Circle and Ring stay null and no audio is initialized.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return;
        if (_bundle)
        {
            AscensionAudio.Initialize(_bundle);
        }
        Circle = Shape(false);
        Ring = Shape(true);
    }

    /// <summary>
    /// Misses are not cached, so each failed name queries the bundle again and returns Circle.
    /// </summary>
    internal static Sprite Icon(string name)
    {
        if (Icons.TryGetValue(name, out Sprite cached)) return cached;
        Sprite sprite = _bundle ? _bundle.LoadAsset<Sprite>(name) : null;
        if (!sprite) return Circle;
        Icons[name] = sprite;
        return sprite;
    }

    /// <summary>
    /// Like Icon, but a miss returns null so callers can tell the asset is absent.
    /// </summary>
    internal static Sprite Optional(string name)
    {
        if (Icons.TryGetValue(name, out Sprite cached)) return cached;
        Sprite sprite = _bundle ? _bundle.LoadAsset<Sprite>(name) : null;
        if (!sprite) return null;
        Icons[name] = sprite;
        return sprite;
    }

    internal static GameObject Prefab(string name)
    {
        if (Prefabs.TryGetValue(name, out GameObject cached) && cached) return cached;
        GameObject prefab = Asset<GameObject>(name);
        if (prefab) Prefabs[name] = prefab;
        return prefab;
    }

    internal static T Asset<T>(string name) where T : UnityEngine.Object =>
        _bundle ? _bundle.LoadAsset<T>(name) : null;

    /// <summary>
    /// The region is given in the coordinates of a sheet of sourceSize and is scaled to the real
    /// texture. For example, a region of (64, 0, 32, 32) from a 256-wide source on a 512 texture
    /// becomes (128, 0, 64, 64).
    /// </summary>
    internal static Sprite Slice(string name, string source, Rect region,
        Vector2 sourceSize)
    {
        if (Icons.TryGetValue(name, out Sprite cached)) return cached;
        Texture2D sheet = Asset<Texture2D>(source);
        if (!sheet) return null;
        Vector2 scale = new Vector2(sheet.width / sourceSize.x,
            sheet.height / sourceSize.y);
        region = new Rect(region.x * scale.x, region.y * scale.y,
            region.width * scale.x, region.height * scale.y);
        Sprite sprite = Sprite.Create(sheet, region, new Vector2(.5f, .5f), 100f);
        sprite.name = name;
        Icons[name] = sprite;
        Owned.Add(sprite);
        return sprite;
    }

    /// <summary>
    /// Builds a 64 × 64 white disc whose alpha fades over one pixel at radius 32. The ring version
    /// adds an inner edge at radius 28, so only the band from 28 to 32 shows: at distance 30 alpha
    /// is 1 × 1 = 1, and at distance 20 it is 1 × 0 = 0.
    /// </summary>
    static Sprite Shape(bool ring)
    {
        Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Bilinear };
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(32, 32));
                float alpha = Mathf.Clamp01(32 - distance) *
                    (ring ? Mathf.Clamp01(distance - 28) : 1f);
                pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha);
            }
        texture.SetPixels(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture,
            new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
        Owned.Add(texture);
        Owned.Add(sprite);
        return sprite;
    }

    internal static void Dispose()
    {
        AscensionAudio.Dispose();
        Icons.Clear();
        Prefabs.Clear();
        foreach (UnityEngine.Object item in Owned)
            if (item) UnityEngine.Object.Destroy(item);
        Owned.Clear();
        if (_bundle) _bundle.Unload(false);
    }
}
