// Example host: plays the installer's part (Windows Installer or InstallUtil) under Mono.
// Usage: InstallHost [/u] /assemblypath=<install dir>/NormeTia.ConfigCustomActions.dll /name=value ...
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

public class Program
{
  public static void Main(string[] args)
  {
    // Parameters as the installer's CustomActionData hands them on: values kept verbatim.
    var context = new InstallContext();
    // Arguments without '=' (such as /u) are flags, not parameters.
    foreach (var arg in args.Where(a => a.Contains("=")))
    {
      // Splitting at the first '=' only keeps a value that itself holds '=' whole. Leading slashes
      // are dropped from the name.
      var pair = arg.TrimStart('/').Split(new[] { '=' }, 2);
      // A repeated name keeps its last value.
      context.Parameters[pair[0]] = pair[1];
    }

    var installer = new ConfigCustomActions.ConfigCustomActions { Context = context };
    var state = new Hashtable();
    if (args.Contains("/u"))
    {
      installer.Uninstall(state);
    }
    else
    {
      // Mono's Installer.Install does not raise OnBeforeInstall, so the host does, as Mono's installutil does.
      typeof(Installer).GetMethod("OnBeforeInstall", BindingFlags.Instance | BindingFlags.NonPublic)
        .Invoke(installer, new object[] { state });
      installer.Install(state);
    }
  }
}
