// The start: plays the game and the loader, then prints the skins of each body named on the command line.
using System;
using System.Linq;
using RoR2;
using UnityEngine;

// With no arguments, only HuntressBody is made. Each name becomes a body whose model holds one
// default skin and 12 renderers.
var bodyNames = args.Length > 0 ? args : new[] { "HuntressBody" };
var bodies = bodyNames.Select(Game.MakeBody).ToArray();
var language = Game.Start(bodies);

foreach (var body in bodies)
{
    Console.WriteLine($"{body.name}:");
    // The body's position in the array given to Start is its catalog index. The entry is read
    // after Start, so it includes skins the plug-in added.
    foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
    {
        // A token without a loaded string prints as the token itself.
        Console.WriteLine($"  {language.GetString(skin.nameToken)} (skin \"{skin.name}\")");
        Console.WriteLine($"    icon: {Name(skin.icon)}");
        Console.WriteLine($"    base skin: {Name(skin.baseSkins?.FirstOrDefault())}");
        Console.WriteLine($"    unlockable: {skin.unlockableDef?.cachedName ?? "none"}");
        foreach (var info in skin.rendererInfos ?? Array.Empty<CharacterModel.RendererInfo>())
        {
            Console.WriteLine($"    {info.renderer.gameObject.name}: material {Name(info.defaultMaterial)}, shader {Name(info.defaultMaterial?.shader)}");
        }
        foreach (var replacement in skin.meshReplacements ?? Array.Empty<SkinDef.MeshReplacement>())
        {
            Console.WriteLine($"    {replacement.renderer.gameObject.name}: mesh {Name(replacement.mesh)}");
        }
    }
}

// A null asset prints as none.
static string Name(UnityEngine.Object asset) => asset ? asset.name : "none";
