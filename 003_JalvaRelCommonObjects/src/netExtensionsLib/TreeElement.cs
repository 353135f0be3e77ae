namespace netExtensionsLib
{
    /// <summary>
    /// Base of objects shown as nodes of a tree (cable lines and their segments).
    /// </summary>
    public abstract class TreeElement
    {
    }
}
