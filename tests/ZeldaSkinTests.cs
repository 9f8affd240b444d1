using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

// One class, so that the tests, which share the stand-ins' static state, do not run in parallel.
public class ZeldaSkinTests
{
    private readonly StringWriter log = new StringWriter();

    public ZeldaSkinTests()
    {
        Console.SetOut(log);
        // Default clears the available flag and queued callbacks, so a previous test's
        // MakeAvailable cannot make later registrations run at once.
        BodyCatalog.availability = default;
        ContentManager.unlockableDefs = Array.Empty<UnlockableDef>();
    }

    private static GameObject Railgunner(Transform modelTransform)
    {
        GameObject body = new GameObject("RailgunnerBody");
        body.AddComponent<ModelLocator>().modelTransform = modelTransform;
        return body;
    }

    private static SkinDef[] Skins(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;

    [Fact]
    public void StartGivesTheBundleMaterialsTheGameShader()
    {
        GameObject railgunner = Host.BuildRailgunner();
        Host.Run(railgunner);
        SkinDef[] skins = Skins(railgunner);
        Assert.Equal("Assets/Resources/BodyTOTK.mat", skins[2].rendererInfos[0].defaultMaterial.name);
        Assert.Equal("Assets/Resources/Body.mat", skins[3].rendererInfos[0].defaultMaterial.name);
        Assert.All(skins.Skip(2), skin => Assert.Same(Host.hgStandard, skin.rendererInfos[0].defaultMaterial.shader));
    }

    [Fact]
    public void LoadedLanguageNamesTheSkins()
    {
        Language english = Host.Run(Host.BuildRailgunner());
        // A missing token comes back as the token itself, so these pass only if the strings are
        // present after LoadStrings, which clears the table.
        Assert.Equal("Zelda (TOTK)", english.GetLocalizedStringByToken("IXROVO_SKIN_NEW_SKIN_DEFINITION_1_NAME"));
        Assert.Equal("Zelda (Zonai)", english.GetLocalizedStringByToken("IXROVO_SKIN_NEW_SKIN_DEFINITION_NAME"));
    }

    [Fact]
    public void SkinsAreBuiltAndAppended()
    {
        UnlockableDef zonai = new UnlockableDef { cachedName = "Zelda (Zonai)" };
        ContentManager.unlockableDefs = new[] { new UnlockableDef { cachedName = "Other" }, zonai };
        GameObject railgunner = Host.BuildRailgunner();
        GameObject model = railgunner.GetComponent<ModelLocator>().modelTransform.gameObject;
        // Taken before Run: the children's Renderers in part order, so index 2 is RailgunnerMain.
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        SkinDef[] gameSkins = Skins(railgunner);
        Host.Run(railgunner);

        SkinDef[] skins = Skins(railgunner);
        // After Run the controller and the catalog hold the same four-element array, the two game
        // skins kept in front.
        Assert.Same(skins, BodyCatalog.skins[0]);
        Assert.Equal(4, skins.Length);
        Assert.Equal(gameSkins, skins.Take(2));
        (string name, string token, string icon, string mesh, UnlockableDef unlockable, int hidden)[] expected =
        {
            ("New Skin Definition 1", "IXROVO_SKIN_NEW_SKIN_DEFINITION_1_NAME", "New Skin Definition 1Icon.png", "ZeldaTOTK.mesh", null, 14),
            ("New Skin Definition", "IXROVO_SKIN_NEW_SKIN_DEFINITION_NAME", "New Skin DefinitionIcon.png", "Body.mesh", zonai, 13)
        };
        foreach (var (skin, want) in skins.Skip(2).Zip(expected))
        {
            Assert.Equal(want.name, skin.name);
            Assert.Equal(want.token, skin.nameToken);
            Assert.Same(model, skin.rootObject);
            Assert.Equal(new[] { gameSkins[1] }, skin.baseSkins);
            Assert.Equal(@"Assets\SkinMods\ZeldaSkin\Icons\" + want.icon, skin.icon.name);
            Assert.Same(want.unlockable, skin.unlockableDef);
            // The two skins carry 14 and 13 activations, every one set to deactivate.
            Assert.Equal(want.hidden, skin.gameObjectActivations.Length);
            Assert.All(skin.gameObjectActivations, activation => Assert.False(activation.shouldActivate));
            Assert.Equal(renderers[2], Assert.Single(skin.rendererInfos).renderer);
            Assert.Equal(new[] { renderers[0], renderers[1], renderers[3], renderers[2] }, skin.meshReplacements.Select(replacement => replacement.renderer));
            Assert.Equal(@"Assets\SkinMods\ZeldaSkin\Meshes\" + want.mesh, skin.meshReplacements[3].mesh.name);
            Assert.Empty(skin.minionSkinReplacements);
            Assert.Empty(skin.projectileGhostReplacements);
        }
    }

    [Fact]
    public void MissingBodyIsReportedForEachSkin()
    {
        Host.Run(new GameObject("CommandoBody"));
        // Split with RemoveEmptyEntries drops the empty piece after the final newline, so exactly
        // these two warnings must be all the output.
        Assert.Equal(new[]
        {
            "[Warning:ZeldaSkin] Failed to add \"New Skin Definition 1\" skin because \"RailgunnerBody\" doesn't exist",
            "[Warning:ZeldaSkin] Failed to add \"New Skin Definition\" skin because \"RailgunnerBody\" doesn't exist"
        }, log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void BrokenModelsAreReported()
    {
        Host.Run(Railgunner(new GameObject("mdlRailGunner").transform));
        Assert.Contains("skin to \"RailgunnerBody\" because it doesn't have \"ModelSkinController\" component", log.ToString());

        // The constructor runs once per test, so the second run needs the log and availability
        // reset by hand.
        log.GetStringBuilder().Clear();
        BodyCatalog.availability = default;
        // A null model transform: the expected output has the warning immediately followed by a
        // logged NullReferenceException.
        Host.Run(Railgunner(null));
        Assert.Contains("[Warning:ZeldaSkin] Failed to add \"New Skin Definition\" skin to \"RailgunnerBody\"" + Environment.NewLine +
            "[Error  :ZeldaSkin] System.NullReferenceException", log.ToString());
    }

    [Fact]
    public void FailingFieldIsNamedAndNoSkinAdded()
    {
        GameObject model = new GameObject("mdlRailGunner");
        // Made with new, so no Awake runs and every array field stays null.
        SkinDef[] gameSkins = { new SkinDef(), new SkinDef() };
        model.AddComponent<ModelSkinController>().skins = gameSkins;
        GameObject body = Railgunner(model.transform);
        Host.Run(body);
        // Splitting on the phrase gives one more piece than it occurs, so this demands exactly two
        // mentions.
        Assert.Equal(2, log.ToString().Split("Field causing issue: Game Object Activations").Length - 1);
        Assert.Contains("[Error  :ZeldaSkin] System.IndexOutOfRangeException", log.ToString());
        Assert.Same(gameSkins, Skins(body));
    }

    [Fact]
    public void SkinDefAwakeRunsAgainAfterTheSkinsAreBuilt()
    {
        Host.Run(Host.BuildRailgunner());
        // Both logger prefixes start with '[', so this rules out any warning or error.
        Assert.DoesNotContain("[", log.ToString());
        Exception ex = Assert.Throws<TargetInvocationException>(() => ScriptableObject.CreateInstance<SkinDef>());
        Assert.IsType<NullReferenceException>(ex.InnerException);
    }
}
