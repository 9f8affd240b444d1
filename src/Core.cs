/*
 * Loads an embedded asset bundle when the plugin starts and gives two of its materials the game's
 * standard shader, fetched through Addressables. It hooks language loading so two skin name tokens
 * resolve to display strings. Once the body catalog is available, it builds two SkinDef objects
 * for the same body from bundle assets and appends each one to that body's ModelSkinController and
 * to BodyCatalog.skins. Each field assignment runs through TryCatchThrow, so a failure is logged
 * with that field's label and only that skin is skipped.
 */
using BepInEx;
using BepInEx.Logging;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace ZeldaSkin
{
    /// <summary>
    /// BepInEx identifies the plugin by this GUID, so changing it makes loaders and dependent
    /// plugins treat it as a different plugin.
    /// </summary>
    [BepInPlugin("com.IXROVO.ZeldaSkin", "ZeldaSkin", "1.0.0")]
    public class ZeldaSkinPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Holds every material whose shader LoadMaterialsWithReplacedShader replaced; entries are
        /// only ever appended.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Set once in Start from the embedded resource, then read by shader replacement and both
        /// skin builders for materials, meshes and icons.
        /// </summary>
        private static AssetBundle assetBundle;

        internal static ZeldaSkinPlugin Instance { get; private set; }
        /// <summary>
        /// Is null until Start assigns Instance, so a log call made through it before then would
        /// throw NullReferenceException.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// The bundle is loaded before the catalog callback is registered, so the skin builders can
        /// read from it whenever that callback fires.
        /// </summary>
        private void Start()
        {
            Instance = this;
            // The resource name must match the embedded resource exactly; on a mismatch
            // GetManifestResourceStream returns null and no bundle is loaded.
            using (var manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZeldaSkin.atcastzeldaskin"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }
            // Defers skin creation until the body catalog is ready, because the builders need
            // FindBodyPrefab, FindBodyIndex and BodyCatalog.skins to be populated.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Installs a detour on Language.LoadStrings; the cast fixes the hook shape as
            // (original delegate, instance), and this hook is never removed.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);
            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            // Both paths are the materials that the two skin builders later assign as default
            // materials for their main renderer.
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Resources/BodyTOTK.mat", "Assets/Resources/Body.mat");
        }

        /// <summary>
        /// Each named bundle material gets the given shader and is recorded. A path missing from
        /// the bundle makes LoadAsset return null, so the shader assignment then throws.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load finishes, so the shader exists
            // before any material is touched.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }
        /// <summary>
        /// The original runs first so the normal strings load, and the two tokens are set
        /// afterwards so these values win. The tokens must match the nameToken values set in the
        /// skin builders.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("IXROVO_SKIN_NEW_SKIN_DEFINITION_1_NAME", "Zelda (TOTK)");
            self.SetStringByToken("IXROVO_SKIN_NEW_SKIN_DEFINITION_NAME", "Zelda (Zonai)");
        }

        /// <summary>
        /// While both builders run, SkinDef.Awake is replaced by a no-op so that
        /// ScriptableObject.CreateInstance&lt;SkinDef&gt;, which calls Awake, does not run it on a
        /// SkinDef whose fields are still empty. Remove receives a delegate for the same local
        /// function, which matches the one added and restores Awake for SkinDefs created later.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // GetMethod returns null if no non-public instance Awake is declared with these flags.
            MethodInfo skinDefAwakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            HookEndpointManager.Add(skinDefAwakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
            // Each builder catches exceptions from its own try block, so a failed first skin does
            // not stop the second one from being attempted.
            AddRailgunnerBodyNewSkinDefinition1Skin();
            AddRailgunnerBodyNewSkinDefinitionSkin();
            HookEndpointManager.Remove(skinDefAwakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);

            void Nothing(Action<SkinDef> orig, SkinDef self) { }
        }

		/// <summary>
		/// Resolves body prefab, ModelLocator and ModelSkinController in turn and returns with a
		/// warning at the first one missing. It then fills a new SkinDef and appends it to the
		/// controller's skin list.
		/// </summary>
		private static void AddRailgunnerBodyNewSkinDefinition1Skin()
		{
			string bodyName = "RailgunnerBody";
			string skinName = "New Skin Definition 1";
            try
            {
                GameObject body = BodyCatalog.FindBodyPrefab(bodyName);
                if (!body)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }
                ModelLocator modelLocator = body.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject modelLocatorModelTransformGameObject = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = modelLocatorModelTransformGameObject ? modelLocatorModelTransformGameObject.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }
                // Passing true includes inactive children. The numeric indices below depend on the
                // order of this array, so any change to the model hierarchy shifts which object
                // each index reaches; an index past the end throws inside TryCatchThrow and is
                // reported under that field's label.
                Renderer[] renderers = modelLocatorModelTransformGameObject.GetComponentsInChildren<Renderer>(true);
                // Created while the Awake no-op hook is active, so Awake does not run here.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                // AssetBundle.LoadAsset returns null rather than throwing when the path is absent,
                // so a missing icon leaves icon null without a FieldException.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(
@"Assets\SkinMods\ZeldaSkin\Icons\New Skin Definition 1Icon.png"
				));
                skin.name = skinName;
                skin.nameToken = "IXROVO_SKIN_NEW_SKIN_DEFINITION_1_NAME";
				skin.rootObject = modelLocatorModelTransformGameObject;
                // Reads slot 1 of the controller's current skins, so fewer than two existing skins
                // raises IndexOutOfRangeException, reported as "Base Skins".
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
				{
					skinController.skins[1] // Default
                });
                // FirstOrDefault yields null when no unlockable has this cachedName, so no
                // exception is raised here in that case.
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Zelda (TOTK)"));
				// Each listed object is set inactive while this skin is applied.
				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
				{
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[14].gameObject,
						shouldActivate = false
					}, // TopCloak
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[9].gameObject,
						shouldActivate = false
					}, // CritAlliance23pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[11].gameObject,
						shouldActivate = false
					}, // CritAlliance31pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[12].gameObject,
						shouldActivate = false
					}, // CritAlliance34pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[13].gameObject,
						shouldActivate = false
					}, // CritAlliance37pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[14].gameObject,
						shouldActivate = false
					}, // CritAlliance51pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[15].gameObject,
						shouldActivate = false
					}, // CritAlliance54pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[16].gameObject,
						shouldActivate = false
					}, // CritAlliance77pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[17].gameObject,
						shouldActivate = false
					}, // CritNordbear23p
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[18].gameObject,
						shouldActivate = false
					}, // CritNordbear31p
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[19].gameObject,
						shouldActivate = false
					}, // CritNordbear34p
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[20].gameObject,
						shouldActivate = false
					}, // CritNordbear37p
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[21].gameObject,
						shouldActivate = false
					}, // CritNordbear51p
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[10].gameObject,
						shouldActivate = false
					} // Cylinder
                });
                // Only renderer index 2 gets a material, and it is the bundle material that
                // ReplaceShaders gave the game shader.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
				{
					new CharacterModel.RendererInfo
					{
						defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/BodyTOTK.mat"), // RailgunnerMain (Instance)
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[2]
					}
				});
                // Only renderer index 2 receives a bundle mesh; the entries for indices 0, 1 and 3
                // carry a null mesh.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
				{
					new SkinDef.MeshReplacement
					{
						mesh = null, // Default FolderMesh
						renderer = renderers[0]
					}, // FolderMesh
					new SkinDef.MeshReplacement
					{
						mesh = null, // Default GunMeshHigh
						renderer = renderers[1]
					}, // GunMeshHigh
					new SkinDef.MeshReplacement
					{
						mesh = null, // Default ShorestarMesh
						renderer = renderers[3]
					}, // Shorestar
					new SkinDef.MeshReplacement
					{
						mesh = assetBundle.LoadAsset<Mesh>(
@"Assets\SkinMods\ZeldaSkin\Meshes\ZeldaTOTK.mesh"
						),
						renderer = renderers[2] // RailgunnerMain (Instance)
					}
				});
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>()); // No default minion skin replacement
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>()); // No default projectile ghost replacement
                // Array.Resize swaps in a new, longer array, and the new skin takes its last slot,
                // so its skin index equals the old length: with 2 existing skins it lands at index
                // 2, and the second builder then appends at index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                // The catalog entry is reassigned because Resize produced a new array that any
                // reference held before the resize does not see; this keeps the catalog and the
                // controller on the same array.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)] = skinController.skins;
            }
            catch (FieldException ex)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(ex);
            }
		}

        /// <summary>
        /// Follows the same steps as the other builder with its own icon, token, unlockable name,
        /// material, mesh and activation indices. Its base skin is slot 1, which the earlier append
        /// at the end of the array does not move.
        /// </summary>
        private static void AddRailgunnerBodyNewSkinDefinitionSkin()
		{
			string bodyName = "RailgunnerBody";
			string skinName = "New Skin Definition";
            try
            {
                GameObject body = BodyCatalog.FindBodyPrefab(bodyName);
                if (!body)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyName + "\" doesn't exist");
                    return;
                }
                ModelLocator modelLocator = body.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject modelLocatorModelTransformGameObject = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = modelLocatorModelTransformGameObject ? modelLocatorModelTransformGameObject.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }
                Renderer[] renderers = modelLocatorModelTransformGameObject.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(
@"Assets\SkinMods\ZeldaSkin\Icons\New Skin DefinitionIcon.png"
				));
                skin.name = skinName;
                skin.nameToken = "IXROVO_SKIN_NEW_SKIN_DEFINITION_NAME";
				skin.rootObject = modelLocatorModelTransformGameObject;
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
				{
					skinController.skins[1] // Default
                });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Zelda (Zonai)"));
				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[]
				{
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[9].gameObject,
						shouldActivate = false
					}, // CritAlliance23pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[10].gameObject,
						shouldActivate = false
					}, // CritAlliance31pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[11].gameObject,
						shouldActivate = false
					}, // CritAlliance34pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[12].gameObject,
						shouldActivate = false
					}, // CritAlliance37pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[13].gameObject,
						shouldActivate = false
					}, // CritAlliance51pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[14].gameObject,
						shouldActivate = false
					}, // CritAlliance54pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[15].gameObject,
						shouldActivate = false
					}, // CritAlliance77pAlt
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[16].gameObject,
						shouldActivate = false
					}, // CritNordbear23p
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[17].gameObject,
						shouldActivate = false
					}, // CritNordbear31p
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[18].gameObject,
						shouldActivate = false
					}, // CritNordbear34p
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[19].gameObject,
						shouldActivate = false
					}, // CritNordbear37p
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[20].gameObject,
						shouldActivate = false
					}, // CritNordbear51p
					new SkinDef.GameObjectActivation
					{
						gameObject = renderers[21].gameObject,
						shouldActivate = false
					} // Cylinder
                });
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
				{
					new CharacterModel.RendererInfo
					{
						defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Body.mat"), // RailgunnerMain (Instance)
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[2]
					}
				});
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
				{
					new SkinDef.MeshReplacement
					{
						mesh = null, // Default FolderMesh
						renderer = renderers[0]
					}, // FolderMesh
					new SkinDef.MeshReplacement
					{
						mesh = null, // Default GunMeshHigh
						renderer = renderers[1]
					}, // GunMeshHigh
					new SkinDef.MeshReplacement
					{
						mesh = null, // Default ShorestarMesh
						renderer = renderers[3]
					}, // Shorestar
					new SkinDef.MeshReplacement
					{
						mesh = assetBundle.LoadAsset<Mesh>(
@"Assets\SkinMods\ZeldaSkin\Meshes\Body.mesh"
						),
						renderer = renderers[2] // RailgunnerMain (Instance)
					}
				});
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>()); // No default minion skin replacement
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>()); // No default projectile ghost replacement
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)] = skinController.skins;
            }
            catch (FieldException ex)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + ex.Message);
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(ex);
            }
		}

		/// <summary>
		/// Runs the action and rethrows any exception as a FieldException whose message is the
		/// given field label; a null action does nothing.
		/// </summary>
		private static void TryCatchThrow(string message, Action action)
		{
			try
			{
				action?.Invoke();
			}
			catch (Exception ex)
			{
				throw new FieldException(message, ex);
			}
		}

		/// <summary>
		/// Exists only so the builders can tell a labelled field failure apart from other
		/// exceptions in their catch blocks.
		/// </summary>
		private class FieldException : Exception
		{
			public FieldException(string message, Exception innerException) : base(message, innerException) { }
		}
    }
}
