namespace JalvaRel.Data.DiLin
{
    /// <summary>
    /// Base of the DiLin reflectogram window's view model.
    /// </summary>
    public abstract class DiLinWindowViewModelBase : BaseViewModel
    {
    }
}
