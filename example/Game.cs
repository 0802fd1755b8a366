// Plays the game and the BepInEx loader around the plug-in, as the start and the tests join it.
using System.Collections.Generic;
using GoodraMod_Shiny;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

public static class Game
{
    public const string ShaderKey = "RoR2/Base/Shaders/HGStandard.shader";

    // A body whose model holds a skin controller with one default skin and 12 renderers.
    public static GameObject MakeBody(string name)
    {
        var model = new GameObject(name + "Model");
        model.AddComponent<ModelSkinController>().skins = new[] { new SkinDef { name = "Default", nameToken = "DEFAULT_SKIN" } };
        for (int i = 0; i < 12; i++)
        {
            new GameObject("renderer " + i).AddComponent<Renderer>().transform.SetParent(model.transform);
        }
        var body = new GameObject(name);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        return body;
    }

    // Sets up the game with these bodies, has the loader start the plug-in, then makes the catalog
    // available and loads the strings.
    public static Language Start(params GameObject[] bodies)
    {
        Addressables.Register(ShaderKey, new Shader { name = "HGStandard" });
        BodyCatalog.SetBodyPrefabs(bodies);
        var language = new Language(new Dictionary<string, string> { ["DEFAULT_SKIN"] = "Default" });
        new GameObject("BepInEx_Manager").AddComponent<GoodraMod_ShinyPlugin>();
        BodyCatalog.availability.MakeAvailable();
        language.LoadStrings();
        return language;
    }
}
