/*
 * Collects line segments as endpoint pairs and computes their axis-aligned bounds by folding every
 * endpoint through Vec3.Min and Vec3.Max.
 */
using System.Collections.Generic;
using System.Numerics;

namespace STLMaidThumbnailTool.Core.Geometry
{
    public sealed class LineSet
    {
        public List<(Vec3 A, Vec3 B)> Segments { get; } = new();

        public void Add(in Vec3 a, in Vec3 b) => Segments.Add((a, b));

        public (Vec3 Min, Vec3 Max) GetBounds()
        {
            // With no segments the bounds collapse to the origin instead of failing on
            // Segments[0].
            if (Segments.Count == 0) return (new Vec3(0, 0, 0), new Vec3(0, 0, 0));
            // Seeding from a real endpoint avoids needing sentinel extremes.
            var min = Segments[0].A;
            var max = Segments[0].A;
            foreach (var (a, b) in Segments)
            {
                min = Vec3.Min(min, a); max = Vec3.Max(max, a);
                min = Vec3.Min(min, b); max = Vec3.Max(max, b);
            }
            return (min, max);
        }
    }
}
