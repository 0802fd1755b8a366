/*
 * Loads an asset bundle embedded in the plugin assembly, points three of its materials at the
 * game's HGStandard shader, and adds two skins to the HuntressBody model once the body catalog is
 * available. Both skin builders read the static assetBundle field, so Start has to load it before
 * ReplaceShaders runs and before the catalog callback fires. While the skins are being built,
 * SkinDef.Awake is hooked to a no-op, so the SkinDef instances created there skip their own Awake.
 * A hook on Language.LoadStrings supplies the display names for the skins' name tokens. Each field
 * assignment goes through TryCatchThrow, so a failure is logged with the label of the field that
 * broke.
 */
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using Logger = BepInEx.Logging.Logger;
using BepInEx.Logging;

namespace GoodraMod_Shiny
{
    /// <summary>
    /// BepInEx reads this attribute to register the class as a plugin under the constants below.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class GoodraMod_ShinyPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this GUID, so it must not clash with any other loaded
        /// plugin.
        /// </summary>
        private const string PluginGUID = "com.Jalretro.GoodraMod_Shiny";
        private const string PluginName = "GoodraMod_Shiny";
        private const string PluginVersion = "1.0.0";

        /// <summary>
        /// Null until Start loads it; every material, mesh and icon lookup below goes through this
        /// one bundle.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// Set at the start of Start; InstanceLogger evaluates to null until then because of the
        /// null-conditional access.
        /// </summary>
        internal static GoodraMod_ShinyPlugin Instance { get; private set; }
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Order matters here: Instance comes first so the logger is usable, and the bundle is
        /// loaded before ReplaceShaders and the catalog callback read assetBundle.
        /// </summary>
        private void Start()
        {
            Instance = this;

            // The bundle is stored as a manifest resource under this name; the using block
            // disposes the stream once LoadFromStream returns.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GoodraMod_Shiny.doegiegoodramod_shiny"))
            {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // Skin creation waits until BodyCatalog is available, because the builders need
            // FindBodyPrefab, FindBodyIndex and BodyCatalog.skins.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // MonoMod detour: LanguageLoadStrings replaces Language.LoadStrings and receives the
            // original method as its orig parameter.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));
            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            // The three material paths are the same ones the skin builders later pass to LoadAsset
            // as defaultMaterial, and all three share one HGStandard shader.
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Resources/Goodra Normal.mat", "Assets/Resources/New Material 1.mat", "Assets/Resources/Goodra Shiny.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks Start until Addressables has finished loading the shader,
            // so it is ready before any material is changed.
            var replacementShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            for (int i = 0; i < materialPaths.Length; i++)
            {
                // Each path must exist in the bundle; if it does not, LoadAsset returns null and
                // the shader assignment on the next line throws.
                var invalidSkinMaterial = assetBundle.LoadAsset<Material>(materialPaths[i]);
                invalidSkinMaterial.shader = replacementShader;
                // The list keeps a reference to every material whose shader was replaced.
                materialsWithRoRShader.Add(invalidSkinMaterial);
            }
        }

        /// <summary>
        /// Runs orig first so the language's own strings are loaded, then adds the two skin tokens;
        /// every Language instance gets the same text.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

            // This token matches the nameToken set in AddHuntressBodyGoodraSkin; the next one
            // matches the shiny skin.
            self.SetStringByToken("JALRETRO_SKIN_GOODRA_NAME", "Goodra");
            self.SetStringByToken("JALRETRO_SKIN_GOODRA_SHINY_NAME", "Goodra Shiny");
        }

        /// <summary>
        /// Raised only by TryCatchThrow: the message holds the field label and the inner exception
        /// holds the real error, so the builders' first catch can report which field failed.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Never calls orig, so while this hook is attached the whole body of SkinDef.Awake is
        /// skipped.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }

        /// <summary>
        /// Hook, build both skins, then unhook: only the SkinDefs created between Add and Remove
        /// run the no-op in place of Awake.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // disable the base skin apply process because it breaks the model
            // going to hook for this is required as it applies as the skindef is loading
            var awake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            // ScriptableObject.CreateInstance calls Awake, so the hook has to be in place before
            // the builders below create their SkinDef.
            HookEndpointManager.Add(awake, new Action<Action<SkinDef>, SkinDef>(Nothing));

            // Each builder appends one entry to the skins array. For example, if Huntress has 3
            // skins, Goodra becomes index 3 and Goodra Shiny index 4, and both use the untouched
            // skins[0] as their base.
            AddHuntressBodyGoodraSkin();
            AddHuntressBodyGoodraShinySkin();

            // enable that sick base skin apply process again
            HookEndpointManager.Remove(awake, new Action<Action<SkinDef>, SkinDef>(Nothing));
        }

        /// <summary>
        /// Follows body prefab, ModelLocator, model and ModelSkinController, and returns with a
        /// warning at the first missing link; it then builds the SkinDef, appends it and publishes
        /// the new array to BodyCatalog. All exceptions are logged here and never leave the method.
        /// </summary>
        private static void AddHuntressBodyGoodraSkin()
        {
            const string bodyName = "HuntressBody";
            const string skinName = "Goodra";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                // Unity's bool conversion treats a destroyed object as false as well as null.
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }

                // modelTransform is dereferenced without a check; if it is null, the exception
                // lands in the general catch below.
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;

                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                // includeInactive is true so disabled renderers are counted, which keeps the fixed
                // indexes 1, 10 and 11 in place; fewer than 12 renderers throws inside
                // TryCatchThrow and is reported under "Renderer Infos" or "Mesh Replacements".
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                // CreateInstance runs the hooked, empty Awake here.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // A missing sprite only makes LoadAsset return null, which throws nothing;
                // TryCatchThrow reacts only to exceptions.
                TryCatchThrow("Icon", () => skin.icon = GoodraMod_ShinyPlugin.assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\GoodraMod_Shiny\\Icons\\GoodraIcon.png"));
                skin.name = skinName;
                skin.nameToken = "JALRETRO_SKIN_GOODRA_NAME";
                skin.rootObject = model;
                // Throws, and is reported under "Base Skins", if the controller has no skins at
                // all.
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
                // FirstOrDefault yields null when no unlockable has this cachedName, so
                // unlockableDef is left null.
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Goodra"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                // Renderer 10 gets the body material and renderer 1 gets the second material;
                // other renderers keep what the base skin gives them.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = GoodraMod_ShinyPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/Goodra Normal.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[10]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = GoodraMod_ShinyPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/New Material 1.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[1]
                    },
                });
                // Renderer 10 and renderer 1 get bundle meshes, while renderer 11 is given a null
                // mesh.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement()
                    {
                        mesh = GoodraMod_ShinyPlugin.assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\GoodraMod_Shiny\\Meshes\\Body new.mesh"),
                        renderer = renderers[10]
                    },
                    new SkinDef.MeshReplacement()
                    {
                        mesh = null,
                        renderer = renderers[11]
                    },
                    new SkinDef.MeshReplacement()
                    {
                        mesh = GoodraMod_ShinyPlugin.assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\GoodraMod_Shiny\\Meshes\\Bow.mesh"),
                        renderer = renderers[1]
                    }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Array.Resize copies the skins into a new array and repoints
                // skinController.skins, so the catalog entry still refers to the old array until
                // the assignment below.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Replaces this body's catalog entry with the enlarged array, so the catalog and
                // the controller refer to the same skins again.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException e)
            {
                // Field failures log the label from TryCatchThrow, then the wrapped original
                // exception.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                // Covers failures outside TryCatchThrow, such as a null modelTransform or the
                // array steps.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Mirrors AddHuntressBodyGoodraSkin and differs only in name, token, icon, unlockable name
        /// and body material. It runs second, so its new entry lands after Goodra's.
        /// </summary>
        private static void AddHuntressBodyGoodraShinySkin()
        {
            const string bodyName = "HuntressBody";
            const string skinName = "Goodra Shiny";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();

                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;

                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // Icon path, token and unlockable name must match the entries used by the bundle
                // and by LanguageLoadStrings.
                TryCatchThrow("Icon", () => skin.icon = GoodraMod_ShinyPlugin.assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\GoodraMod_Shiny\\Icons\\Goodra ShinyIcon.png"));
                skin.name = skinName;
                skin.nameToken = "JALRETRO_SKIN_GOODRA_SHINY_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Goodra Shiny"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        // Only the body material differs from the normal skin; renderer 1 keeps
                        // the shared second material.
                        defaultMaterial = GoodraMod_ShinyPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/Goodra Shiny.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[10]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = GoodraMod_ShinyPlugin.assetBundle.LoadAsset<Material>("Assets/Resources/New Material 1.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[1]
                    },
                });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement()
                    {
                        // Uses the same meshes and renderer indexes as the normal skin, so any
                        // change to the renderer order affects both skins.
                        mesh = GoodraMod_ShinyPlugin.assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\GoodraMod_Shiny\\Meshes\\Body new.mesh"),
                        renderer = renderers[10]
                    },
                    new SkinDef.MeshReplacement()
                    {
                        mesh = null,
                        renderer = renderers[11]
                    },
                    new SkinDef.MeshReplacement()
                    {
                        mesh = GoodraMod_ShinyPlugin.assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\GoodraMod_Shiny\\Meshes\\Bow.mesh"),
                        renderer = renderers[1]
                    }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // This resizes the array that already holds the Goodra skin, so both added skins
                // are kept.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Runs the action and rethrows any exception as a FieldException labelled with message; a
        /// null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                // The label becomes the text logged after "Field causing issue:" in the builders.
                throw new FieldException(message, e);
            }
        }

        /// <summary>
        /// Filled by LoadMaterialsWithReplacedShader; it holds the bundle materials that now use
        /// the HGStandard shader.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
    }
}
