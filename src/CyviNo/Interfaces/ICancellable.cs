/*
 * Gives an object a settable token that callers use to cancel its work.
 */
using System.Threading;

namespace CyviNo.Interfaces
{
    public interface ICancellable
    {
        CancellationToken CancellationToken { get; set; }
    }
}
