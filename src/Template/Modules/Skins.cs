using RoR2;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules
{
    internal static class Skins
    {
        /// <summary>
        /// The renderer infos are copied, so later changes to the model's own array leave the skin
        /// as it was made.
        /// </summary>
        internal static SkinDef CreateSkinDef(string skinNameToken, Sprite skinIcon, CharacterModel.RendererInfo[] rendererInfos, GameObject root, string skinName)
        {
            SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = skinName;
            skinDef.nameToken = skinNameToken;
            skinDef.icon = skinIcon;
            skinDef.rootObject = root;
            skinDef.rendererInfos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
            return skinDef;
        }
    }
}
