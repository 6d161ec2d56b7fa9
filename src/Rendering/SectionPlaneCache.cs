using System;
using System.Collections.Generic;
using System.Linq;
using Eltador.Cad.Views;
using Eltador.ExtensionMethods;
using Eltador.Rhino.Plugin.Views;

namespace Eltador.Rhino.Plugin.Rendering
{
    public class SectionPlaneCache
    {
        private readonly RhinoClippingPlaneParser _planeParser;
        private readonly Dictionary<Guid, CachedSectionPlane> _sectionPlanes = new Dictionary<Guid, CachedSectionPlane>();
        private Guid _currentViewportId;
        private CachedSectionPlane _currentSectionPlane = CachedSectionPlane.NoSectionPlane;

        public SectionPlaneCache(RhinoClippingPlaneParser planeParser)
        {
            _planeParser = planeParser;
        }

        public SectionPlane CurrentSectionPlane => _currentSectionPlane.SectionPlane;

        public bool UpdateCurrentViewport(global::Rhino.DocObjects.ViewInfo viewInfo)
        {
            var oldPlane = _currentSectionPlane;

            // A repeat call for the same viewport changes nothing and returns false.
            if (viewInfo.Viewport.Id != _currentViewportId)
            {
                _currentViewportId = viewInfo.Viewport.Id;
                _currentSectionPlane = IsCurrentSectionPlaneValid()
                    ? _currentSectionPlane
                    : GetArbitrarySectionPlane(_sectionPlanes.Values);
            }

            // Compares only id and section plane, so an unchanged selection reports false.
            return !oldPlane.Equals(_currentSectionPlane);
        }

        public bool UpdateExistingSections(List<global::Rhino.Render.ChangeQueue.ClippingPlane> addedOrModified, global::Rhino.UnitSystem modelUnitSystem)
        {
            foreach (var plane in addedOrModified)
            {
                // Disabling drops the plane from the cache; if it was current, UpdateCurrentPlane
                // then picks another.
                if (!plane.IsEnabled)
                {
                    _sectionPlanes.Remove(plane.Id);
                    continue;
                }

                // Enabled planes not yet cached are skipped here; cached ones keep their stored id
                // and viewport ids and only get fresh geometry.
                if (_sectionPlanes.ContainsKey(plane.Id))
                {
                    var parsedPlane = _planeParser.ParseClippingPlane(
                        plane.Plane, modelUnitSystem);

                    _sectionPlanes[plane.Id] = new CachedSectionPlane
                    {
                        Id = _sectionPlanes[plane.Id].Id,
                        SectionPlane = parsedPlane,
                        ViewportIds = _sectionPlanes[plane.Id].ViewportIds
                    };
                }
            }
            return UpdateCurrentPlane(addedOrModified);
        }

        public bool DeleteAndUpdateSections(Guid[] deleted, List<global::Rhino.Render.ChangeQueue.ClippingPlane> addedOrModified,
            global::Rhino.UnitSystem modelUnitSystem)
        {
            // Deletions run first, so an id that is both deleted and listed as added is re-added
            // below.
            deleted.ForEach(x => _sectionPlanes.Remove(x));

            foreach (var plane in addedOrModified)
            {
            if (!plane.IsEnabled)
            {
                _sectionPlanes.Remove(plane.Id);
                continue;
            }

            var parsedPlane = _planeParser.ParseClippingPlane(
                plane.Plane, modelUnitSystem);

              _sectionPlanes[plane.Id] = new CachedSectionPlane
              {
                  Id = plane.Id,
                  SectionPlane = parsedPlane,
                  ViewportIds = plane.ViewIds.ToArray()
              };

          }
          return UpdateCurrentPlane(addedOrModified);
      }

        private bool UpdateCurrentPlane(List<global::Rhino.Render.ChangeQueue.ClippingPlane> addedOrModified)
        {
            var oldPlane = _currentSectionPlane;
            // If the current plane was among the changes and still clips the viewport, its
            // refreshed entry is taken and true is returned even when nothing differs.
            if (addedOrModified.Any(x => x.Id == _currentSectionPlane.Id)
                && IsCurrentSectionPlaneValid())
            {
                _currentSectionPlane = _sectionPlanes[_currentSectionPlane.Id];
                return true;
            }

            // Next, a changed plane clipping the viewport wins over an untouched current one: with
            // A current and B newly added in the same viewport, B becomes current.
            var updatedSectionPlane = GetArbitrarySectionPlane(
                _sectionPlanes.Values.Where(x => addedOrModified.Any(y => x.Id == y.Id)));

            if (!updatedSectionPlane.Equals(CachedSectionPlane.NoSectionPlane))
            {
                _currentSectionPlane = updatedSectionPlane;
                return true;
            }

            // Otherwise the first matching plane in dictionary order is taken, and true is
            // returned only when it differs from before.
            _currentSectionPlane = GetArbitrarySectionPlane(_sectionPlanes.Values);
            return !oldPlane.Equals(_currentSectionPlane);
        }

        private bool IsCurrentSectionPlaneValid()
        {
            return _sectionPlanes.ContainsKey(_currentSectionPlane.Id)
                && IsClipplingViewport(_currentSectionPlane);
        }

        private bool IsClipplingViewport(CachedSectionPlane cachedSectionPlane)
        {
            return cachedSectionPlane.ViewportIds.Contains(_currentViewportId);
        }

        private CachedSectionPlane GetArbitrarySectionPlane(IEnumerable<CachedSectionPlane> planes)
        {
            var clippingPlanes = planes.Where(IsClipplingViewport).ToList();
            if (clippingPlanes.Any())
            {
                return clippingPlanes.First();
            }

            return CachedSectionPlane.NoSectionPlane;
        }

        private readonly struct CachedSectionPlane : IEquatable<CachedSectionPlane>
        {
            public Guid Id { get; init; }
            public SectionPlane SectionPlane { get; init; }
            public Guid[] ViewportIds { get; init; }

            public static CachedSectionPlane NoSectionPlane { get; } = new CachedSectionPlane
            {
                Id = Guid.Empty,
                SectionPlane = new NoSectionPlane(),
                ViewportIds = Array.Empty<Guid>()
            };

            public bool Equals(CachedSectionPlane other)
            {
                // Viewport ids are left out of equality.
                return Id.Equals(other.Id) && Equals(SectionPlane, other.SectionPlane);
            }

            public override bool Equals(object obj)
            {
                return obj is CachedSectionPlane other && Equals(other);
            }

            public override int GetHashCode()
            {
                return (Id.GetHashCode() * 397) ^ (SectionPlane != null ? SectionPlane.GetHashCode() : 0);
            }
        }
    }
}
