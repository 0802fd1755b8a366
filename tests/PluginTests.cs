/*
 * Runs the plug-in through Game.Start and checks what it leaves behind: the body catalog, the
 * language strings, the bundle materials' shaders and the console log. Each test makes new bodies,
 * and Start hands them to a new catalog. The catalog, the addressables and ContentManager are
 * static and are shared between tests. The constructor sends console output to a writer for each
 * test, so the messages the plug-in logs during that test's Start can be counted.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// Goes through the plug-in as the example joins it; the tests share the game's static state, and
// xunit runs the tests of one class one at a time.
public class PluginTests
{
    /// <summary>
    /// A new writer is made for each test instance, so a count taken from it covers only this
    /// test's Start.
    /// </summary>
    private readonly StringWriter log = new StringWriter();

    public PluginTests() => Console.SetOut(log);

    [Fact]
    public void StartGivesTheBundleMaterialsTheGameShader()
    {
        Game.Start(Game.MakeBody("HuntressBody"));

        var shader = Addressables.LoadAssetAsync<Shader>(Game.ShaderKey).WaitForCompletion();
        // Skip(1) drops the default skin, which has no renderer infos. The two Goodra skins'
        // renderer infos hold two materials each, and one of them, New Material 1, is shared.
        // Distinct therefore leaves three materials.
        var materials = BodyCatalog.skins[0].Skip(1).SelectMany(skin => skin.rendererInfos).Select(info => info.defaultMaterial).Distinct().ToArray();
        Assert.Equal(3, materials.Length);
        Assert.All(materials, material => Assert.Same(shader, material.shader));
    }

    [Fact]
    public void SkinNamesAreSetOnTopOfTheGameStringsEachLoad()
    {
        var language = Game.Start(Game.MakeBody("HuntressBody"));
        // Loading a second time must keep the skin names, so they are set again after every load
        // rather than once.
        language.LoadStrings();

        Assert.Equal("Default", language.GetString("DEFAULT_SKIN"));
        Assert.Equal("Goodra", language.GetString("JALRETRO_SKIN_GOODRA_NAME"));
        Assert.Equal("Goodra Shiny", language.GetString("JALRETRO_SKIN_GOODRA_SHINY_NAME"));
    }

    [Fact]
    public void GoodraSkinsEndTheHuntressSkins()
    {
        var unlockable = new UnlockableDef { cachedName = "Goodra" };
        ContentManager.unlockableDefs = new[] { unlockable };
        var body = Game.MakeBody("HuntressBody");
        // Commando comes first, so the Huntress body's catalog index is 1.
        Game.Start(Game.MakeBody("CommandoBody"), body);

        var controller = body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>();
        var renderers = controller.gameObject.GetComponentsInChildren<Renderer>(true);
        // The catalog entry and the controller's skins are one array, so skins the plug-in adds
        // show up in both.
        Assert.Same(controller.skins, BodyCatalog.skins[1]);
        Assert.Equal(new[] { "Default", "Goodra", "Goodra Shiny" }, controller.skins.Select(skin => skin.name));
        Check(controller.skins[1], "JALRETRO_SKIN_GOODRA_NAME", "GoodraIcon.png", unlockable, "Goodra Normal.mat");
        Check(controller.skins[2], "JALRETRO_SKIN_GOODRA_SHINY_NAME", "Goodra ShinyIcon.png", null, "Goodra Shiny.mat");

        void Check(SkinDef skin, string token, string icon, UnlockableDef unlockableDef, string material)
        {
            Assert.Equal(token, skin.nameToken);
            Assert.EndsWith(icon, skin.icon.name);
            Assert.Same(controller.gameObject, skin.rootObject);
            Assert.Equal(new[] { controller.skins[0] }, skin.baseSkins);
            Assert.Same(unlockableDef, skin.unlockableDef);
            // renderers lists the model's 12 children in the order they were added. The skins take
            // renderers 10 and 1 for materials, and 10, 11 and 1 for meshes.
            Assert.Equal(new[] { renderers[10], renderers[1] }, skin.rendererInfos.Select(info => info.renderer));
            Assert.Equal(new[] { "Assets/Resources/" + material, "Assets/Resources/New Material 1.mat" }, skin.rendererInfos.Select(info => info.defaultMaterial.name));
            Assert.Equal(new[] { renderers[10], renderers[11], renderers[1] }, skin.meshReplacements.Select(replacement => replacement.renderer));
            // The middle replacement has no mesh and yields null. Mesh names are split on
            // backslashes, so only the file name is compared.
            Assert.Equal(new[] { "Body new.mesh", null, "Bow.mesh" }, skin.meshReplacements.Select(replacement => replacement.mesh?.name.Split('\\').Last()));
        }
    }

    [Fact]
    public void SkinDefAwakeIsOffOnlyWhileTheSkinsAreMade()
    {
        Game.Start(Game.MakeBody("HuntressBody"));

        // One default skin and the two Goodra skins.
        Assert.Equal(3, BodyCatalog.skins[0].Length);
        // Awake is back: on a SkinDef whose fields are not set yet it fails.
        Assert.ThrowsAny<Exception>(() => ScriptableObject.CreateInstance<SkinDef>());
    }

    // A HuntressBody whose model has no renderers, and a skin controller with these skins unless null.
    private static GameObject Huntress(SkinDef[] skins)
    {
        // No renderers are added here, unlike Game.MakeBody, and the model gets a skin controller
        // only when skins is not null.
        var model = new GameObject("model");
        if (skins != null)
        {
            model.AddComponent<ModelSkinController>().skins = skins;
        }
        var body = new GameObject("HuntressBody");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        return body;
    }

    /// <summary>
    /// Each case pairs a piece of a logged message with a body that the plug-in can't skin. The
    /// cases run from no HuntressBody at all, through a missing component or model, to a skin list
    /// with no default skin or a default skin without renderer infos.
    /// </summary>
    public static TheoryData<string, Func<GameObject>> Failures => new TheoryData<string, Func<GameObject>>
    {
        { "skin because \"HuntressBody\" doesn't exist", () => Game.MakeBody("CommandoBody") },
        { "skin to \"HuntressBody\" because it doesn't have \"ModelLocator\" component", () => new GameObject("HuntressBody") },
        { "[Error:GoodraMod_Shiny] System.NullReferenceException", () => new GameObject("HuntressBody").AddComponent<ModelLocator>().gameObject },
        { "skin to \"HuntressBody\" because it doesn't have \"ModelSkinController\" component", () => Huntress(null) },
        { "Field causing issue: Base Skins", () => Huntress(Array.Empty<SkinDef>()) },
        { "Field causing issue: Renderer Infos", () => Huntress(new[] { new SkinDef { name = "Default" } }) },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void FailuresAreReportedAndAddNoSkin(string warning, Func<GameObject> makeBody)
    {
        // Only this case's body is in the catalog, so nothing from an earlier test can satisfy the
        // checks.
        Game.Start(makeBody());

        // Each of the two skins reports it.
        Assert.Equal(3, log.ToString().Split(warning).Length);
        // Neither Goodra skin may reach any catalog entry once a skin has failed.
        Assert.DoesNotContain(BodyCatalog.skins.SelectMany(skins => skins), skin => skin.name.StartsWith("Goodra"));
    }
}
