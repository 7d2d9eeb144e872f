// Stand-in for the game's platform user id (Splatform) and soft-referenced assets
// (SoftReferenceableAssets), written for this project.
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_userID);

        public override string ToString() => (m_platform ?? "") + "_" + (m_userID ?? "");
    }
}

namespace SoftReferenceableAssets
{
    /// <summary>A reference to an asset that is available through Asset only while loaded.</summary>
    public struct SoftReference<T> where T : Object
    {
        private T m_asset;
        private int m_loads;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_loads = 0;
        }

        public bool IsValid => m_asset != null;

        public bool IsLoaded => m_loads > 0 && m_asset != null;

        public T Asset => IsLoaded ? m_asset : null;

        public void Load()
        {
            if (m_asset != null) m_loads++;
        }

        public void Release()
        {
            if (m_loads > 0) m_loads--;
        }

        /// <summary>The asset whether loaded or not (the world itself placing a location).</summary>
        internal T GetAssetForHost() => m_asset;

        public override string ToString() => m_asset != null ? m_asset.name : "(none)";
    }
}
