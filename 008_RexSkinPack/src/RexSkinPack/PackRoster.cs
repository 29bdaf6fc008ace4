using UnityEngine;

namespace RexSkinPack {
    /// <summary>
    /// The pack's members. Prickly Customer is the older standalone's skin, under the same id so
    /// the pack refuses to stack on it.
    /// </summary>
    public static class PackRoster {
        public static readonly SkinSpec[] Skins = {
            new SkinSpec {
                Tier = 1, Id = "skinEclipseRexPricklyCustomer", Name = "Prickly Customer",
                Solver = CactusRigConfig.Build, RendererToAuthor = CactusRigConfig.RendererToAuthor,
                Top = new Color32(111, 147, 86, 255), Bottom = new Color32(184, 116, 75, 255)
            }
        };
    }
}
