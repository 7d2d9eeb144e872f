// Stand-in for the Unity engine's renderers, meshes, line and text meshes, Animator and LODGroup,
// written for this project. Nothing is drawn; the components hold their values and report
// world-space bounds computed from their meshes.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum LineAlignment { View = 0, TransformZ = 1 }

    /// <summary>
    /// Unity's own enabled and the other flags here only hold values in this stub, since nothing is
    /// drawn.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] bool m_ReceiveShadows = true;
        [SerializeField] int m_SortingOrder;
        [SerializeField] string m_SortingLayerName = "Default";
        bool instanced;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Unity sets isVisible when some camera, shadow pass or Scene view would draw the
        /// renderer. This stub derives it from enabled and active state alone, so hidden or culled
        /// objects still report true.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public string sortingLayerName { get => m_SortingLayerName; set => m_SortingLayerName = value; }
        public int sortingLayerID { get; set; }
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>The renderer's own copies of its materials, made on first use.</summary>
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; instanced = true; }
        }

        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; instanced = true; }
        }

        void Instance()
        {
            if (instanced) return;
            instanced = true;
            var copies = new Material[m_Materials.Length];
            for (int i = 0; i < copies.Length; i++)
                if (m_Materials[i] != null) copies[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
            m_Materials = copies;
        }

        /// <summary>Local-space bounds of what the renderer draws.</summary>
        public virtual Bounds localBounds { get => new Bounds(); set { } }

        /// <summary>World-space axis-aligned bounds.</summary>
        public virtual Bounds bounds
        {
            get => Geometry.ToWorld(transform, localBounds);
            // The setter discards the value, while Unity keeps an assigned bounds as an override
            // of the computed one, so later reads here still return the mesh-derived bounds.
            set { }
        }

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }

        public override Bounds localBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds();
            }
            set { }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] Transform m_RootBone;
        [SerializeField] Bounds m_AABB;
        [SerializeField] bool m_HasBounds;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => m_Bones; set => m_Bones = value ?? new Transform[0]; }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        public bool updateWhenOffscreen { get; set; }

        public override Bounds localBounds
        {
            get => m_HasBounds ? m_AABB : m_Mesh != null ? m_Mesh.bounds : new Bounds();
            set { m_AABB = value; m_HasBounds = true; }
        }

        public override Bounds bounds
        {
            get => Geometry.ToWorld(m_RootBone != null ? m_RootBone : transform, localBounds);
            set { }
        }

        /// <summary>
        /// Always 0 and the setter ignores its arguments, while Unity stores a weight per blend
        /// shape and returns it, so a set followed by a get does not round-trip here.
        /// </summary>
        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }
        /// <summary>
        /// This is a plain copy of the shared mesh with no skinning or blend shapes applied, unlike
        /// Unity, which bakes the current deformed pose.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null || m_Mesh == null) return;
            mesh.CopyFrom(m_Mesh);
        }
    }

    public class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_FlipX, m_FlipY;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public bool flipX { get => m_FlipX; set => m_FlipX = value; }
        public bool flipY { get => m_FlipY; set => m_FlipY = value; }
        public Vector2 size { get; set; } = Vector2.one;

        public override Bounds localBounds
        {
            get => m_Sprite == null ? new Bounds() : m_Sprite.bounds;
            set { }
        }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = new Vector3[0];
        [SerializeField] bool m_UseWorldSpace = true;
        [SerializeField] bool m_Loop;
        [SerializeField] float m_StartWidth = 1f, m_EndWidth = 1f, m_WidthMultiplier = 1f;
        [SerializeField] Color m_StartColor = Color.white, m_EndColor = Color.white;

        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                var next = new Vector3[Math.Max(0, value)];
                Array.Copy(m_Positions, next, Math.Min(m_Positions.Length, next.Length));
                m_Positions = next;
            }
        }

        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public float startWidth { get => m_StartWidth; set => m_StartWidth = value; }
        public float endWidth { get => m_EndWidth; set => m_EndWidth = value; }
        public float widthMultiplier { get => m_WidthMultiplier; set => m_WidthMultiplier = value; }
        public Color startColor { get => m_StartColor; set => m_StartColor = value; }
        public Color endColor { get => m_EndColor; set => m_EndColor = value; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public float shadowBias { get; set; }
        public bool generateLightingData { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) throw new ArgumentOutOfRangeException(nameof(index));
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index) => m_Positions[index];

        public void SetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(positions, m_Positions, count);
        }

        public int GetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, count);
            return count;
        }

        /// <summary>
        /// The result covers only the points, so line width is ignored. Unity's line bounds also
        /// grow by the width. A single point gives a zero-size box at that point.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                if (m_Positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Bounds result = default;
                for (int i = 0; i < m_Positions.Length; i++)
                {
                    Vector3 p = m_UseWorldSpace ? m_Positions[i] : transform.TransformPoint(m_Positions[i]);
                    if (i == 0) result = new Bounds(p, Vector3.zero); else result.Encapsulate(p);
                }
                return result;
            }
            set { }
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        bool instanced;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; instanced = false; } }

        /// <summary>The filter's own copy of its mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (!instanced)
                {
                    var copy = new Mesh();
                    if (m_Mesh != null) { copy.CopyFrom(m_Mesh); copy.name = m_Mesh.name + " Instance"; }
                    m_Mesh = copy;
                    instanced = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; instanced = true; }
        }
    }

    public sealed class Mesh : Object
    {
        [SerializeField] Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] Vector3[] m_Normals = new Vector3[0];
        [SerializeField] Vector4[] m_Tangents = new Vector4[0];
        [SerializeField] Vector2[] m_UV = new Vector2[0];
        [SerializeField] Vector2[] m_UV2 = new Vector2[0];
        [SerializeField] Color[] m_Colors = new Color[0];
        [SerializeField] int[][] m_SubMeshes = { new int[0] };
        [SerializeField] Bounds m_Bounds;

        public Mesh() { }

        /// <summary>
        /// This is fixed true, and UploadMeshData below ignores markNoLongerReadable. In Unity that
        /// call, or the import setting, makes the mesh unreadable and isReadable false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int subMeshCount
        {
            get => m_SubMeshes.Length;
            set
            {
                var next = new int[Math.Max(0, value)][];
                for (int i = 0; i < next.Length; i++) next[i] = i < m_SubMeshes.Length ? m_SubMeshes[i] : new int[0];
                m_SubMeshes = next;
            }
        }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = Copy(value); }
        public Vector2[] uv2 { get => (Vector2[])m_UV2.Clone(); set => m_UV2 = Copy(value); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = Copy(value); }

        /// <summary>Indices of every submesh, one after another.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            // Unity recalculates bounds when triangles are assigned. This setter does not, so call
            // RecalculateBounds after it or bounds stay as before.
            set { m_SubMeshes = new[] { Copy(value) }; }
        }

        static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => m_Vertices = Copy(inVertices);
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void GetNormals(List<Vector3> list) { list.Clear(); list.AddRange(m_Normals); }
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        /// <summary>
        /// Only channels 0 and 1 are kept and other channels are silently dropped, while Unity
        /// accepts several more UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) m_UV = uvs.ToArray(); else if (channel == 1) m_UV2 = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // An out-of-range submesh grows subMeshCount here. Unity reports an error instead and
            // leaves the mesh unchanged.
            if (submesh >= m_SubMeshes.Length) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>
        /// The topology is discarded and indices are stored as if they were triangles, unlike
        /// Unity, which records the topology per submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetTriangles(indices, submesh, calculateBounds);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);

        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0];
            m_UV = new Vector2[0]; m_UV2 = new Vector2[0]; m_Colors = new Color[0];
            m_SubMeshes = new[] { new int[0] }; m_Bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(); return; }
            var result = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) result.Encapsulate(v);
            m_Bounds = result;
        }

        /// <summary>Area-weighted face normals summed at each vertex.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            foreach (int[] sub in m_SubMeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    if (a >= sums.Length || b >= sums.Length || c >= sums.Length) continue;
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += face; sums[b] += face; sums[c] += face;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            m_Normals = sums;
        }

        /// <summary>
        /// Unity computes tangents from positions, normals and UVs. Here every tangent is a zero
        /// vector.
        /// </summary>
        public void RecalculateTangents() => m_Tangents = new Vector4[m_Vertices.Length];
        public void Optimize() { }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        internal void CopyFrom(Mesh other)
        {
            m_Vertices = Copy(other.m_Vertices); m_Normals = Copy(other.m_Normals); m_Tangents = Copy(other.m_Tangents);
            m_UV = Copy(other.m_UV); m_UV2 = Copy(other.m_UV2); m_Colors = Copy(other.m_Colors);
            m_SubMeshes = new int[other.m_SubMeshes.Length][];
            for (int i = 0; i < m_SubMeshes.Length; i++) m_SubMeshes[i] = Copy(other.m_SubMeshes[i]);
            m_Bounds = other.m_Bounds;
        }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class TextMesh : Component
    {
        [SerializeField] string m_Text = "";
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] int m_FontSize;
        [SerializeField] float m_CharacterSize = 1f;
        [SerializeField] float m_LineSpacing = 1f;
        [SerializeField] TextAnchor m_Anchor = TextAnchor.UpperLeft;
        [SerializeField] TextAlignment m_Alignment = TextAlignment.Left;
        [SerializeField] FontStyle m_FontStyle;
        [SerializeField] bool m_RichText = true;

        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public Color color { get => m_Color; set => m_Color = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public float characterSize { get => m_CharacterSize; set => m_CharacterSize = value; }
        public float lineSpacing { get => m_LineSpacing; set => m_LineSpacing = value; }
        public TextAnchor anchor { get => m_Anchor; set => m_Anchor = value; }
        public TextAlignment alignment { get => m_Alignment; set => m_Alignment = value; }
        public FontStyle fontStyle { get => m_FontStyle; set => m_FontStyle = value; }
        public bool richText { get => m_RichText; set => m_RichText = value; }
        public float offsetZ { get; set; }
        public float tabSize { get; set; } = 4f;
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    /// <summary>Holds parameter values and speed; no animation is played.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly HashSet<int> triggers = new HashSet<int>();
        [SerializeField] float m_Speed = 1f;
        [SerializeField] bool m_ApplyRootMotion;
        [SerializeField] AnimatorCullingMode m_CullingMode;

        public float speed { get => m_Speed; set => m_Speed = value; }
        public bool applyRootMotion { get => m_ApplyRootMotion; set => m_ApplyRootMotion = value; }
        public AnimatorCullingMode cullingMode { get => m_CullingMode; set => m_CullingMode = value; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool isInitialized => true;
        public int layerCount => 1;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name ?? "") hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out bool v) && v;
        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        /// <summary>
        /// Damping is ignored and the value is set at once. Unity moves toward it over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => ints.TryGetValue(id, out int v) ? v : 0;
        /// <summary>
        /// Nothing consumes a trigger here, so it stays set until ResetTrigger or Rebind. Unity
        /// clears it when a transition uses it.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        internal bool IsTriggerSet(string name) => triggers.Contains(StringToHash(name));
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) { }
        public void Rebind() { bools.Clear(); floats.Clear(); ints.Clear(); triggers.Clear(); }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        [SerializeField] LOD[] m_LODs = new LOD[0];
        [SerializeField] bool m_Enabled = true;
        [SerializeField] float m_Size = 1f;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public int lodCount => m_LODs.Length;
        public float size { get => m_Size; set => m_Size = value; }
        public Vector3 localReferencePoint { get; set; }
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        public void SetLODs(LOD[] lods) => m_LODs = lods == null ? new LOD[0] : (LOD[])lods.Clone();
        /// <summary>
        /// This does nothing, and ForceLOD does nothing either. Unity's RecalculateBounds
        /// recomputes size and localReferencePoint from the LOD renderers.
        /// </summary>
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }
}
