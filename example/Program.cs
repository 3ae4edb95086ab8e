/*
 * Builds a bare ArbiterBody the way the host game would, starts the plugin, fills the body
 * catalog, and prints each of the body's skins with its English name. ArbiterBody returns a body
 * whose ModelLocator points at a model carrying a ModelSkinController with one default skin, plus
 * a child object holding a Renderer. Main adds the plugin before the catalog is filled, while the
 * tests fill the catalog first.
 */
using LopunnyArbiter;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Example
{
    // Does the host's part, then prints the skins that the catalog holds for ArbiterBody.
    public static class Program
    {
        public static GameObject ArbiterBody()
        {
            SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skinArbiterDefault";
            defaultSkin.nameToken = "ARBITER_SKIN_DEFAULT_NAME";
            GameObject model = new GameObject("mdlArbiter");
            model.AddComponent<ModelSkinController>().skins = new SkinDef[] { defaultSkin };
            new GameObject("ArbiterMesh").AddComponent<Renderer>().gameObject.transform.SetParent(model.transform);
            GameObject body = new GameObject("ArbiterBody");
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            return body;
        }

        public static void Main()
        {
            GameObject arbiterBody = ArbiterBody();
            new GameObject("BepInEx_Manager").AddComponent<LopunnyArbiterPlugin>();
            BodyCatalog.SetBodyPrefabs(new GameObject[] { new GameObject("CommandoBody"), arbiterBody });
            Language english = new Language(new Dictionary<string, string> { { "ARBITER_SKIN_DEFAULT_NAME", "Default" } });
            // Strings are loaded only after the plugin has started; the tests show that each
            // LoadStrings then gives the LopunnySkin token the name Lopunny, although this table
            // has no entry for it.
            english.LoadStrings();
            foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(arbiterBody)])
            {
                Console.WriteLine($"{skin.name}: {english.GetLocalizedStringByToken(skin.nameToken)}");
                if (skin.name == "LopunnySkin")
                {
                    CharacterModel.RendererInfo info = skin.rendererInfos[0];
                    Console.WriteLine($"  {info.renderer.gameObject.name}: {info.defaultMaterial.name}, {info.defaultMaterial.shader.name}, {skin.meshReplacements[0].mesh.name}");
                }
            }
        }
    }
}
