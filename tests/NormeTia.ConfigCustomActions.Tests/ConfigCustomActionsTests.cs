/*
 * Runs the installer custom action end to end through the example host's Program.Main, then reads
 * back the product config file and the machine registry key. Each test starts with a fresh temp
 * directory holding copies of both product configs and with the product's registry key deleted.
 * The config under test is read from the directory named in the assembly path.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using NormeTiaCorp.Utils;
using Xunit;

namespace NormeTia.ConfigCustomActions.Tests
{
  public class ConfigCustomActionsTests
  {
    private const string AvayaKey = @"SOFTWARE\NORMETIA Corporation\NormeTia Connect Avaya";

    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public ConfigCustomActionsTests()
    {
      Directory.CreateDirectory(this.dir);
      var config = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NormeTia Connect Avaya.exe.config"));
      File.WriteAllText(Path.Combine(this.dir, "NormeTia Connect Avaya.exe.config"), config);
      // The second config is the first with the product name replaced, so both start from the same
      // settings.
      File.WriteAllText(Path.Combine(this.dir, "NormeTia Connect Cisco.exe.config"), config.Replace("Avaya", "Cisco"));
      // Passing false means no exception is thrown when the key is absent, as it is on a first
      // run.
      Registry.LocalMachine.DeleteSubKeyTree(AvayaKey, false);
    }

    private XmlDocument Install(string product, params string[] args)
    {
      // The host splits each argument at its first '=' only, so "/onexagent=" arrives as an empty
      // value.
      Program.Main(args.Concat(new[] { "/product=" + product, "/assemblypath=" + Path.Combine(this.dir, "NormeTia.ConfigCustomActions.dll") }).ToArray());
      var xml = new XmlDocument();
      xml.Load(Path.Combine(this.dir, "NormeTia Connect " + product + ".exe.config"));
      return xml;
    }

    private static string Setting(XmlDocument xml, string name)
    {
      // If the setting is absent, SelectSingleNode returns null and InnerText throws, which fails
      // the test.
      return xml.SelectSingleNode("//setting[@name='" + name + "']/value").InnerText;
    }

    private static string[] Softphones(XmlDocument xml)
    {
      return xml.SelectNodes("//ArrayOfString/string").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
    }

    [Fact]
    public void AvayaInstallWritesChosenSoftphonesAndUpdateOption()
    {
      // Option 2 is Weekly by enum order (0 Never, 1 Daily, 2 Weekly, 3 Monthly), hence the
      // seven-day date. Only the flags set to 1 are expected.
      var xml = this.Install("Avaya", "/update=2", "/onexcomm=1", "/onexagent=", "/avayacomm=", "/lynccomm=1");

      Assert.Equal("2", Setting(xml, "UpdateCheckOption"));
      // The date is compared as the current culture's ToString text.
      Assert.Equal(DateTime.Today.AddDays(7).ToString(), Setting(xml, "NextUpdateCheckDate"));
      Assert.Equal(new[] { "onexcomm", "lynccomm" }, Softphones(xml));
      var key = Registry.LocalMachine.OpenSubKey(AvayaKey);
      Assert.Equal("2", key.GetValue("UpdateOption"));
      // Registry value names come back in no guaranteed order, so they are sorted first.
      Assert.Equal(new[] { "lynccomm", "onexcomm" }, key.OpenSubKey("Softphones").GetValueNames().OrderBy(n => n));
    }

    [Fact]
    public void AvayaInstallKeepsSettingsSavedInRegistry()
    {
      // Values already in the registry win over the arguments: stored option 3 (Monthly) beats
      // /update=1, and the stored softphone replaces the chosen ones.
      Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + AvayaKey, "UpdateOption", "3");
      Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + AvayaKey + @"\Softphones", "onexagent", string.Empty);

      var xml = this.Install("Avaya", "/update=1", "/onexcomm=1", "/onexagent=", "/avayacomm=1", "/lynccomm=");

      Assert.Equal("3", Setting(xml, "UpdateCheckOption"));
      Assert.Equal(DateTime.Today.AddMonths(1).ToString(), Setting(xml, "NextUpdateCheckDate"));
      Assert.Equal(new[] { "onexagent" }, Softphones(xml));
      Assert.Equal("3", Registry.LocalMachine.OpenSubKey(AvayaKey).GetValue("UpdateOption"));
    }

    [Fact]
    public void AvayaInstallWithNoSoftphoneChosenTakesTheDefaults()
    {
      // With every flag empty, all four softphones are expected, in this order.
      var xml = this.Install("Avaya", "/update=1", "/onexcomm=", "/onexagent=", "/avayacomm=", "/lynccomm=");

      Assert.Equal(new[] { "onexcomm", "onexagent", "avayacomm", "lynccomm" }, Softphones(xml));
    }

    [Fact]
    public void OtherProductInstallWritesOnlyItsOwnConfig()
    {
      // Option 0 (Never) gives an empty date, no softphones are written, and no registry key is
      // created.
      var xml = this.Install("Cisco", "/update=0");

      Assert.Equal("0", Setting(xml, "UpdateCheckOption"));
      Assert.Equal(string.Empty, Setting(xml, "NextUpdateCheckDate"));
      Assert.Empty(Softphones(xml));
      Assert.Null(Registry.LocalMachine.OpenSubKey(AvayaKey));
    }

    [Fact]
    public void UninstallRemovesTheAvayaKey()
    {
      this.Install("Avaya", "/update=1", "/onexcomm=1", "/onexagent=", "/avayacomm=", "/lynccomm=");

      // Uninstall is given no other parameters.
      Program.Main(new[] { "/u" });

      Assert.Null(Registry.LocalMachine.OpenSubKey(AvayaKey));
    }

    [Fact]
    public void NextScheduledDateFollowsTheUpdateOption()
    {
      var checker = VersionChecker.Instance;

      Assert.Null(checker.GetNextScheduledDate(UpdateCheckOptions.Never));
      Assert.Equal(DateTime.Today.AddDays(1), checker.GetNextScheduledDate(UpdateCheckOptions.Daily));
      Assert.Equal(DateTime.Today.AddDays(7), checker.GetNextScheduledDate(UpdateCheckOptions.Weekly));
      Assert.Equal(DateTime.Today.AddMonths(1), checker.GetNextScheduledDate(UpdateCheckOptions.Monthly));
    }
  }
}
