/*
 * Runs as an installer step. Before installing, it reads the update option and product from
 * installer parameters. When IsAvaya holds, it builds a softphone list from the non-empty
 * parameters, replaces that list with registry values when any exist, and falls back to four
 * defaults when it is still empty. Install then writes the option and the next scheduled check
 * date into the product's config file, and for IsAvaya also stores the option and softphones in
 * the registry and config. Instance fields carry this state from OnBeforeInstall to Install, so
 * OnBeforeInstall must run first. Uninstall deletes the product's registry key tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using NormeTiaCorp.Utils;

namespace ConfigCustomActions
{
  [RunInstaller(true)]
  public class ConfigCustomActions : Installer
  {
    /// <summary>
    /// Parsed from the "update" parameter and later cast to UpdateCheckOptions; a stored registry
    /// UpdateOption value overrides it.
    /// </summary>
    private short update_option;

    private bool IsAvaya { get { return product_name == "Avaya"; } }

    private string product_name = string.Empty;
    private List<string> AvayaSoftphones = new List<string>();
    private List<string> AvayaSoftphonesDefault = new List<string>{ "onexcomm", "onexagent", "avayacomm", "lynccomm" };

    public ConfigCustomActions()
    {
    }

    protected override void OnBeforeInstall(IDictionary savedState)
    {
      base.OnBeforeInstall(savedState);

      // int.Parse throws when the parameter is absent or not numeric, and the cast to short
      // narrows without a range check.
      this.update_option = (short)int.Parse(this.Context.Parameters["update"]);
      this.product_name = this.Context.Parameters["product"];

      if (IsAvaya)
      {
        var onexcomm = this.Context.Parameters["onexcomm"];
        var onexagent = this.Context.Parameters["onexagent"];
        var avayacomm = this.Context.Parameters["avayacomm"];
        var lynccomm = this.Context.Parameters["lynccomm"];

        // A parameter missing from Context.Parameters yields null rather than string.Empty, so it
        // also adds the name.
        if (onexcomm != string.Empty)
        {
          AvayaSoftphones.Add("onexcomm");
        }
        if (onexagent != string.Empty)
        {
          AvayaSoftphones.Add("onexagent");
        }
        if (avayacomm != string.Empty)
        {
          AvayaSoftphones.Add("avayacomm");
        }
        if (lynccomm != string.Empty)
        {
          AvayaSoftphones.Add("lynccomm");
        }

        // if there are requirements saved in the registry use these settings instead.
        RegistryKey avayaKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\NORMETIA Corporation\\NormeTia Connect Avaya");

        if (avayaKey != null)
        {
          var updateCheckVal = avayaKey.GetValue("UpdateOption");

          if (updateCheckVal != null)
          {
            this.update_option = (short)int.Parse(updateCheckVal.ToString());
          }

          var softphoneSubKey = avayaKey.OpenSubKey("Softphones");
          if (softphoneSubKey != null)
          {
            var valueList = softphoneSubKey.GetValueNames().ToList();
            // Only a Softphones key that has values replaces the list, and the value names
            // themselves are the softphones: values onexcomm and lynccomm give exactly those two
            // entries.
            if (valueList.Any())
            {
              AvayaSoftphones.Clear();
              AvayaSoftphones.AddRange(valueList);
            }
          }
        }

        // After this block the list always has at least one entry when IsAvaya holds.
        if (!AvayaSoftphones.Any())
        {
          // Assign default Softphones
          AvayaSoftphones.AddRange(AvayaSoftphonesDefault);
        }

      }
    }

    public override void Install(IDictionary stateSaver)
    {
      base.Install(stateSaver);

      // Stops the install before any config or registry write.
      if (IsAvaya && AvayaSoftphones.Count == 0)
      {
        throw new InstallException("The installation is cancelled due to no feature for support has been chosen. You need to restart the installer to try again.");
      }
      
      SetUpdateOptionToAppConfig();

      if (IsAvaya)
      {
        // Storing the option in the registry lets a later install read it back in OnBeforeInstall
        // and prefer it over the parameter.
        SetUpdateOptionToRegistry();
        SetAvayaSoftphones();
      }

    }

    public override void Uninstall(IDictionary savedState)
    {
      base.Uninstall(savedState);
      this.CleanUpRegistry();
    }

    private void SetUpdateOptionToRegistry()
    {
      Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\NORMETIA Corporation\\NormeTia Connect Avaya",
                          "UpdateOption", this.update_option.ToString());
    }

    private void SetUpdateOptionToAppConfig()
    {
      // NextUpdateCheckDate is written only when a date is returned; otherwise the file keeps its
      // existing value.
      var nextDate = VersionChecker.Instance.GetNextScheduledDate((UpdateCheckOptions)this.update_option);

      // The shared instance needs this installer's context to find the assembly path before Load.
      AppConfig.Instance.Context = this.Context;
      AppConfig.Instance.Load(this.product_name);
      AppConfig.Instance.SetOption(this.product_name, "UpdateCheckOption", this.update_option.ToString());
      if (nextDate != null)
      {
        AppConfig.Instance.SetOption(this.product_name, "NextUpdateCheckDate", nextDate.Value.ToString());
      }
      AppConfig.Instance.Save();
    }

    private void SetAvayaSoftphones()
    {

      AppConfig.Instance.Context = this.Context;
      // Reloads the file saved by SetUpdateOptionToAppConfig so that both edits are kept.
      AppConfig.Instance.Load(this.product_name);

      var node = AppConfig.Instance.Xml.SelectSingleNode("/configuration/userSettings/NormeTiaCorp.Connect.Avaya.Properties.Settings/setting[@name='SoftphoneList']/value/ArrayOfString");
      // Clears the existing children so the list is rebuilt instead of appended to.
      node.RemoveAll();
      AvayaSoftphones.ForEach(s =>
        {
          // Each softphone becomes a string child and a registry value name with empty data, the
          // form OnBeforeInstall reads back.
          var element_node = AppConfig.Instance.Xml.CreateNode("element", "string", "");
          element_node.InnerText = s;
          node.AppendChild(element_node);
          Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\NORMETIA Corporation\\NormeTia Connect Avaya\\Softphones",
             s, string.Empty);
        });

      AppConfig.Instance.Save();

    }

    private void CleanUpRegistry()
    {
      try
      {
        // Opened writable because DeleteSubKeyTree needs write access on the parent key.
        var software_key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\NORMETIA Corporation", true);
        if (software_key != null)
        {
          var normetia_key = software_key.OpenSubKey(@"NormeTia Connect Avaya");
          if (normetia_key != null)
          {
            software_key.DeleteSubKeyTree("NormeTia Connect Avaya");
          }
          software_key.Close();
        }
      }
      catch (Exception) { }
    }
  }
}
