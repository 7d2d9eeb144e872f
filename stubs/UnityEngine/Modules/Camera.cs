// Stand-in for the Unity engine's Camera, written for this project. A perspective camera on a
// fixed 1920x1080 screen: it turns viewport and screen points into rays and back; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every Camera adds itself to one shared static list when constructed. The static lookups drop
    /// destroyed cameras from that list, and every conversion scales by the view's half-height at
    /// unit distance.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        internal const int ScreenWidth = 1920, ScreenHeight = 1080;
        static readonly List<Camera> cameras = new List<Camera>();

        [SerializeField] float m_FieldOfView = 60f;
        [SerializeField] float m_NearClip = 0.3f;
        [SerializeField] float m_FarClip = 1000f;
        [SerializeField] bool m_Orthographic;
        [SerializeField] float m_OrthographicSize = 5f;
        [SerializeField] float m_Depth;
        [SerializeField] int m_CullingMask = -1;
        [SerializeField] Color m_BackgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        [SerializeField] CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;

        public Camera() { lock (cameras) cameras.Add(this); }

        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public float nearClipPlane { get => m_NearClip; set => m_NearClip = value; }
        public float farClipPlane { get => m_FarClip; set => m_FarClip = value; }
        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public float depth { get => m_Depth; set => m_Depth = value; }
        public int cullingMask { get => m_CullingMask; set => m_CullingMask = value; }
        public Color backgroundColor { get => m_BackgroundColor; set => m_BackgroundColor = value; }
        public CameraClearFlags clearFlags { get => m_ClearFlags; set => m_ClearFlags = value; }
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Ignores rect, so a smaller viewport rect does not shrink pixelWidth, pixelHeight or
        /// pixelRect, where in Unity it does.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : ScreenWidth;
        public int pixelHeight => targetTexture != null ? targetTexture.height : ScreenHeight;
        public Rect pixelRect => new Rect(0f, 0f, pixelWidth, pixelHeight);
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float aspect => pixelWidth / (float)pixelHeight;
        public bool useOcclusionCulling { get; set; } = true;
        /// <summary>
        /// This is the plain inverse of the transform, while Unity's matrix flips z so that the
        /// camera looks down negative z.
        /// </summary>
        public Matrix4x4 worldToCameraMatrix => transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => transform.localToWorldMatrix;

        /// <summary>The first enabled active camera tagged MainCamera, else any enabled active camera.</summary>
        public static Camera main
        {
            // When no enabled camera is tagged MainCamera, this gives any enabled active camera,
            // where Unity gives null.
            get
            {
                Camera any = null;
                foreach (Camera camera in Live())
                {
                    if (!camera.isActiveAndEnabled) continue;
                    if (camera.gameObject.tag == "MainCamera") return camera;
                    if (any == null) any = camera;
                }
                return any;
            }
        }

        /// <summary>
        /// Always the main camera here, where Unity gives the camera that is rendering at that
        /// moment.
        /// </summary>
        public static Camera current => main;

        public static Camera[] allCameras
        {
            get
            {
                var result = new List<Camera>();
                foreach (Camera camera in Live()) if (camera.isActiveAndEnabled) result.Add(camera);
                return result.ToArray();
            }
        }

        public static int allCamerasCount => allCameras.Length;

        static List<Camera> Live()
        {
            lock (cameras)
            {
                cameras.RemoveAll(c => c == null);
                return new List<Camera>(cameras);
            }
        }

        float HalfHeight => m_Orthographic ? m_OrthographicSize : Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);

        public Ray ViewportPointToRay(Vector3 pos)
        {
            float x = (pos.x * 2f - 1f) * HalfHeight * aspect, y = (pos.y * 2f - 1f) * HalfHeight;
            Quaternion rotation = transform.rotation;
            if (m_Orthographic)
                return new Ray(transform.position + rotation * new Vector3(x, y, m_NearClip), rotation * Vector3.forward);
            Vector3 local = new Vector3(x, y, 1f);
            return new Ray(transform.position + rotation * (local * m_NearClip), rotation * local.normalized);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));

        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);

        /// <summary>Viewport x, y in 0..1 and z = distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float scale = m_Orthographic ? 1f : Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            float x = local.x / (scale * HalfHeight * aspect), y = local.y / (scale * HalfHeight);
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float x = (position.x * 2f - 1f) * HalfHeight * aspect, y = (position.y * 2f - 1f) * HalfHeight;
            Vector3 local = m_Orthographic ? new Vector3(x, y, position.z) : new Vector3(x * position.z, y * position.z, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public void Render() { }
        public void ResetAspect() { }
    }
}
