using System;

namespace CALLAREL.Extensions
{
    /// <summary>
    /// Lets a method hand back a deferred query while the caller decides when the resource behind
    /// it (set into ObjectToDispose by the method) is disposed: at the end of the caller's using.
    /// </summary>
    public class DeferredDisposable : IDisposable
    {
        public IDisposable ObjectToDispose { get; set; }

        public void Dispose()
        {
            ObjectToDispose?.Dispose();
            ObjectToDispose = null;
        }
    }
}
