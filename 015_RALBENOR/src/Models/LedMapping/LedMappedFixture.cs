/*
 * Wraps a fixture group view model and its LED points for LED mapping. It keeps a shortened text
 * description in step with the fixture's name, size and DMX address, and pushes the fixture's
 * selection state down to every point. It raises IsMapped notifications when the visibility of the
 * points changes. It saves and restores per-point state through a memento tied to the fixture's
 * instance id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Reactive.Linq;
using System.Windows.Input;
using RALBENOR.Utils;

namespace RALBENOR.Models.LedMapping;

public sealed partial class LedMappedFixture : RalbenorBaseViewModel, ILedMappedFixture, ILedMappingFixturePlaceholder, IMemento<FixtureLedMappingState>
{
    private readonly ILedMappedFixture  selfAssistant;
    private readonly ICommand           selectCommand;

    public LedMappedFixture(IFixtureGroupViewModel fixture, IEnumerable<ILedPoint> points, ILedMappedFixture? selfAssistant = null)
    : base()
    {
        Guard.IsNotNull(fixture);
        Guard.IsNotNull(points);
        this.Fixture = fixture;
        this.Points = points;
        // Without a supplied assistant the fixture handles its own description updates;
        // property-change refreshes go through this field, while the constructor's initial refresh
        // always calls its own method.
        this.selfAssistant = selfAssistant ?? this;


        this.WhenAnyValue(  fixtureModel    =>  fixtureModel.Fixture.FriendlyName, 
                            fixtureModel    =>  fixtureModel.Fixture.FixtureSize,
                            fixtureModel    =>  fixtureModel.Fixture.DmxAddressTitle, 
                            fixtureModel    =>  fixtureModel.Fixture.DmxAddress)
            .Subscribe(_ => this.selfAssistant.UpdateDescription())
            .DisposeWith(this.Disposables);
        
        // WhenAnyValue also emits the current value at once, so points are set to the initial
        // selection (false) as soon as the fixture is built.
        this.WhenAnyValue(  fixtureModel    =>  fixtureModel.IsSelected)
            .Subscribe(selected =>
            {
                foreach (var point in this.Points)
                {
                    point.IsSelected = selected;
                }
            });

        // With no points there is nothing to watch, so no subscription is built and IsMapped stays
        // false.
        if (this.Points.Any())
        {
            // Merges every point's IsVisible stream, recomputes "any visible", passes only real
            // changes, and throttles them for 35 ms, so a burst of toggles yields one IsMapped
            // notification raised on the main thread.
            this.Points.Select( handler => handler.WhenAnyValue(point => point.IsVisible))
                .Merge()
                .Select(_ => this.Points.Any(point => point.IsVisible))
                .DistinctUntilChanged()
                .Throttle(TimeSpan.FromMilliseconds(35))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => this
                    .RaisePropertyChanged(nameof(this.IsMapped)))
                .DisposeWith(this.Disposables);
        }

        // Each run flips IsSelected, and the subscription above then copies the new value to every
        // point.
        this.selectCommand = this.BuildReactiveCommand(() => this.IsSelected = this.IsSelected == false);
        
        this.UpdateDescription();
    }
    
    public ICommand SelectCommand => this.selectCommand;

    public IFixtureGroupViewModel Fixture { get; }
    
    public IEnumerable<ILedPoint> Points { get; }

    public bool IsMapped => this.Points.Any(pointLed => pointLed.IsVisible);
    
    /// <summary>
    /// True only when there are points and at least one fader whose settings type is "R", "G" or
    /// "B"; faders without settings count as none of these.
    /// </summary>
    public bool HasColorChannels =>
        this.Points.Any() == false 
            ? false 
            : this.Fixture.Faders.Any(fader => fader.Settings?.Type == "R") 
              || this.Fixture.Faders.Any(fader => fader.Settings?.Type == "G") 
              || this.Fixture.Faders.Any(fader => fader.Settings?.Type == "B");

    [Reactive]
    public partial bool IsSelected { get; set; }
    
    private string _description = string.Empty;
    public string Description
    {
        get => _description;
        private set => this.RaiseAndSetIfChanged(ref _description, value);
    }
    
    public void UpdateDescription()
    {
        // Names longer than 10 characters are cut, so "WashLight12" (11 characters) becomes
        // "WashLight1".
        var fixtureName = this.Fixture.FixtureName.Length > 10
            ? this.Fixture.FixtureName[..10]
            : this.Fixture.FixtureName;

        this.Description = $"{fixtureName} - {this.Fixture.FixtureSize} - {this.Fixture.DmxAddressTitle}";
    }

    //--------------- IMemento ---------------//
    public void SetMemento(FixtureLedMappingState state)
    {
        // State saved for another fixture instance is ignored as a whole.
        if (state.FixtureInstanceId.Equals(this.Fixture.InstanceId))
        {
            foreach (var point in this.Points)
            {
                // Points are matched by equal FaderIds; a point with no saved match keeps its
                // current state.
                var pointState = state.LedPoints.FirstOrDefault(pointState =>
                    pointState.FaderIds.Equals(point.FaderIds));

                if (pointState is null)
                {
                    continue;
                }
                point.SetMemento(pointState);
            }
        }
    }

    public FixtureLedMappingState CreateMemento()
    {
        var points = this.Points.Select(point => point.CreateMemento());
        
        return new FixtureLedMappingState
        {
            FixtureInstanceId   = this.Fixture.InstanceId,
            LedPoints           = points.ToImmutableList().WithValueSemantics()
        };
    }
}
