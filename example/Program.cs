// The host's part, as Risk of Rain 2 and BepInEx do it, through the stand-ins of stubs/: builds the Railgunner,
// loads the plug-in, makes the body catalog available, loads a language, and prints the Railgunner's skins.
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using ZeldaSkin;

public static class Host
{
    /// <summary>
    /// One shared instance, so the tests can check with Assert.Same that the appended skins'
    /// materials carry this very shader.
    /// </summary>
    public static readonly Shader hgStandard = new Shader { name = "HGStandard" };

    public static void Main()
    {
        GameObject railgunner = BuildRailgunner();
        Language english = Run(railgunner);
        // Body index is the body's position in the array given to SetBodyPrefabs, 0 here; game
        // skins have no rendererInfos, so their material parts print empty.
        foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(railgunner)])
        {
            Material material = skin.rendererInfos?[0].defaultMaterial;
            // The lambda keeps the first replacement whose mesh is non-null by Object's bool
            // conversion; with none, a default struct gives a null mesh.
            Console.WriteLine(skin.name + ": \"" + english.GetLocalizedStringByToken(skin.nameToken) + "\"" +
                ", base skin " + skin.baseSkins?[0].name + ", unlockable " + (skin.unlockableDef?.cachedName ?? "none") +
                ", material " + material?.name + " on " + material?.shader?.name +
                ", mesh " + skin.meshReplacements?.FirstOrDefault(replacement => replacement.mesh).mesh?.name +
                ", hides " + (skin.gameObjectActivations?.Length ?? 0) + " parts");
        }
        try
        {
            ScriptableObject.CreateInstance<SkinDef>();
        }
        catch (Exception ex)
        {
            Console.WriteLine("A new SkinDef runs its Awake again: " + ex.InnerException.GetType().Name);
        }
    }

    // The game's content, the loader adding the plug-in, then the game starting: the catalog made available and English loaded.
    public static Language Run(params GameObject[] bodies)
    {
        // Registered before the plug-in is added, so any Addressables load of this key from then
        // on returns hgStandard.
        Addressables.registered["RoR2/Base/Shaders/HGStandard.shader"] = hgStandard;
        BodyCatalog.SetBodyPrefabs(bodies);
        // AddComponent runs any Awake and Start the plug-in has inside this call, before the
        // catalog is made available.
        new GameObject("BepInEx_Manager").AddComponent<ZeldaSkinPlugin>();
        BodyCatalog.availability.MakeAvailable();
        Language english = new Language("en");
        english.LoadStrings();
        return english;
    }

    public static GameObject BuildRailgunner()
    {
        GameObject model = new GameObject("mdlRailGunner");
        model.AddComponent<ModelSkinController>().skins = new[]
        {
            new SkinDef { name = "skinRailGunnerDefault", nameToken = "RAILGUNNER_SKIN_DEFAULT_NAME" },
            new SkinDef { name = "skinRailGunnerAlt", nameToken = "RAILGUNNER_SKIN_ALT_NAME" }
        };
        // Each part gets a Renderer; this order fixes the indices the tests use: FolderMesh 0,
        // GunMeshHigh 1, RailgunnerMain 2, Shorestar 3.
        string parts = "FolderMesh GunMeshHigh RailgunnerMain Shorestar Backpack Scope Barrel Stock Holster CritAlliance23pAlt CritAlliance31pAlt " +
            "CritAlliance34pAlt CritAlliance37pAlt CritAlliance51pAlt CritAlliance54pAlt CritAlliance77pAlt CritNordbear23p CritNordbear31p " +
            "CritNordbear34p CritNordbear37p CritNordbear51p Cylinder";
        foreach (string part in parts.Split(' '))
        {
            GameObject child = new GameObject(part);
            child.AddComponent<Renderer>();
            child.transform.SetParent(model.transform);
        }
        GameObject body = new GameObject("RailgunnerBody");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        return body;
    }
}
