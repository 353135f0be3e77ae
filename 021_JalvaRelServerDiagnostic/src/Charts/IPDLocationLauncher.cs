/*
 * Contract whose single Show method takes a PDLocationLauncherContext and returns nothing.
 */
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Data.ViewModels;
using JalvaRel.PdExpert;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public interface IPDLocationLauncher
    {
        void Show(PDLocationLauncherContext context);
    }
}
