using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>
/// A product package for the tests and README's example, standing in for a weldaVo product's
/// installer: it does what the product's installer does on Windows, so that the next check finds the
/// product. Its command line names the product as public properties do:
///   TYPE=sxs|wixexe|exe|isexe NAME=product-id VERSION=version [UPGRADECODE={guid}] [EXITCODE=n]
/// sxs and wixexe keep a copy of the package in /weldaVo/NAME and write the product's Uninstall key;
/// exe and isexe install the product's MSI (a stand-in .msi) with msiexec. Every type writes
/// HKLM\Software\weldaVo\NAME "Version", which a prerequisite's installed_reg_key_name can name. The kept
/// copy answers /uninstall, /cleanup and /repair [EXITCODE=n]. Each run is recorded, with its
/// arguments, in /weldaVo/NAME/setup.log; EXITCODE=n makes a run fail with n. (An isexe package
/// gets its properties inside one quoted /v argument: there, values have no spaces.)
/// </summary>
internal static class Setup
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    private static int Main(string[] args)
    {
        var line = string.Join(" ", args);
        string Property(string name) => Regex.Match(line, @"(?:^|\s)" + name + @"=(.*?)(?=\s+\w+=|\s+/|$)").Groups[1].Value;

        var self = typeof(Setup).Assembly.Location;
        var mode = args.FirstOrDefault(a => a == "/uninstall" || a == "/cleanup" || a == "/repair");
        var name = mode == null ? Property("NAME") : Path.GetFileName(Path.GetDirectoryName(self));
        var folder = Path.Combine("/weldaVo", name);
        Directory.CreateDirectory(folder);
        File.AppendAllText(Path.Combine(folder, "setup.log"), line + "\n");

        if (int.TryParse(Property("EXITCODE"), out var exitCode) || mode == "/cleanup" || mode == "/repair")
            return exitCode;
        if (mode == "/uninstall")
        {
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + name, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\weldaVo\" + name, false);
            return 0;
        }

        var type = Property("TYPE");
        var version = Property("VERSION");
        if (type == "sxs" || type == "wixexe")
        {
            var kept = Path.Combine(folder, "setup.exe");
            File.Copy(self, kept, true);
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + name))
            {
                key.SetValue("DisplayName", name);
                key.SetValue("DisplayVersion", version);
                if (type == "sxs")
                {
                    key.SetValue("SxsInstalled", 1);
                    key.SetValue("UninstallString", $"\"{kept}\" /uninstall");
                    key.SetValue("CleanupString", $"\"{kept}\" /cleanup");
                    key.SetValue("SxsRepairString", $"\"{kept}\" /repair");
                }
                else
                {
                    key.SetValue("Installed", 1);
                    key.SetValue("BundleCachePath", kept);
                }
            }
        }
        else
        {
            var msi = Path.Combine(folder, name + ".msi");
            File.WriteAllText(msi, $"[Product]\nProductCode={{{Guid.NewGuid()}}}\nUpgradeCode={Property("UPGRADECODE")}\n" +
                $"InstalledProductName={name}\nVersionString={version}\nPublisher=weldaVo LLC\nInstallLocation=\n");
            using (var msiexec = Process.Start("msiexec.exe", $"/i \"{msi}\" /qn"))
            {
                msiexec.WaitForExit();
                if (msiexec.ExitCode != 0)
                    return msiexec.ExitCode;
            }
        }

        using (var key = Registry.LocalMachine.CreateSubKey(@"Software\weldaVo\" + name))
            key.SetValue("Version", version);
        return 0;
    }
}
