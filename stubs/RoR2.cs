// Stands in for the game's own types that the plugin uses. The host fills the catalogs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { }

    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            onAvailable += callback;
            if (available)
            {
                MakeAvailable();
            }
        }

        internal void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[][] skins;
        private static GameObject[] bodyPrefabs;

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = bodyPrefabs.Select(prefab => prefab.TryGetComponent(out ModelLocator modelLocator)
                && modelLocator.modelTransform?.gameObject.TryGetComponent(out ModelSkinController controller) == true ? controller.skins : Array.Empty<SkinDef>()).ToArray();
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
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

        public struct GameObjectActivation { }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }

        // The game bakes the skin here, for a renderer that is not here.
        private void Awake() { }
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
    }

    public class Language
    {
        private readonly Dictionary<string, string> fileStrings;
        private Dictionary<string, string> strings;

        public Language(Dictionary<string, string> fileStrings) => this.fileStrings = fileStrings;

        /// <summary>
        /// The game's Language reads its strings from its language files, whereas this stub copies
        /// the dictionary given to its constructor, and each call drops every string set since the
        /// last load.
        /// </summary>
        public void LoadStrings() => strings = new Dictionary<string, string>(fileStrings);

        public void SetStringByToken(string token, string value) => strings[token] = value;

        public string GetLocalizedStringByToken(string token) => strings.GetValueOrDefault(token, token);
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static UnlockableDef[] unlockableDefs = Array.Empty<UnlockableDef>();
    }
}
