/*
 * Holds the triangles to draw, an optional per-triangle colour list kept index-aligned with them,
 * and a cached bounding box. Add and AddColored each append a triangle and clear the cache, so the
 * next GetBounds call rescans every vertex and stores the result. The colour list only comes into
 * being on the first coloured add, which backfills earlier triangles with TriColor.None. The
 * vertex, analysis-triangle and edge-map collections are public mutable lists that the code shown
 * here never reads or writes.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

namespace STLMaidThumbnailTool.Core.Geometry
{
    public sealed class Mesh
    {
        // --- 内部解析用 ---
        public List<Vertex> Vertices { get; set; } = new List<Vertex>();
        public List<Triangle_Analyze> Triangles_A { get; set; } = new List<Triangle_Analyze>();

        public Dictionary<(int, int), List<int>> EdgeToTriangles { get; set; } = new Dictionary<(int, int), List<int>>();

        // --- 描画用 ---
        public List<Triangle> Triangles { get; } = new List<Triangle>();

        /// <summary>
        /// 三角形ごとの 3 頂点カラー。カラー情報が無い場合は null。
        /// null でない場合、 <see cref="Triangles"/> と本プロパティは常に同数で対応する。
        /// </summary>
        public List<TriColor>? TriangleColors { get; private set; }

        /// <summary>本メッシュがカラー情報を持つかどうか。</summary>
        public bool HasColors => TriangleColors != null;

        /// <summary>
        /// Null means the bounds must be recomputed; GetBounds fills it and every add clears it.
        /// </summary>
        private (Vec3 Min, Vec3 Max)? _boundsCache;

        public void Add(in Triangle tri)
        {
            Triangles.Add(tri);
            // Keeps the colour list the same length as Triangles once colours exist; before that
            // no colour list is kept at all.
            TriangleColors?.Add(TriColor.None);
            _boundsCache = null;
        }

        /// <summary>頂点カラー付きで三角形を追加する。最初のカラー付き追加でカラー配列を生成する。</summary>
        public void AddColored(in Triangle tri, TriColor color)
        {
            // First coloured triangle: after three plain adds, for example, three None entries are
            // written so this colour lands at index 3, alongside its triangle.
            if (TriangleColors == null)
            {
                TriangleColors = new List<TriColor>(Triangles.Count + 1);
                for (int i = 0; i < Triangles.Count; i++) TriangleColors.Add(TriColor.None);
            }
            Triangles.Add(tri);
            TriangleColors.Add(color);
            _boundsCache = null;
        }

        public (Vec3 Min, Vec3 Max) GetBounds()
        {
            if (_boundsCache.HasValue) return _boundsCache.Value;
            // An empty mesh returns the origin without caching it.
            if (Triangles.Count == 0) return (new Vec3(0, 0, 0), new Vec3(0, 0, 0));

            var min = Triangles[0].A;
            var max = Triangles[0].A;
            foreach (var t in Triangles)
            {
                min = Vec3.Min(min, t.A); max = Vec3.Max(max, t.A);
                min = Vec3.Min(min, t.B); max = Vec3.Max(max, t.B);
                min = Vec3.Min(min, t.C); max = Vec3.Max(max, t.C);
            }
            _boundsCache = (min, max);
            return _boundsCache.Value;
        }

        // --- 構造体定義 ---
        public struct Vertex
        {
            public Vector3 Position;
            public Vector3 Normal;

            public Vertex(Vector3 pos, Vector3 norm = default)
            {
                Position = pos;
                Normal = norm;
            }

            /// <summary>
            /// Equality and hashing use only Position, so vertices at the same point but with
            /// different normals count as the same key.
            /// </summary>
            public override bool Equals(object? obj) => obj is Vertex v && Position == v.Position;
            public override int GetHashCode() => Position.GetHashCode();
        }

        public struct Triangle_Analyze
        {
            public int V1, V2, V3;
            public Vector3 Normal;
            public int OriginalIndex;
        }
    }

    /// <summary>3 頂点と塊の識別番号を持つ三角形。</summary>
    public readonly struct Triangle
    {
        public readonly Vec3 A, B, C;
        public readonly int GroupId; // 塊の識別番号

        public Triangle(Vec3 a, Vec3 b, Vec3 c, int groupId = 0)
        {
            A = a; B = b; C = c;
            GroupId = groupId;
        }
    }

    /// <summary>
    /// 三角形の 3 頂点カラー（各 32bit の ARGB、各成分 8bit）。
    /// 0 は「色なし（グレー既定）」を意味する。
    /// </summary>
    public readonly struct TriColor
    {
        /// <summary>
        /// Each field holds one vertex colour as packed by Pack, with alpha in the top byte.
        /// </summary>
        public readonly uint A;
        public readonly uint B;
        public readonly uint C;

        public TriColor(uint a, uint b, uint c) { A = a; B = b; C = c; }

        public TriColor(uint flat) : this(flat, flat, flat) { }

        /// <summary>どれか 1 つでも色が書かれているか。</summary>
        public bool HasColor => (A >> 24) != 0 || (B >> 24) != 0 || (C >> 24) != 0;

        /// <summary>8bit RGBA を 32bit の ARGB 形式へパックする（既定 A=255 不透明）。</summary>
        public static uint Pack(byte r, byte g, byte b, byte a = 255)
        {
            // For example, Pack(255, 0, 0) gives 0xFFFF0000. HasColor tests only that top byte, so
            // a colour packed with a = 0 reads as uncoloured.
            return ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
        }

        /// <summary>3 頂点同色の不透明カラーを作る。</summary>
        public static TriColor Flat(byte r, byte g, byte b)
        {
            return new TriColor(Pack(r, g, b, 255));
        }

        /// <summary>
        /// All three fields are zero, so HasColor is false.
        /// </summary>
        public static readonly TriColor None = new TriColor(0);
    }
}
