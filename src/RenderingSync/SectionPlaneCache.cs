/*
 * Keeps every enabled clipping plane in a cache keyed by its object id, and stamps each one with a
 * rising sequence number. From that cache it builds the list of planes that clip the current
 * viewport, newest first. DeleteAndUpdateSections applies document changes, and
 * UpdateCurrentViewport switches the viewport. Both rebuild that list through
 * UpdateLatestSectionPlanes and return whether it changed, so callers can resend planes only when
 * needed. CurrentSectionPlanes joins the parsed plane vectors of the list into one flat array,
 * keeping the list's order.
 */
namespace Eltador.Rhino.Plugin.RenderingSync;

#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using global::Rhino;
using global::Rhino.DocObjects;
using global::Rhino.Render.ChangeQueue;
using Eltador.Rhino.Plugin.Views;
using Eltador.Cad.Views;
using GlmSharp;

public class SectionPlaneCache
{
    private readonly RhinoClippingPlaneParser _planeParser;
    private readonly RhinoDoc _rhinoDoc;

    /// <summary>
    /// Holds every enabled plane for all viewports; a disabled plane is removed, never stored.
    /// </summary>
    private readonly Dictionary<Guid, CachedSectionPlane> _allSectionPlanes = new();
    /// <summary>
    /// Always ordered by descending SectionPlaneNumber, and replaced only when the filtered,
    /// ordered result differs.
    /// </summary>
    private CachedSectionPlane[] _importantSectionPlanes = Array.Empty<CachedSectionPlane>();

    private Guid _currentViewportId;
    private string? _currentNamedViewName;

    /// <summary>
    /// Grows by one for every plane added or modified, so re-editing a plane gives it a higher
    /// number and moves it to the front. Example: A gets 0 and B gets 1, giving the order B, A;
    /// editing A gives it 2, so the order becomes A, B.
    /// </summary>
    private int _runningSectionPlaneCount;

    public GlobalSectionPlanes CurrentSectionPlanes => new()
    {
        SectionPlanes = _importantSectionPlanes.SelectMany(cachedSectionPlane => cachedSectionPlane.SectionPlanes).ToArray(),
    };

    public SectionPlaneCache(RhinoClippingPlaneParser planeParser, RhinoDoc rhinoDoc)
    {
        _planeParser = planeParser;
        _rhinoDoc = rhinoDoc;
    }

    /// <summary>
    /// Only forgets the viewport identity; _importantSectionPlanes stays as it is until the next
    /// update call rebuilds it.
    /// </summary>
    public void ClearCurrentView()
    {
        _currentViewportId = Guid.Empty;
        _currentNamedViewName = null;
    }

    public bool IsSameAsCurrentViewport(Guid viewportId, string? name)
    {
        return _currentViewportId == viewportId && _currentNamedViewName == name;
    }

    /// <summary>
    /// Rebuilds the list even when the viewport is unchanged, so cache edits made since the last
    /// call are picked up too.
    /// </summary>
    public bool UpdateCurrentViewport(ViewInfo viewInfo)
    {
        var viewName = viewInfo.Name;
        if (!IsSameAsCurrentViewport(viewInfo.Viewport.Id, viewName))
        {
            _currentViewportId = viewInfo.Viewport.Id;
            _currentNamedViewName = viewName;
        }

        return UpdateLatestSectionPlanes();
    }

    public bool UpdateLatestSectionPlanes()
    {
        var latestSectionPlanes = _allSectionPlanes.Values
                                                   .Where(IsClippingViewport)
                                                   .OrderByDescending(sp => sp.SectionPlaneNumber)
                                                   .ToArray();

        // SequenceEqual uses CachedSectionPlane.Equals, which compares only Id and
        // SectionPlaneNumber. Any reordering, addition or removal counts as a change, and so does
        // any re-parse of a visible plane, because it takes a new number.
        var didChange = !latestSectionPlanes.SequenceEqual(_importantSectionPlanes);

        if (didChange)
        {
            _importantSectionPlanes = latestSectionPlanes;
        }

        return didChange;
    }

    public bool DeleteAndUpdateSections(Guid[] deleted, List<ClippingPlane> addedOrModified)
    {
        foreach (var deletedId in deleted)
        {
            _allSectionPlanes.Remove(deletedId);
        }

        foreach (var clippingPlane in addedOrModified)
        {
            var clippingPlaneId = clippingPlane.Id;

            // A plane that is turned off is dropped from the cache, so it no longer counts for any
            // viewport.
            if (!clippingPlane.IsEnabled)
            {
                _allSectionPlanes.Remove(clippingPlaneId);
                continue;
            }

            var parsedPlanes = _planeParser.ParseClippingPlane(clippingPlane, _rhinoDoc);
            var cachedSectionPlane = new CachedSectionPlane
            {
                Id = clippingPlaneId,
                SectionPlanes = parsedPlanes,
                ViewportIds = clippingPlane.ViewIds.ToArray(),
                SectionPlaneNumber = _runningSectionPlaneCount,
            };
            // Overwrites any earlier entry with the same id, so each id is cached at most once.
            _allSectionPlanes[clippingPlaneId] = cachedSectionPlane;
            ++_runningSectionPlaneCount;
        }

        return UpdateLatestSectionPlanes();
    }

    private bool IsClippingViewport(CachedSectionPlane cachedSectionPlane)
    {
        return cachedSectionPlane.ViewportIds.Contains(_currentViewportId);
    }

    /// <summary>
    /// Equality ignores the SectionPlanes and ViewportIds arrays. The sequence number stands in for
    /// their contents, because every parse gets a new number.
    /// </summary>
    internal readonly struct CachedSectionPlane : IEquatable<CachedSectionPlane>
    {
        public CachedSectionPlane()
        {
            Id = Guid.Empty;
            SectionPlanes = Array.Empty<dvec4>();
            ViewportIds = Array.Empty<Guid>();
            SectionPlaneNumber = 0;
        }

        public Guid Id { get; init; }
        public dvec4[] SectionPlanes { get; init; }
        public Guid[] ViewportIds { get; init; }
        public int SectionPlaneNumber { get; init; }

        public bool Equals(CachedSectionPlane other)
        {
            return Id.Equals(other.Id) && SectionPlaneNumber.Equals(other.SectionPlaneNumber);
        }

        public override bool Equals(object? obj)
        {
            return obj is CachedSectionPlane other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Mixes the same two fields that Equals compares, so equal values hash alike.
            return (Id.GetHashCode() * 397) ^ SectionPlaneNumber.GetHashCode();
        }
    }
}
