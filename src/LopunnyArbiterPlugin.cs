/*
 * Adds one extra skin to the game's "ArbiterBody" character as a BepInEx plugin. On Start it loads
 * an asset bundle embedded in the assembly, gives a bundled material the game's HGStandard shader
 * loaded through Addressables, hooks Language.LoadStrings to register the skin's display name, and
 * defers building the skin until BodyCatalog is available. The skin is a SkinDef filled from
 * bundle assets, appended to the model's ModelSkinController, and written back into
 * BodyCatalog.skins. Every step reads the shared assetBundle static, so the bundle must be loaded
 * first.
 */
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LopunnyArbiter
{
    [BepInPlugin("com.Welrevan.LopunnyArbiter", "LopunnyArbiter", "1.0.0")]
    public class LopunnyArbiterPlugin : BaseUnityPlugin
    {
        internal static LopunnyArbiterPlugin Instance { get; private set; }
        /// <summary>
        /// Yields null until Start has assigned Instance.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        private static AssetBundle assetBundle;

        /// <summary>
        /// Collects each material whose shader LoadMaterialsWithReplacedShader replaced.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        private void Start()
        {
            Instance = this;

            // The resource name must match the manifest name of the embedded bundle, or
            // GetManifestResourceStream returns null.
            using (Stream assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LopunnyArbiter.nixlopunnyarbiter"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // BodyCatalogInit runs once the body catalog is initialised, so FindBodyPrefab,
            // FindBodyIndex and BodyCatalog.skins are populated when the skin is added.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Detours Language.LoadStrings so that LanguageLoadStrings receives the original
            // method and the Language instance.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);

            // Runs after the bundle is loaded because it reads materials out of assetBundle.
            ReplaceShaders();
        }

        // Addressable Assets

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                                                "Assets/anarbitter/arbiter.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load finishes, so the shader is
            // ready before any material uses it.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                // Each path must exist in the bundle; a missing one yields null and the shader
                // assignment then throws.
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // The original loads the game's strings first, so the token set afterwards overrides
            // any entry with the same name.
            orig(self);
            self.SetStringByToken("WELREVAN_SKIN_LOPUNNYSKIN_NAME", "Lopunny");
        }
        /// <summary>
        /// Replacement for SkinDef.Awake that never calls orig, so Awake's body is skipped while
        /// this hook is installed.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }
        private static void BodyCatalogInit()
        {
            // Finds Awake whether it is public or not.
            var awake = typeof(SkinDef).GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // CreateInstance<SkinDef> calls Awake at once, so the hook stays in place only while
            // the skin is built and is removed afterwards, leaving other SkinDefs with their
            // normal Awake.
            HookEndpointManager.Add(awake, (Action<Action<SkinDef>, SkinDef>)Nothing);
            AddArbiterBodyLopunnySkinSkin();
            HookEndpointManager.Remove(awake, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        /// <summary>
        /// Message carries the label of the skin field being set; InnerException holds the original
        /// error.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }

        private static void AddArbiterBodyLopunnySkinSkin()
        {
            const string characterPrefabName = "ArbiterBody";
            const string skinName = "LopunnySkin";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(characterPrefabName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{characterPrefabName}\" doesn't exist");
                    return;
                }
                if (!bodyPrefab.TryGetComponent<ModelLocator>(out var modelLocator))
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterPrefabName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject model = modelLocator.modelTransform?.gameObject;
                ModelSkinController modelSkinController = null;
                // One check covers both a missing model and a model without a ModelSkinController.
                if (!(model && model.TryGetComponent<ModelSkinController>(out modelSkinController)))
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterPrefabName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Includes inactive children; renderers[0] is used below, and an empty array makes
                // those fields throw as FieldException.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\LopunnyArbiter\Icons\LopunnySkinIcon.png"));
                skin.name = skinName;
                skin.nameToken = "WELREVAN_SKIN_LOPUNNYSKIN_NAME";
                skin.rootObject = model;

                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                // FirstOrDefault leaves unlockableDef null when no unlockable has the cachedName
                // "Lopunny".
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Lopunny"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());




                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[] {
                new CharacterModel.RendererInfo
                {
                    // Same bundle path whose shader ReplaceShaders swapped for HGStandard.
                    defaultMaterial = assetBundle.LoadAsset<Material>("Assets/anarbitter/arbiter.mat"),
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                    ignoreOverlays = false,
                    renderer = renderers[0]
                }
            });




                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[] {
                new SkinDef.MeshReplacement
                {
                    mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\LopunnyArbiter\Meshes\arbiter.mesh"),
                    renderer = renderers[0]
                }
            });






                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Resize builds a new array one longer and copies the old skins, so the new skin
                // lands at the old length; with 3 skins it goes to index 3.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;

                // The catalog entry must point at the resized array or the catalog would not list
                // the new skin.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
            }
            catch (FieldException e)
            {
                // FieldException is caught before the general handler, so failures from a labelled
                // field report which field failed.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterPrefabName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                // Catches errors outside TryCatchThrow, such as from the resize or the catalog
                // write.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterPrefabName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Runs the action and rethrows any exception as a FieldException labelled with message,
        /// which aborts the remaining fields; a null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }
    }
}
