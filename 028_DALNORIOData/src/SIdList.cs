/*
 * A serializable wrapper around a list of string Ids.
 */
namespace DALNORIO.Data
{
    public class SIdList
    {
        public System.Collections.Generic.List<string> Items { get; set; } = new System.Collections.Generic.List<string>();
    }
}
