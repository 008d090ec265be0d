/*
 * Keeps one shared, lazily created instance that loads a product's ".exe.config" file from the
 * directory of the installer's assembly path, overwrites user-setting values chosen by product and
 * setting name, and writes the document back to the same path. Context must be set before Load,
 * and Load must run before SetOption or Save, because Load fills both Path and Xml.
 */
using System.Configuration.Install;
using System.Linq;
using System.Xml;


namespace ConfigCustomActions
{
  class AppConfig
  {
    /// <summary>
    /// The product fills {0} and the setting name fills {1}, so the query reaches the value element
    /// of one named setting.
    /// </summary>
    private const string UserOptionPath =
        "/configuration/userSettings/NormeTiaCorp.Connect.{0}.Properties.Settings/setting[@name='{1}']/value";

    private static AppConfig _Instance;

    private AppConfig() { }

    private string Path { get; set; }

    public XmlDocument Xml { get; set; }

    public static AppConfig Instance
    {
      get
      {
        if (_Instance == null)
        {
          _Instance = new AppConfig();
        }
        return _Instance;
      }
    }

    public InstallContext Context { get; set; }

    public void Load(string product)
    {
      // Read the config file from the default application for a base
      var assembly_path = Context.Parameters["assemblypath"];
      var root_dir = System.IO.Path.GetDirectoryName(assembly_path);
      Path = string.Format("{0}\\NormeTia Connect {1}.exe.config", root_dir, product);
      Xml = new XmlDocument();
      Xml.Load(Path);
    }

    public void Save()
    {
      Xml.Save(Path);
    }

    public void SetOption(string product, string optName, string optVal)
    {
      var node = Xml.SelectSingleNode(string.Format(UserOptionPath, product, optName));
      node.InnerText = optVal;
    }

  }
}
