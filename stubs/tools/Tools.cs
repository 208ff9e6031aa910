// Stand-in for the Windows tools on Linux (cmd.exe, sc, net, netsh, icacls, auditpol, reg, bcdedit, powershell, wmic, shutdown, taskkill, explorer).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WrpStubs;

namespace WrpTools
{
    // One program, started under each tool's name; state lives in $WRP_STUB_STATE (default ~/.wrp-stubs).
    internal static class Program
    {
        private const StringComparison Nocase = StringComparison.OrdinalIgnoreCase;

        // ACL of a path icacls has not changed yet.
        private static readonly string[] DefaultAcl = { @"NT AUTHORITY\SYSTEM:(I)(F)", @"BUILTIN\Administrators:(I)(F)", @"BUILTIN\Users:(I)(RX)" };

        private static readonly Dictionary<string, string> Trustees = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Everyone"] = "Everyone", ["SYSTEM"] = @"NT AUTHORITY\SYSTEM", ["Administrators"] = @"BUILTIN\Administrators", ["Users"] = @"BUILTIN\Users",
        };

        private static int Main(string[] args)
        {
            try
            {
                return Run(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location), args);
            }
            catch (Exception ex)
            {
                return Fail("ERROR: " + ex.Message, 1);
            }
        }

        private static int Run(string tool, string[] args)
        {
            switch (tool.ToLowerInvariant())
            {
                case "cmd": return Cmd(args);
                case "del": return Del(args);
                case "sc": return Sc(args);
                case "net": return Net(args);
                case "netsh": return Netsh(args);
                case "icacls": return Icacls(args);
                case "auditpol": return Auditpol(args);
                case "reg": return Reg(args);
                case "bcdedit": return Bcdedit(args);
                case "powershell": return Powershell(args);
                case "wmic": return Wmic(args);
                case "shutdown": return Shutdown(args);
                case "taskkill": return Taskkill(args);
                case "explorer": return Explorer(args);
                default: return Fail($"'{tool}' is not recognized as an internal or external command,\noperable program or batch file.", 1);
            }
        }

        // cmd.exe /c <command line>: %VAR% expanded, "2>nul" / ">nul" honoured, the command run in-process.
        private static int Cmd(string[] args)
        {
            // Unlike cmd.exe, only /c is accepted, redirection is recognised only as a whole word
            // ending in >nul, pipes and && are not handled, and the first word is run as one of
            // these tools inside this process instead of starting a program.
            if (args.Length < 2 || !args[0].Equals("/c", Nocase))
                return Fail("cmd stand-in: only /c <command line> is supported", 1);
            var words = new List<string>();
            foreach (string w in args.Skip(1))
            {
                if (w.EndsWith(">nul", Nocase))
                {
                    if (w.StartsWith("2"))
                        Console.SetError(TextWriter.Null);
                    else
                        Console.SetOut(TextWriter.Null);
                }
                else
                {
                    words.Add(Environment.ExpandEnvironmentVariables(w));
                }
            }
            return Run(Path.GetFileNameWithoutExtension(words[0].Split('\\').Last()), words.Skip(1).ToArray());
        }

        private static int Del(string[] args)
        {
            int rc = 0;
            // Unlike del on Windows, no wildcards are expanded, and read-only files are deleted
            // even without /f because their attributes are reset first.
            foreach (string file in args.Where(w => !Regex.IsMatch(w, "^/[a-z]$", RegexOptions.IgnoreCase)))
            {
                if (File.Exists(file))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                else
                {
                    rc = Fail("Could Not Find " + file, 1);
                }
            }
            return rc;
        }

        // sc query|qc|config <service> [start= auto|demand|manual|disabled] [depend= a/b/c]; depend= is kept as a fourth field.
        private static int Sc(string[] args)
        {
            var rows = Load("services.txt", StubState.DefaultServices);
            string[] service = args.Length > 1 ? rows.FirstOrDefault(r => r[0].Equals(args[1], Nocase)) : null;
            if (service == null)
            {
                Console.WriteLine("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.\n");
                return 1;
            }
            // query and qc print only the state or start type, far fewer fields than sc on
            // Windows, and they are read from services.txt rather than the service manager.
            switch (args[0].ToLowerInvariant())
            {
                case "query":
                    Console.WriteLine($"\nSERVICE_NAME: {service[0]}\n        TYPE               : 20  WIN32_SHARE_PROCESS\n" +
                        $"        STATE              : {(service[2] == "RUNNING" ? 4 : 1)}  {service[2]}\n");
                    return 0;
                case "qc":
                    string type = service[1] == "auto" ? "2   AUTO_START" : service[1] == "demand" ? "3   DEMAND_START" : "4   DISABLED";
                    Console.WriteLine($"[SC] QueryServiceConfig SUCCESS\n\nSERVICE_NAME: {service[0]}\n        TYPE               : 20  WIN32_SHARE_PROCESS\n" +
                        $"        START_TYPE         : {type}\n");
                    return 0;
                case "config":
                    string start = Arg(args, "start=")?.ToLowerInvariant(), depend = Arg(args, "depend=");
                    if (start == "manual")
                        start = "demand";
                    if (start == null ? depend == null : start != "auto" && start != "demand" && start != "disabled")
                        return Fail("[SC] ChangeServiceConfig FAILED 87:\n\nThe parameter is incorrect.", 87);
                    rows[rows.IndexOf(service)] = service = new[] { service[0], start ?? service[1], service[2], depend ?? (service.Length > 3 ? service[3] : null) }.Where(f => f != null).ToArray();
                    Save("services.txt", rows);
                    Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                    return 0;
                default:
                    return Fail("sc stand-in: unsupported command " + args[0], 1);
            }
        }

        // net stop <service> [/y] | net start <service> | net user Guest [/active:yes|no]
        private static int Net(string[] args)
        {
            string verb = args.Length > 1 ? args[0].ToLowerInvariant() : "";
            if (verb == "user")
                return NetUser(args);
            if (verb != "start" && verb != "stop")
                return Fail("The syntax of this command is:\n\nNET\n    [ START | STOP | USER ]", 1);
            // /y is ignored and dependent services are neither checked nor stopped, whereas net
            // stop on Windows stops dependents too, asking first unless /y is given.
            var rows = Load("services.txt", StubState.DefaultServices);
            string[] service = rows.FirstOrDefault(r => r[0].Equals(args[1], Nocase));
            bool start = verb == "start";
            if (service == null)
                return Fail("The service name is invalid.\n\nMore help is available by typing NET HELPMSG 2185.", 2);
            if (start && service[1] == "disabled")
                return Fail("System error 1058 has occurred.\n\nThe service cannot be started, either because it is disabled or because it has no enabled devices associated with it.", 2);
            if (service[2] == (start ? "RUNNING" : "STOPPED"))
                return Fail(start ? "The requested service has already been started.\n\nMore help is available by typing NET HELPMSG 2182."
                    : $"The {service[0]} service is not started.\n\nMore help is available by typing NET HELPMSG 3521.", 2);
            service[2] = start ? "RUNNING" : "STOPPED";
            Save("services.txt", rows);
            Console.WriteLine($"The {service[0]} service is {verb}{(start ? "ing" : "ping")}.\nThe {service[0]} service was {verb}{(start ? "ed" : "ped")} successfully.\n");
            return 0;
        }

        // guest.txt: Yes or No.
        private static int NetUser(string[] args)
        {
            if (!args[1].Equals("Guest", Nocase))
                return Fail("The user name could not be found.\n\nMore help is available by typing NET HELPMSG 2221.", 2);
            if (args.Length > 2)
            {
                string active = args[2].ToLowerInvariant();
                if (active != "/active:no" && active != "/active:yes" && active != "/active")
                    return Fail("The syntax of this command is:\n\nNET USER\n[username [password | *] [options]]", 1);
                Save("guest.txt", new[] { new[] { active == "/active:no" ? "No" : "Yes" } });
            }
            else
            {
                Console.WriteLine($"User name                    Guest\nAccount active               {Load("guest.txt", "Yes")[0][0]}\nLocal Group Memberships      *Guests");
            }
            Console.WriteLine("The command completed successfully.\n");
            return 0;
        }

        // netsh advfirewall firewall add|delete|show rule name=<name> [key=value ...]; firewall.txt: one rule a line, its key=value words.
        private static int Netsh(string[] args)
        {
            if (args.Length < 5 || !string.Join(" ", args[0], args[1], args[3]).Equals("advfirewall firewall rule", Nocase) || Arg(args, "name=") == null)
            {
                Console.WriteLine("The following command was not found: " + string.Join(" ", args) + ".");
                return 1;
            }
            var rules = Load("firewall.txt");
            var matches = rules.Where(r => Arg(r, "name=").Equals(Arg(args, "name="), Nocase)).ToList();
            string verb = args[2].ToLowerInvariant();
            if (verb == "add")
            {
                // Any key=value words are stored unchecked, whereas netsh on Windows requires dir=
                // and action= for add rule; no firewall rule is created.
                rules.Add(args.Skip(4).ToArray());
                Save("firewall.txt", rules);
            }
            else if (matches.Count == 0)
            {
                Console.WriteLine("\nNo rules match the specified criteria.\n");
                return 1;
            }
            else if (verb == "delete")
            {
                rules.RemoveAll(matches.Contains);
                Save("firewall.txt", rules);
                Console.WriteLine($"\nDeleted {matches.Count} rule(s).");
            }
            else if (verb == "show")
            {
                foreach (string[] r in matches)
                {
                    Console.WriteLine($"\nRule Name:                            {Arg(r, "name=")}\n{new string('-', 70)}\n" +
                        $"Enabled:                              {Title(Arg(r, "enable=") ?? "yes")}\n" +
                        $"Direction:                            {Title(Arg(r, "dir=") ?? "in")}\n" +
                        $"Protocol:                             {(Arg(r, "protocol=") ?? "any").ToUpperInvariant()}\n" +
                        $"LocalPort:                            {Arg(r, "localport=") ?? "Any"}\n" +
                        $"Action:                               {Title(Arg(r, "action=") ?? "")}");
                }
            }
            else
            {
                return Fail("netsh stand-in: unsupported command " + args[2], 1);
            }
            Console.WriteLine("Ok.\n");
            return 0;
        }

        // icacls <path> [/inheritance:r|e] [/grant[:r] who:(perm) ...] [/deny who:(perm) ...] [/remove who ...]
        // acl.txt: the path (matched regardless of case, as on Windows), then its entries; real file permissions are never changed.
        private static int Icacls(string[] args)
        {
            if (args.Length == 0)
                return Fail("ERROR: Invalid parameter.", 87);
            var rows = Load("acl.txt");
            string[] row = rows.FirstOrDefault(r => r[0].Equals(args[0], Nocase));
            var acl = row == null ? DefaultAcl.ToList() : row.Skip(1).ToList();
            if (args.Length == 1)
            {
                Console.WriteLine(args[0] + " " + string.Join("\n" + new string(' ', args[0].Length + 1), acl) +
                    "\n\nSuccessfully processed 1 files; Failed processing 0 files");
                return 0;
            }
            string option = "";
            foreach (string w in args.Skip(1))
            {
                string[] p = w.Split(new[] { ':' }, 2);
                string who = Trustees.TryGetValue(p[0], out string name) ? name : p[0];
                if (w.StartsWith("/"))
                {
                    option = w.ToLowerInvariant();
                    if (option == "/inheritance:r")
                        acl.RemoveAll(e => e.Contains("(I)"));
                    else if (option == "/inheritance:e")
                        acl.AddRange(DefaultAcl.Except(acl));
                    else if (option != "/grant" && option != "/grant:r" && option != "/deny" && option != "/remove")
                        return Fail("Invalid parameter \"" + w + "\"", 87);
                }
                else if (option == "/remove")
                {
                    acl.RemoveAll(e => e.StartsWith(who + ":", Nocase) && !e.Contains("(I)"));
                }
                else if (option == "/deny" && p.Length == 2 && !acl.Contains(who + ":(DENY)" + p[1]))
                {
                    acl.Add(who + ":(DENY)" + p[1]);
                }
                else if (option.StartsWith("/grant") && p.Length == 2)
                {
                    // Both /grant and /grant:r replace the trustee's explicit allow entries here,
                    // whereas icacls on Windows replaces them only for /grant:r and adds rights
                    // for a plain /grant.
                    acl.RemoveAll(e => e.StartsWith(who + ":", Nocase) && !e.Contains("(I)") && !e.Contains("(DENY)"));
                    acl.Add(who + ":" + p[1]);
                }
            }
            rows.Remove(row);
            rows.Add(new[] { args[0] }.Concat(acl.OrderBy(e => e.Contains("(DENY)") ? 0 : e.Contains("(I)") ? 2 : 1)).ToArray());
            Save("acl.txt", rows);
            Console.WriteLine($"processed file: {args[0]}\nSuccessfully processed 1 files; Failed processing 0 files");
            return 0;
        }

        // auditpol /set /subcategory:{guid} [/success:enable|disable] [/failure:enable|disable]; auditpol.txt: guid, success, failure.
        private static int Auditpol(string[] args)
        {
            string guid = Arg(args, "/subcategory:");
            if (args.Length == 0 || !args[0].Equals("/set", Nocase) || guid == null)
                return Fail("Error 0x00000057 occurred:\nThe parameter is incorrect.", 87);
            var rows = Load("auditpol.txt");
            string[] row = rows.FirstOrDefault(r => r[0].Equals(guid, Nocase));
            if (row == null)
                rows.Add(row = new[] { guid, "disable", "disable" });
            // The value after /success: or /failure: is stored as given, without the enable or
            // disable check auditpol makes on Windows.
            row[1] = Arg(args, "/success:") ?? row[1];
            row[2] = Arg(args, "/failure:") ?? row[2];
            Save("auditpol.txt", rows);
            Console.WriteLine("The command was successfully executed.");
            return 0;
        }

        // reg add <HKLM|HKCU\key> /v name /t REG_DWORD|REG_QWORD|REG_SZ /d data /f, written into Mono's registry store.
        private static int Reg(string[] args)
        {
            if (args.Length < 2 || !args[0].Equals("add", Nocase))
                return Fail("ERROR: Invalid syntax.\nType \"REG /?\" for usage.", 1);
            string root = args[1].Split('\\')[0].ToUpperInvariant();
            RegistryKey hive = root == "HKLM" || root == "HKEY_LOCAL_MACHINE" ? Registry.LocalMachine
                : root == "HKCU" || root == "HKEY_CURRENT_USER" ? Registry.CurrentUser : null;
            if (hive == null)
                return Fail("ERROR: Invalid key name.\nType \"REG ADD /?\" for usage.", 1);
            string data = Arg(args, "/d") ?? "";
            object value;
            RegistryValueKind kind;
            switch ((Arg(args, "/t") ?? "REG_SZ").ToUpperInvariant())
            {
                case "REG_DWORD": value = unchecked((int)Number(data)); kind = RegistryValueKind.DWord; break;
                case "REG_QWORD": value = Number(data); kind = RegistryValueKind.QWord; break;
                case "REG_SZ": value = data; kind = RegistryValueKind.String; break;
                default: return Fail("ERROR: Invalid syntax.\nType \"REG ADD /?\" for usage.", 1);
            }
            using (RegistryKey key = hive.CreateSubKey(args[1].Substring(args[1].IndexOf('\\') + 1)))
            {
                // /f is ignored and an existing value is overwritten without the prompt reg add
                // gives on Windows when /f is missing.
                key.SetValue(Arg(args, "/v") ?? "", value, kind);
            }
            Console.WriteLine("The operation completed successfully.\n");
            return 0;
        }

        // bcdedit /set <option> <value> | /enum; bcd.txt: option, value of the current boot entry.
        private static int Bcdedit(string[] args)
        {
            var rows = Load("bcd.txt", "nx\tOptIn");
            if (args.Length == 3 && args[0].Equals("/set", Nocase))
            {
                rows.RemoveAll(r => r[0].Equals(args[1], Nocase));
                rows.Add(new[] { args[1], args[2] });
                Save("bcd.txt", rows);
                Console.WriteLine("The operation completed successfully.");
                return 0;
            }
            if (args.Length != 1 || !args[0].Equals("/enum", Nocase))
                return Fail("The parameter is incorrect.\nRun \"bcdedit /?\" for command line assistance.", 1);
            Console.WriteLine("\nWindows Boot Loader\n-------------------\nidentifier              {current}\ndescription             Windows 10");
            foreach (string[] r in rows)
                Console.WriteLine(r[0].PadRight(24) + r[1]);
            return 0;
        }

        // powershell [-NoProfile] -Command "Get-ExecutionPolicy" | "Get-CimInstance ... 'ProcessId=N' | Select-Object -ExpandProperty CommandLine"
        private static int Powershell(string[] args)
        {
            int i = Array.FindIndex(args, w => w.Equals("-command", Nocase));
            string script = string.Join(" ", args.Skip(i + 1)).Trim();
            if (i >= 0 && script.Equals("Get-ExecutionPolicy", Nocase))
            {
                // The policy comes from this HKLM value alone, while Get-ExecutionPolicy on
                // Windows also weighs the process, user and group policy scopes.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell"))
                {
                    Console.WriteLine(key?.GetValue("ExecutionPolicy") as string ?? "Restricted");
                }
                return 0;
            }
            var m = Regex.Match(script, @"^Get-CimInstance -ClassName Win32_Process -Filter 'ProcessId=(\d+)' \| Select-Object -ExpandProperty CommandLine$", RegexOptions.IgnoreCase);
            if (i < 0 || !m.Success)
                return Fail("powershell stand-in: unsupported command: " + string.Join(" ", args), 1);
            string line = CommandLineOf(m.Groups[1].Value);
            if (!string.IsNullOrEmpty(line))
                Console.WriteLine(line);
            return 0;
        }

        // wmic process where processid=N get commandline /format:list
        private static int Wmic(string[] args)
        {
            var m = Regex.Match(string.Join(" ", args), @"^process where processid=(\d+) get commandline /format:list$", RegexOptions.IgnoreCase);
            if (!m.Success)
                return Fail("ERROR:\nDescription = Invalid query", 1);
            string line = CommandLineOf(m.Groups[1].Value);
            if (line == null)
                return Fail("No Instance(s) Available.", 0);
            Console.Write($"\r\n\r\nCommandLine={line}\r\n\r\n\r\n");
            return 0;
        }

        // shutdown /r /t N /c "...": logged in shutdown.log; boot.txt gets the new boot time. Nothing is shut down.
        private static int Shutdown(string[] args)
        {
            File.AppendAllText(StubState.PathOf("shutdown.log"), DateTime.Now.ToString("o") + " shutdown " + string.Join(" ", args) + "\n");
            if (args.Any(w => w.Equals("/r", Nocase)))
                File.WriteAllText(StubState.PathOf("boot.txt"), DateTime.Now.AddSeconds(int.Parse(Arg(args, "/t") ?? "30")).ToString("o"));
            return 0;
        }

        // taskkill [/f] /pid N | /im name[.exe]: kills the Linux process (by /proc/<pid>/comm for /im).
        private static int Taskkill(string[] args)
        {
            // /f is ignored and the process is always killed outright, whereas taskkill on Windows
            // without /f only asks it to close; /im names get no wildcard matching.
            string pid = Arg(args, "/pid"), image = Arg(args, "/im");
            if (pid == null && image == null)
                return Fail("ERROR: Invalid syntax. Neither /FI nor /PID nor /IM were specified.", 1);
            var pids = pid != null ? new List<string> { pid } : Directory.GetDirectories("/proc").Select(Path.GetFileName)
                .Where(p => p.All(char.IsDigit) && Comm(p) is string c && (c.Equals(image, Nocase) || (c + ".exe").Equals(image, Nocase))).ToList();
            if (pids.Count == 0)
                return Fail($"ERROR: The process \"{image}\" not found.", 128);
            int rc = 0;
            foreach (string p in pids)
            {
                try
                {
                    Process.GetProcessById(int.Parse(p)).Kill();
                    Console.WriteLine(image == null ? $"SUCCESS: The process with PID {p} has been terminated." : $"SUCCESS: The process \"{image}\" with PID {p} has been terminated.");
                }
                catch (ArgumentException)
                {
                    rc = Fail($"ERROR: The process \"{p}\" not found.", 128);
                }
            }
            return rc;
        }

        // explorer <folder>: the folder is logged in explorer.log.
        private static int Explorer(string[] args)
        {
            File.AppendAllText(StubState.PathOf("explorer.log"), string.Join(" ", args) + "\n");
            return 0;
        }

        private static int Fail(string message, int code)
        {
            Console.Error.WriteLine(message);
            return code;
        }

        // The word after a flag ("/v"), or the rest of a word that starts with a prefix ("name=").
        private static string Arg(string[] words, string flag)
        {
            int i = Array.FindIndex(words, w => w.StartsWith(flag, Nocase));
            if (i < 0)
                return null;
            return words[i].Length > flag.Length ? words[i].Substring(flag.Length) : i + 1 < words.Length ? words[i + 1] : null;
        }

        private static long Number(string s) => s.StartsWith("0x", Nocase) ? Convert.ToInt64(s.Substring(2), 16) : long.Parse(s);

        private static string Title(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();

        private static string Comm(string pid) => File.Exists($"/proc/{pid}/comm") ? File.ReadAllText($"/proc/{pid}/comm").Trim() : null;

        /// <summary>
        /// The NUL separators of /proc/&lt;pid&gt;/cmdline become spaces, so an argument containing
        /// spaces loses its quoting, unlike Windows, which returns the command line as it was
        /// passed.
        /// </summary>
        private static string CommandLineOf(string pid) =>
            File.Exists($"/proc/{pid}/cmdline") ? File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ').Trim() : null;

        // A state file: one row a line, fields split by tabs; the defaults stand while the file is missing.
        private static List<string[]> Load(string file, params string[] defaults) =>
            (File.Exists(StubState.PathOf(file)) ? File.ReadAllLines(StubState.PathOf(file)) : defaults).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();

        private static void Save(string file, IEnumerable<string[]> rows) =>
            File.WriteAllLines(StubState.PathOf(file), rows.Select(r => string.Join("\t", r)));
    }
}
