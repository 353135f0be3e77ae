/*
 * Copies three unit strings from the plugin resources into static fields of
 * stTransformerSideParametersM; repeated calls just reassign them.
 */
using JalvaRel.Data.VMD10;

namespace JalvaRel.Plugins.Vmd
{
    public static class TextHelper
    {
        public static void Init()
        {
            stTransformerSideParametersM.C_mkF = Properties.Resources.mkF;
            stTransformerSideParametersM.C_nF = Properties.Resources.nF;
            stTransformerSideParametersM.C_pF = Properties.Resources.pF;
        }
    }
}
