// Stand-in for the game's own types (RoR2): its body catalog, language, skins and content.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public class ResourceAvailability
    {
        private Action onAvailable;
        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
            }
            else
            {
                onAvailable += callback;
            }
        }

        public void MakeAvailable()
        {
            available = true;
            var callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static ResourceAvailability availability { get; private set; } = new ResourceAvailability();

        // The catalog's own entry per body.
        public static SkinDef[][] skins { get; private set; } = Array.Empty<SkinDef[]>();

        // The game's set-up of the catalog: each body's skins are those of its ModelSkinController.
        public static void SetBodyPrefabs(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            skins = prefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform?.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
            availability = new ResourceAvailability();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class Language
    {
        private readonly Dictionary<string, string> gameStrings;
        private Dictionary<string, string> strings = new Dictionary<string, string>();

        public Language(Dictionary<string, string> gameStrings) => this.gameStrings = gameStrings;

        // Kept out of line, so that a hook on it reaches every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() => strings = new Dictionary<string, string>(gameStrings);

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetString(string token) => strings.TryGetValue(token, out var value) ? value : token;
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        /// <summary>
        /// GameObjectActivation, MinionSkinReplacement and ProjectileGhostReplacement are empty in
        /// this stub. In RoR2 they carry the object or prefab fields that a skin swaps.
        /// </summary>
        public struct GameObjectActivation { }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }

        // The base skin apply: each renderer info's material goes on its renderer.
        private void Awake()
        {
            foreach (var rendererInfo in rendererInfos)
            {
                rendererInfo.renderer.sharedMaterial = rendererInfo.defaultMaterial;
            }
        }
    }

    /// <summary>
    /// This stub's CharacterModel holds only the RendererInfo struct, unlike the game's component,
    /// which carries a model's renderer lists.
    /// </summary>
    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        // The game's unlockables: empty until the game sets some.
        public static UnlockableDef[] unlockableDefs = Array.Empty<UnlockableDef>();
    }
}
