/*
 * Finds the plugin's visualization objects in a Rhino document through attribute user strings and
 * object names. Each call scans the document's object table with no caching, so results match the
 * document at that moment. The delete helpers reuse the getters and report whether anything was
 * removed. Visualization bounds fall back in stages, from a named domain curve to tagged boundary
 * curves and finally to the mesh itself.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace RhinoLbmPlugin.Visualization;

public static class VisualizationObjectLocator
{
    /// <summary>
    /// Scans to the end, so the last matching mesh in enumeration order is the one returned.
    /// </summary>
    public static bool TryGetLatestVelocityMesh(RhinoDoc doc, out RhinoObject? meshObject, out Mesh? mesh)
    {
        meshObject = null;
        mesh = null;
        var meshObjects = doc.Objects.GetObjectList(ObjectType.Mesh);

        foreach (var obj in meshObjects)
        {
            if (obj?.Geometry is not Mesh candidate || !IsVelocityMesh(obj))
            {
                continue;
            }

            meshObject = obj;
            mesh = candidate;
        }

        return meshObject is not null && mesh is not null;
    }

    /// <summary>
    /// Scans all objects rather than one type, so legends of any geometry type are found.
    /// </summary>
    public static List<RhinoObject> GetLegendObjects(RhinoDoc doc)
    {
        var legends = new List<RhinoObject>();
        foreach (var obj in doc.Objects)
        {
            if (obj is not null && obj.Attributes.GetUserString("FastWindObjectType") == "Legend")
            {
                legends.Add(obj);
            }
        }

        return legends;
    }

    public static List<RhinoObject> GetStreamlineObjects(RhinoDoc doc)
    {
        var streamlines = new List<RhinoObject>();
        var curveObjects = doc.Objects.GetObjectList(ObjectType.Curve);
        foreach (var obj in curveObjects)
        {
            if (obj is not null && obj.Attributes.GetUserString("FastWindObjectType") == "Streamline")
            {
                streamlines.Add(obj);
            }
        }

        return streamlines;
    }

    /// <summary>
    /// Uses |= so every legend is tried even after a failed delete. The result is true if at least
    /// one was removed, and quiet deletion shows no warnings.
    /// </summary>
    public static bool DeleteLegendObjects(RhinoDoc doc)
    {
        var deleted = false;
        foreach (var legend in GetLegendObjects(doc))
        {
            deleted |= doc.Objects.Delete(legend, quiet: true);
        }

        return deleted;
    }

    public static bool DeleteStreamlineObjects(RhinoDoc doc)
    {
        var deleted = false;
        foreach (var streamline in GetStreamlineObjects(doc))
        {
            deleted |= doc.Objects.Delete(streamline, quiet: true);
        }

        return deleted;
    }

    /// <summary>
    /// Order of precedence: a valid box from the curve named AIJ_WindTunnelDomain, then the union
    /// of all curves tagged ResultType "SolidBoundary", then the given mesh's own box.
    /// </summary>
    public static BoundingBox GetVisualizationBounds(RhinoDoc doc, RhinoObject meshObject)
    {
        var domainBounds = GetWindTunnelDomainBounds(doc);
        if (domainBounds.IsValid)
        {
            return domainBounds;
        }

        var boundaryCurveObjects = doc.Objects.GetObjectList(ObjectType.Curve);
        var hasBounds = false;
        var bounds = BoundingBox.Empty;

        foreach (var obj in boundaryCurveObjects)
        {
            if (obj?.Geometry is not Curve curve || obj.Attributes.GetUserString("ResultType") != "SolidBoundary")
            {
                continue;
            }

            var curveBounds = curve.GetBoundingBox(true);
            if (!curveBounds.IsValid)
            {
                continue;
            }

            // The first valid box seeds the result. hasBounds records whether any curve
            // contributed, and that decides whether the mesh fallback is used.
            if (!hasBounds)
            {
                bounds = curveBounds;
                hasBounds = true;
            }
            else
            {
                bounds.Union(curveBounds);
            }
        }

        return hasBounds ? bounds : meshObject.Geometry.GetBoundingBox(true);
    }

    /// <summary>
    /// An object counts as a velocity mesh if it has the VelocityMesh type tag or, without that
    /// tag, non-blank SpeedMin and SpeedMax user strings.
    /// </summary>
    public static bool IsVelocityMesh(RhinoObject obj)
    {
        return obj.Attributes.GetUserString("FastWindObjectType") == "VelocityMesh" ||
            (!string.IsNullOrWhiteSpace(obj.Attributes.GetUserString("SpeedMin")) &&
             !string.IsNullOrWhiteSpace(obj.Attributes.GetUserString("SpeedMax")));
    }

    /// <summary>
    /// Returns the box of the first curve whose name matches exactly, case-sensitively, and whose
    /// box is valid. BoundingBox.Empty, which is invalid, means none was found.
    /// </summary>
    private static BoundingBox GetWindTunnelDomainBounds(RhinoDoc doc)
    {
        var curveObjects = doc.Objects.GetObjectList(ObjectType.Curve);

        foreach (var obj in curveObjects)
        {
            if (obj?.Geometry is not Curve curve)
            {
                continue;
            }

            if (!string.Equals(obj.Attributes.Name, "AIJ_WindTunnelDomain", StringComparison.Ordinal))
            {
                continue;
            }

            var bounds = curve.GetBoundingBox(true);
            if (bounds.IsValid)
            {
                return bounds;
            }
        }

        return BoundingBox.Empty;
    }
}
