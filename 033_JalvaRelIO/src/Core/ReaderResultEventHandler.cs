/*
 * Signature of the ICustomReader Result event; e.Result holds the reader's output.
 */
namespace JalvaRel.IO.Core
{
    public delegate void ReaderResultEventHandler(object sender, ReaderResultEventArgs e);
}
