// Stands in for InstallUtil or a setup's custom-action runner, which do not run here. It does the
// host's part and no more: creates XmlInstaller, hands it each /key=value argument as a parameter,
// and calls Install, Uninstall (/u) or, for a setup cancelled after the custom action ran,
// Install then Rollback with the same state (/rollback).
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using LaunchUpdater;

namespace InstallHost
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Mono's InstallContext would keep the leading / in keys and lowercase the values, so
            // the arguments are copied in here instead.
            var installer = new XmlInstaller { Context = new InstallContext(null, new[] { "LogtoConsole=true" }) };
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                if (arg.StartsWith("/") && eq > 1)
                    installer.Context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
            }

            var state = new Hashtable();
            if (args.Contains("/u"))
                installer.Uninstall(null);
            else if (args.Contains("/rollback"))
            {
                installer.Install(state);
                installer.Rollback(state);
            }
            else
                installer.Install(state);
        }
    }
}
