namespace JalvaRel.Data.Standard.IRT
{
    /// <summary>
    /// Base of the thermogram window's view model.
    /// </summary>
    public abstract class IRTWindowViewModelBase : BaseViewModel
    {
    }
}
