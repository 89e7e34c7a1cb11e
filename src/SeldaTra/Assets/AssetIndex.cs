/*
 * Caches, per asset type, a map from name to asset so that repeated lookups do not enumerate the
 * source again. Each Find first asks the generation callback and empties the whole cache when the
 * value differs from the last one seen. A type's map is then rebuilt lazily on its next lookup,
 * and for each name the first non-null-named pair the source yields wins.
 */
using System;
using System.Collections.Generic;

namespace SeldaTra.Assets;

// The whole index is dropped whenever the loaded content changes
internal sealed class AssetIndex
{
    private readonly Func<Type, IEnumerable<KeyValuePair<string, object>>> _source;
    private readonly Func<int> _generation;
    private readonly Dictionary<Type, Dictionary<string, object>> _byType = new Dictionary<Type, Dictionary<string, object>>();
    private int _readGeneration;

    // `source` yields name/asset pairs per type; `generation` changes whenever loaded content does
    public AssetIndex(Func<Type, IEnumerable<KeyValuePair<string, object>>> source, Func<int> generation = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // With no generation callback the value is always 0, so the cache is then emptied only by
        // Invalidate.
        _generation = generation ?? (() => 0);
        _readGeneration = _generation();
    }

    public T Find<T>(string name) where T : class
    {
        return Find(typeof(T), name) as T;
    }

    public object Find(Type type, string name)
    {
        // A null or empty name returns null without reading the generation or touching the cache.
        if (string.IsNullOrEmpty(name)) return null;

        int generation = _generation();
        if (generation != _readGeneration)
        {
            _byType.Clear();
            _readGeneration = generation;
        }

        if (!_byType.TryGetValue(type, out var named)) named = Read(type);
        return named.TryGetValue(name, out var found) ? found : null;
    }

    public void Invalidate()
    {
        _byType.Clear();
    }

    private Dictionary<string, object> Read(Type type)
    {
        // several instances can share one name: the first one is found
        var named = new Dictionary<string, object>();
        foreach (var pair in _source(type))
            if (pair.Key != null && !named.ContainsKey(pair.Key)) named.Add(pair.Key, pair.Value);

        _byType[type] = named;
        return named;
    }
}
