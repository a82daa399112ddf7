// Stand-in for InstallerDLL.dll's host, the Remote Touch setup: sets "assemblypath" and raises the install
// (or with /u uninstall) events itself, as Mono's Installer.Install/Uninstall are empty and its installutil gives no Context.
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using InstallerDLL;

class InstallUtil
{
    static int Main(string[] args)
    {
        CustomInstaller installer = new CustomInstaller();
        installer.Context = new InstallContext();
        // Nothing else fills Context here, so the installer's own path is supplied under
        // "assemblypath".
        installer.Context.Parameters["assemblypath"] = typeof(CustomInstaller).Assembly.Location;
        string[] events = args.Length > 0 && args[0] == "/u"
            ? new[] { "OnBeforeUninstall", "OnAfterUninstall" }
            : new[] { "OnBeforeInstall", "OnAfterInstall" };
        try
        {
            foreach (string name in events)
            {
                // The On* hooks are protected on Installer, so they are reached by reflection.
                // Before runs ahead of After, and each gets an empty Hashtable as saved state.
                typeof(Installer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(installer, new object[] { new Hashtable() });
            }
        }
        catch (TargetInvocationException e)
        {
            // Invoke wraps whatever the hook throws, so the inner message is printed and the exit
            // code is 1.
            Console.Error.WriteLine(e.InnerException.Message);
            return 1;
        }
        return 0;
    }
}
