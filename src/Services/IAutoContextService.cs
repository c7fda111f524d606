/*
 * Enriches an optional rewrite source context using the target window handle; the result may be
 * null.
 */
using Quavimex.Models;

namespace Quavimex.Services;

public interface IAutoContextService
{
    Task<RewriteSourceContext?> EnrichAsync(RewriteSourceContext? sourceContext, IntPtr targetWindow);
}
