/*
 * Supplies the game's content manager with a pack holding the single scene definition from
 * Plugin.Definition. Register hands a new provider to the given delegate. The static-load step
 * fills the private pack, and the generate step copies it into the output pack. Finalization only
 * reports completion.
 */
using R2API;
using RoR2;
using RoR2.ContentManagement;
using System.Collections;
using UnityEngine;

namespace MW2Highrise
{
    internal sealed class StageContent : IContentPackProvider
    {
        private readonly ContentPack pack = new ContentPack();

        public string identifier => "local.mw2highrise.content";

        internal static void Register(ContentManager.AddContentPackProviderDelegate add) =>
            add(new StageContent());

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            pack.sceneDefs.Add(new[] { Plugin.Definition });
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Copying into args.output is what makes the scene definition visible to the content
            // manager; the private pack is only a staging area.
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
