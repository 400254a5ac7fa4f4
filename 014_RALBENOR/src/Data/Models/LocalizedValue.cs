/*
 * Pairs a fixed value with a display translation that can change later, raising PropertyChanged so
 * bound views refresh. Equality and hashing use only the initial value, and ToString yields the
 * current translation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace RALBENOR.Data.Models;

public sealed class LocalizedValue<TValue> : INotifyPropertyChanged, ILocalizedValue, IEquatable<LocalizedValue<TValue>>
{
    private string _translation;

    public LocalizedValue(TValue initialValue, string translation, string? resourceKey = null)
    {
        InitialValue = initialValue;
        _translation = translation;
        ResourceKey = resourceKey;
    }

    public TValue InitialValue { get; }
    public string Translation => _translation;
    public string? ResourceKey { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetTranslation(string translation)
    {
        // Because the comparison is ordinal, a change in letter case alone still counts as new
        // text and raises the event.
        if (string.Equals(_translation, translation, StringComparison.Ordinal))
        {
            return;
        }

        _translation = translation;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Translation)));
    }

    public void Deconstruct(out TValue initialValue, out string translation)
    {
        initialValue = InitialValue;
        translation = _translation;
    }

    /// <summary>
    /// Instances whose translations or resource keys differ still compare equal, so a set or
    /// dictionary keyed by these holds one entry per value.
    /// </summary>
    public bool Equals(LocalizedValue<TValue>? other) =>
        other is not null && EqualityComparer<TValue>.Default.Equals(InitialValue, other.InitialValue);

    public override bool Equals(object? obj) =>
        Equals(obj as LocalizedValue<TValue>);

    public override int GetHashCode() =>
        EqualityComparer<TValue>.Default.GetHashCode(InitialValue!);

    public override string ToString() =>
        _translation;
}
