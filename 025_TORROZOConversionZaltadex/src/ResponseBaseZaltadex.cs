namespace TORROZO.Conversion.Zaltadex
{
    /// <summary>
    /// Base of the web platform's JSON replies.
    /// </summary>
    public class ResponseBaseZaltadex
    {
    }
}
