/*
 * Lets a type expose a read-only string Id, and nothing more.
 */
namespace JalvaRel.Data.Xml
{
    public interface IStringId
    {
        string Id { get; }
    }
}
