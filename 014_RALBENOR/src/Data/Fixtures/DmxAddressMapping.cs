/*
 * Holds the observable state of one DMX address slot and the fixture group mapped onto it, so
 * observers are notified when a flag, the address, the name or the fixture changes. Clear puts a
 * slot back to its unassigned state, with Id at -1, so the same instance can take a new fixture.
 * OnGetInformation passes information requests on to whoever subscribes to GetInformation.
 */
using Avalonia.Media;
using DynamicData;
using System;
using RALBENOR.Data.Models;
using ReactiveUI;
using Splat;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// An object that represents a mapping between a Dmx address to a fixture
/// Warning: Setting a fixture could recycle instances
/// Instances are recycled for performance reasons
/// </summary>
public class DmxAddressMapping : ReactiveObject, IFixtureInformationResolver
{
    /// <summary>
    /// Id uses -1 to mean no id, and Clear sets it back to -1. Id and Parent are plain properties
    /// that raise no change notification, unlike the others.
    /// </summary>
    public int Id
    {
        get;
        set;
    } = -1;

    public object Parent
    {
        get;
        set;
    }

    public bool IsFirst
    {
        get
        {
            return field;
        }
        set
        {
            // RaiseAndSetIfChanged stores the value and notifies only when it differs from the
            // current one, so setting the same flag twice notifies once.
            this.RaiseAndSetIfChanged(ref field, value);
        }
    } = false;

    public bool IsLast
    {
        get
        {
            return field;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
        }
    } = false;

    public bool IsPreview
    {
        get
        {
            return field;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
        }
    } = false;

    public bool IsSelected
    {
        get
        {
            return field;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
        }
    } = false;

    public bool HasError
    {
        get
        {
            return field;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
        }
    } = false;

    public bool IsUsing
    {
        get
        {
            return field;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
        }
    }

    public int Address
    {
        get
        {
            return field;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
        }
    }

    public string FriendlyName
    {
        get
        {
            return field;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
        }
    }

    public FixtureGroup MappedFixture
    {
        get
        {
            return field;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
        }
    }

    public void Clear()
    {
        // Clear leaves Address, HasError and Parent as they are, so a recycled slot keeps its
        // address.
        Id = -1;
        IsFirst = false;
        IsLast = false;
        IsPreview = false;
        IsUsing = false;
        FriendlyName = string.Empty;
        MappedFixture = default;
        IsSelected = false;
    }

    #region Events
    public event EventHandler<FixtureInformation> GetInformation;

    public void OnGetInformation(FixtureInformation e)
    {
        // The null-conditional invoke does nothing when there are no subscribers. The mapping
        // itself is the sender, so a handler can tell which slot asked.
        GetInformation?.Invoke(this, e);
    }
    #endregion

}
