/*
 * Describes a hauling area as a set of stamp points, each either a circle of one shared radius or
 * a 2-by-2 square cell turned by a yaw angle, and tests points against it. Passing a radius of -1
 * selects grid mode. Static helpers snap points to cells, convert painted circles into
 * world-aligned cells, and build overlay meshes for either shape whose vertices Surface lifts onto
 * the terrain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VillageCompanion {
public sealed class HaulArea {
  public readonly float Radius;
  public readonly bool Grid;
  public readonly float Yaw;

  public HaulArea(IEnumerable<Vector3> stamps, float radius) : this(stamps, radius, 0f) { }
  public HaulArea(IEnumerable<Vector3> stamps, float radius, float yaw) {
    // Circle radii are clamped to 2..10, so 15 becomes 10; grid mode keeps Radius at 1, the
    // half-width of a cell.
    Grid = radius == -1f; Yaw = yaw;
    Radius = Grid ? 1f : Mathf.Clamp(radius, 2f, 10f);
    Stamps.AddRange(stamps);
  }

  /// <summary>
  /// Field initializers run before the constructor body, so the list already exists when AddRange
  /// fills it.
  /// </summary>
  public readonly List<Vector3> Stamps = new List<Vector3>();

  public bool Contains(Vector3 point) {
    foreach (Vector3 stamp in Stamps) {
      Vector3 offset = point - stamp; offset.y = 0f;
      // Turning the offset by -Yaw puts it in the cell's own axes, where a cell spans -1..1 on x
      // and z.
      if (Grid) offset = Rotate(offset, -Yaw);
      // In both modes the height difference must stay under 8.
      if ((Grid ? Mathf.Abs(offset.x) <= 1f && Mathf.Abs(offset.z) <= 1f : offset.sqrMagnitude <= Radius * Radius) && Mathf.Abs(point.y - stamp.y) < 8f) return true;
    }
    return false;
  }

  public bool Near(Vector3 point, float distance) {
    // Uses full 3D distance; grid mode adds 1.415, just above √2, the centre-to-corner distance of
    // a 2-by-2 cell.
    foreach (Vector3 stamp in Stamps) if (Vector3.Distance(point, stamp) <= distance + (Grid ? 1.415f : Radius)) return true;
    return false;
  }

  internal static Mesh PaintedMesh(List<Vector3> stamps, float radius) {
    List<Vector3> vertices = new List<Vector3>(); List<int> triangles = new List<int>();
    foreach (Vector3 stamp in stamps) {
      int center = vertices.Count; vertices.Add(Surface(stamp));
      for (int i = 0; i <= 24; i++) {
        float angle = i * Mathf.PI / 12f;
        vertices.Add(Surface(stamp + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius));
      }
      // Ring vertex i is center + i + 1, and i = 24 repeats angle 0, so the last of the 24 fan
      // triangles closes the circle.
      for (int i = 0; i < 24; i++) { triangles.Add(center); triangles.Add(center + i + 2); triangles.Add(center + i + 1); }
    }
    Mesh mesh = new Mesh { name = "Painted hauling area" };
    mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
    return mesh;
  }

  /// <summary>
  /// Snaps to the centre of a 2-unit cell in the origin's rotated grid: an offset x of 3.4 gives
  /// floor(1.7)*2+1 = 3, and a z of -0.5 gives -1; the point's own height is kept.
  /// </summary>
  public static Vector3 GridCell(Vector3 point, Vector3 origin, float yaw) {
    Vector3 offset = Rotate(point - origin, -yaw);
    Vector3 center = origin + Rotate(new Vector3(Mathf.Floor(offset.x / 2f) * 2f + 1f, 0f, Mathf.Floor(offset.z / 2f) * 2f + 1f), yaw);
    center.y = point.y;
    return center;
  }

  public static List<Vector3> ConvertPainted(IEnumerable<Vector3> stamps, float radius) {
    Dictionary<Vector2Int, Vector3> cells = new Dictionary<Vector2Int, Vector3>();
    foreach (Vector3 stamp in stamps)
      for (int x = Mathf.FloorToInt((stamp.x - radius) / 2f); x <= Mathf.FloorToInt((stamp.x + radius) / 2f); x++)
        for (int z = Mathf.FloorToInt((stamp.z - radius) / 2f); z <= Mathf.FloorToInt((stamp.z + radius) / 2f); z++) {
          // Clamping the stamp into the cell's square gives the square's closest point to it, so a
          // cell counts when any part lies within radius.
          float nx = stamp.x - Mathf.Clamp(stamp.x, x * 2f, x * 2f + 2f), nz = stamp.z - Mathf.Clamp(stamp.z, z * 2f, z * 2f + 2f);
          if (nx * nx + nz * nz > radius * radius) continue;
          // Keying by cell index removes duplicates across stamps. With a stamp at (5, 5) and
          // radius 2, cell (1, 1) spans 2..4, its closest point is 1.41 away, so centre (3, 3) is
          // kept.
          cells[new Vector2Int(x, z)] = new Vector3(x * 2f + 1f, stamp.y, z * 2f + 1f);
        }
    return new List<Vector3>(cells.Values);
  }

  internal static Vector3 CellCorner(Vector3 center, float yaw, int index) {
    // Corners run around the square in order, so GridMesh can split it into two triangles.
    Vector3[] offsets = {
      new Vector3(-1f, 0f, -1f), new Vector3(-1f, 0f, 1f),
      new Vector3(1f, 0f, 1f), new Vector3(1f, 0f, -1f)
    };
    return Surface(center + Rotate(offsets[index % 4], yaw));
  }

  /// <summary>
  /// Rotates about the vertical axis by yaw degrees, and Rotate(v, -yaw) undoes Rotate(v, yaw); a
  /// yaw of 90 maps (1, 0, 0) to (0, 0, -1).
  /// </summary>
  private static Vector3 Rotate(Vector3 point, float yaw) {
    double radians = yaw * Math.PI / 180d;
    float sine = (float)Math.Sin(radians), cosine = (float)Math.Cos(radians);
    return new Vector3(point.x * cosine + point.z * sine, point.y, point.z * cosine - point.x * sine);
  }

  internal static Mesh GridMesh(List<Vector3> cells, float yaw) {
    List<Vector3> vertices = new List<Vector3>(); List<int> triangles = new List<int>();
    foreach (Vector3 cell in cells) {
      int index = vertices.Count;
      for (int corner = 0; corner < 4; corner++) vertices.Add(CellCorner(cell, yaw, corner));
      // Two triangles per cell share the diagonal from corner 0 to corner 2.
      triangles.Add(index); triangles.Add(index + 1); triangles.Add(index + 2);
      triangles.Add(index); triangles.Add(index + 2); triangles.Add(index + 3);
    }
    Mesh mesh = new Mesh { name = "Grid work area" };
    mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
    return mesh;
  }

  private static Vector3 Surface(Vector3 point) {
    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float height)) point.y = height;
    // The 0.12 lift applies even when no ground height is found, keeping the overlay just above
    // the surface it follows.
    point.y += .12f;
    return point;
  }
}
}
