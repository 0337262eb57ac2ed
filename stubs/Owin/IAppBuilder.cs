// Stand-in for Owin.dll 1.0 (the OWIN startup interface), which is not served here: the one type
// it holds, as Microsoft.Owin's AppBuilder implements it and SignalR.Core calls it.
using System;
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(object middleware, params object[] args);

        object Build(Type returnType);

        IAppBuilder New();
    }
}
