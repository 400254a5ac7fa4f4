/*
 * Keeps one dock layout per page id in an ordinal-keyed dictionary. That dictionary is loaded from
 * the XML file the first time any method touches it. Registered defaults are held apart and are
 * never written. Saving or resetting only marks the state dirty. Flush writes every saved page to
 * a temporary file and then moves it over the target, so a half-written file never replaces the
 * old one. Every member, including the lazy load, runs under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using RALBENOR.Data;
using RALBENOR.Data.Models.Store.DockLayout;
using RALBENOR.Data.Services;

namespace RALBENOR.Services;

/// <summary>
/// Per-page dock layouts, kept in memory and written to <c>dock-layouts.xml</c> in the preferences
/// folder when <see cref="Flush"/> runs. A page with no saved layout gets its registered default.
/// </summary>
public sealed class DockLayoutService : IDockLayoutService
{
    private static readonly XmlSerializer Serializer = new(typeof(DockLayoutRoot));

    private readonly object gate = new();
    private readonly string filePath;
    private readonly Dictionary<string, DockPageLayout> defaults = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until the Saved property first loads it. Read and write it only through Saved.
    /// </summary>
    private Dictionary<string, DockPageLayout>? saved;
    /// <summary>
    /// Set by any change to the saved pages. Flush uses it to skip writing when nothing changed
    /// since the last write.
    /// </summary>
    private bool dirty;

    public DockLayoutService()
        : this(Path.Combine(AppConstraints.PreferencesFolder, "dock-layouts.xml"))
    {
    }

    internal DockLayoutService(string filePath)
    {
        this.filePath = filePath;
    }

    public DockPageLayout GetPageLayout(string pageId)
    {
        lock (gate)
        {
            if (Saved.TryGetValue(pageId, out DockPageLayout? layout))
                return layout;
            return DefaultFor(pageId);
        }
    }

    public void SavePageLayout(DockPageLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        lock (gate)
        {
            // Keyed by the layout's own PageId, so saving replaces any earlier layout for that
            // page.
            Saved[layout.PageId] = layout;
            dirty = true;
        }
    }

    public DockPageLayout ResetPageLayout(string pageId)
    {
        lock (gate)
        {
            // Only a removed entry marks the state dirty, so resetting a page already on its
            // default causes no write.
            if (Saved.Remove(pageId))
                dirty = true;
            return DefaultFor(pageId);
        }
    }

    public void RegisterDefaultLayout(string pageId, DockPageLayout defaultLayout)
    {
        ArgumentNullException.ThrowIfNull(defaultLayout);
        lock (gate)
            defaults[pageId] = defaultLayout;
    }

    public void Flush()
    {
        lock (gate)
        {
            if (!dirty)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var root = new DockLayoutRoot { Pages = new List<DockPageLayout>(Saved.Values) };
            string temp = filePath + ".tmp";
            using (FileStream stream = File.Create(temp))
                Serializer.Serialize(stream, root);
            // The move overwrites the previous file in one step. dirty clears only after the move
            // succeeds, so a write that throws is tried again on the next Flush.
            File.Move(temp, filePath, overwrite: true);
            dirty = false;
        }
    }

    /// <summary>
    /// A page with no registered default gets an empty layout that carries only its id.
    /// </summary>
    private DockPageLayout DefaultFor(string pageId) =>
        defaults.TryGetValue(pageId, out DockPageLayout? layout) ? layout : new DockPageLayout { PageId = pageId };

    // The file is read on first use; a missing or unreadable file leaves every page on its default.
    private Dictionary<string, DockPageLayout> Saved
    {
        get
        {
            if (saved is not null)
                return saved;
            saved = new Dictionary<string, DockPageLayout>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(filePath))
                {
                    using FileStream stream = File.OpenRead(filePath);
                    if (Serializer.Deserialize(stream) is DockLayoutRoot root)
                        foreach (DockPageLayout page in root.Pages)
                            saved[page.PageId] = page;
                }
            }
            catch (InvalidOperationException)
            {
                // XmlSerializer reports malformed content as InvalidOperationException. Clearing
                // drops any pages added before the failure, so either the whole file loads or none
                // of it does.
                saved.Clear();
            }
            return saved;
        }
    }
}
