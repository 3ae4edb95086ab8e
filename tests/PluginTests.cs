using Example;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace LopunnyArbiter.Tests
{
    // The stand-ins hold static state, so all tests stay in one class, which runs one at a time.
    public class PluginTests
    {
        // Catalogs the bodies, then starts the plugin as BepInEx does, and gives what it logged.
        private static string StartPlugin(params GameObject[] bodies)
        {
            StringWriter log = new StringWriter();
            // The stub logger writes to the console, so this captures warnings and errors; output
            // stays redirected after the call returns.
            Console.SetOut(log);
            BodyCatalog.SetBodyPrefabs(bodies);
            // The plugin's logger takes its source name from the BepInPlugin attribute, which is
            // why the expected lines read "Warning:LopunnyArbiter".
            new GameObject("BepInEx_Manager").AddComponent<LopunnyArbiterPlugin>();
            return log.ToString();
        }

        [Fact]
        public void SkinIsAppendedToTheControllerAndTheCatalog()
        {
            // Cleared because a run of this test later stores a Lopunny unlockable in the shared
            // array; with none, the new skin's unlockableDef must be null.
            ContentManager.unlockableDefs = Array.Empty<UnlockableDef>();
            StartPlugin(new GameObject("CommandoBody"), Program.ArbiterBody());

            SkinDef[] skins = BodyCatalog.skins[1];
            // Commando sits at body index 0, so Arbiter is index 1, and the added skin follows the
            // default one at index 1.
            SkinDef skin = skins[1];
            CharacterModel.RendererInfo info = Assert.Single(skin.rendererInfos);
            skin.rootObject.TryGetComponent(out ModelSkinController controller);
            // Same instance: arrays cannot grow, so going from one skin to two means a single new
            // array was stored in both the controller and the catalog.
            Assert.Same(controller.skins, skins);
            Assert.Equal(("skinArbiterDefault", 2, "LopunnySkin", "WELREVAN_SKIN_LOPUNNYSKIN_NAME", "LopunnySkinIcon", null), (skins[0].name, skins.Length, skin.name, skin.nameToken, skin.icon.name, skin.unlockableDef));
            // Material and mesh names come from the stub's asset names, which are the file names
            // without extension, so both read "arbiter"; the renderer is the ArbiterMesh child
            // under the model.
            Assert.Equal(("arbiter", "HGStandard", ShadowCastingMode.Off, "ArbiterMesh", "arbiter", info.renderer), (info.defaultMaterial.name, info.defaultMaterial.shader.name, info.defaultShadowCastingMode, info.renderer.gameObject.name, skin.meshReplacements[0].mesh.name, skin.meshReplacements[0].renderer));
            Assert.All(new Array[] { skin.baseSkins, skin.gameObjectActivations, skin.minionSkinReplacements, skin.projectileGhostReplacements }, Assert.Empty);

            UnlockableDef lopunny = ScriptableObject.CreateInstance<UnlockableDef>();
            lopunny.cachedName = "Lopunny";
            ContentManager.unlockableDefs = new UnlockableDef[] { ScriptableObject.CreateInstance<UnlockableDef>(), lopunny };
            // With only Arbiter catalogued it moves to index 0, and the unlockable is matched by
            // its cachedName, not by its position, since a nameless one comes first.
            StartPlugin(Program.ArbiterBody());
            Assert.Same(lopunny, BodyCatalog.skins[0][1].unlockableDef);
        }

        [Fact]
        public void NameReadsLopunnyAfterEachLoadStrings()
        {
            StartPlugin(Program.ArbiterBody());
            Language language = new Language(new Dictionary<string, string> { { "WELREVAN_SKIN_LOPUNNYSKIN_NAME", "Arbiter" } });
            // Runs twice because LoadStrings rebuilds the table from the file strings, which map
            // the token to "Arbiter"; reading Lopunny both times shows the value is applied again
            // after every load.
            for (int load = 0; load < 2; load++)
            {
                language.LoadStrings();
                Assert.Equal("Lopunny", language.GetLocalizedStringByToken("WELREVAN_SKIN_LOPUNNYSKIN_NAME"));
            }
        }

        [Fact]
        public void AwakeIsHeldOffOnlyWhileTheSkinIsBuilt()
        {
            List<SkinDef> awoken = new List<SkinDef>();
            // The hook records every SkinDef whose Awake runs and then calls orig, so normal
            // behaviour continues.
            HookEndpointManager.Add(typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance), (Action<Action<SkinDef>, SkinDef>)((orig, self) => { awoken.Add(self); orig(self); }));
            StartPlugin(Program.ArbiterBody());

            Assert.DoesNotContain(BodyCatalog.skins[0][1], awoken);
            // A SkinDef created afterwards is recorded, so the hook works and only the plugin's
            // own skin escaped it.
            Assert.Contains(ScriptableObject.CreateInstance<SkinDef>(), awoken);
        }

        [Fact]
        public void EachFailureLogsItsWarningAndAddsNoSkin()
        {
            AssertNoSkin(new GameObject("CommandoBody"), "[Warning:LopunnyArbiter] Failed to add \"LopunnySkin\" skin because \"ArbiterBody\" doesn't exist");
            AssertNoSkin(new GameObject("ArbiterBody"), "doesn't have \"ModelLocator\" component");
            GameObject body = new GameObject("ArbiterBody");
            ModelLocator modelLocator = body.AddComponent<ModelLocator>();
            // A ModelLocator with no modelTransform and a model without a ModelSkinController
            // produce the same warning.
            AssertNoSkin(body, "doesn't have \"ModelSkinController\" component");
            modelLocator.modelTransform = new GameObject("mdlArbiter").transform;
            AssertNoSkin(body, "doesn't have \"ModelSkinController\" component");
            modelLocator.modelTransform.gameObject.AddComponent<ModelSkinController>().skins = Array.Empty<SkinDef>();
            // The model has a controller but no renderer anywhere beneath it, and the expected log
            // names the Renderer Infos field along with an IndexOutOfRangeException.
            AssertNoSkin(body, "Field causing issue: Renderer Infos", "[Error:LopunnyArbiter] System.IndexOutOfRangeException");
        }

        private static void AssertNoSkin(GameObject body, params string[] logLines)
        {
            string log = StartPlugin(body);
            Assert.All(logLines, line => Assert.Contains(line, log));
            // Each failing case catalogs just one body, so index 0 is that body, and its skin list
            // must stay empty.
            Assert.Empty(BodyCatalog.skins[0]);
        }
    }
}
