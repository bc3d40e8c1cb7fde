/*
 * Declares a one-method interface that takes a list of strings and returns a bool.
 */
using System.Collections.Generic;
using System.Windows;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp { bool SignalExternalCommandLineArgs(IList<string> args); }
}
