/*
 * Applies single hardening items from a mass-hardening run, one item key per call, grouped into
 * four switch methods for services, system settings, account policies and file permissions. Each
 * case posts a status line to the progress form, changes the machine through sc, net, reg, icacls,
 * auditpol, bcdedit or direct registry writes, and logs the result with AddHardenLog. Most changes
 * go through RunCmdWithHistory, which is passed the command with a record key, the item name, an
 * action type, an original value and an undo command. The Remote Assistance policy case builds the
 * same kind of record itself in the shared _pendingRecords dictionary. The caller's completed and
 * total counts only appear in the status text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs one service item chosen by its exact display text; a key that matches no case does
        /// nothing, not even a status update.
        /// </summary>
        private void ExecuteServiceHardeningItem(string itemKey, ProgressForm progressForm, int completedItems, int totalItems)
        {
            switch (itemKey)
            {
                case "Disable Remote Registry (prevent remote tampering)":
                    // The counts only format the message: with completedItems 3 and totalItems 12
                    // the form shows "Processing 3/12: Disabling Remote Registry...".
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Remote Registry...");
                    // The start type is disabled before the service is stopped, and each step has
                    // its own record key (remoteregistry, remoteregistry_stop), so undo restarts
                    // the service and restores auto start as separate entries. The original auto
                    // is fixed text, not read from the machine.
                    RunCmdWithHistory("sc config remoteregistry start= disabled", "remoteregistry", 
                        "Disable Remote Registry (prevent remote tampering)", "ServiceConfig", "auto", "sc config remoteregistry start= auto");
                    // /y answers net stop's prompt when dependent services must stop too, so the
                    // command does not wait for input.
                    RunCmdWithHistory("net stop remoteregistry /y", "remoteregistry_stop", 
                        "Disable Remote Registry (prevent remote tampering)", "ServiceStop", "", "net start remoteregistry");
                    AddHardenLog("Disabled Remote Registry service", LogLevel.Info);
                    break;

                case "Disable Telnet Service (high-risk remote tool)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Telnet...");
                    // Stays false unless the query below runs and its output names the service, so
                    // any failure to start sc or read its output counts as not installed.
                    bool telnetInstalled = false;
                    try
                    {
                        // UseShellExecute must be false for the output to be redirected and read
                        // here; no console window is shown.
                        ProcessStartInfo checkTelnet = new ProcessStartInfo("sc", "qc tlntsvr")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        };
                        // ReadToEnd blocks until sc closes its output, and the using block
                        // disposes the process afterwards.
                        using (Process p = Process.Start(checkTelnet))
                        {
                            string output = p.StandardOutput.ReadToEnd();
                            // Any of the three substrings counts as installed, so both English and
                            // Chinese sc output are recognised.
                            telnetInstalled = output.Contains("SERVICE_NAME") || output.Contains("服务名称") || output.Contains("tlntsvr");
                        }
                    }
                    catch { }

                    if (telnetInstalled)
                    {
                        RunCmdWithHistory("sc config tlntsvr start= disabled", "tlntsvr", 
                            "Disable Telnet Service (high-risk remote tool)", "ServiceConfig", "disabled", "sc config tlntsvr start= disabled");
                        AddHardenLog("Disabled Telnet service", LogLevel.Info);
                    }
                    else
                    {
                        // Nothing is recorded for undo when the service is absent.
                        AddHardenLog("Telnet service not installed (already secure)", LogLevel.Info);
                    }
                    break;

                case "Disable Windows Remote Assistance":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Remote Assistance...");
                    // Starts at 1, which is kept when the registry read throws.
                    int originalRemoteAssistance = 0;
                    try
                    {
                        // GetValue returns the given default 1 when the value is missing and null
                        // when the key is missing; the as int? cast also gives null for a
                        // non-DWORD value, and GetValueOrDefault(1) turns either null into 1.
                        // Example: a stored 0 is recorded as original 0.
                        originalRemoteAssistance = (Registry.GetValue(
                            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Remote Assistance",
                            "fAllowToGetHelp", 1) as int?).GetValueOrDefault(1);
                    }
                    catch { }

                    // CreateSubKey opens or creates the key for a direct write; an exception here
                    // is not caught in this method, so it leaves before anything is recorded.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Remote Assistance"))
                    {
                        key.SetValue("fAllowToGetHelp", 0, RegistryValueKind.DWord);
                    }

                    // The same value is written again through reg add so the change enters the
                    // history with the value read above as its original; the undo command writes 1
                    // whatever that original was.
                    RunCmdWithHistory(@"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Remote Assistance"" /v fAllowToGetHelp /t REG_DWORD /d 0 /f", 
                        "RemoteAssistance", "Disable Windows Remote Assistance", "RegistryValue", originalRemoteAssistance.ToString(), 
                        @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Remote Assistance"" /v fAllowToGetHelp /t REG_DWORD /d 1 /f");

                    if (IsWindows11())
                    {
                        // Windows 11 also gets the Remote Assistance policy value ("Configure
                        // Solicited Remote Assistance" disabled); undo deletes it, leaving the
                        // policy not configured. This uses RunCmd rather than RunCmdWithHistory,
                        // so the undo record is built by hand below. The ContainsKey check keeps
                        // the first recorded original value when the item runs more than once in
                        // a batch, instead of replacing it.
                        RunCmd(@"reg add ""HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services"" /v fAllowToGetHelp /t REG_DWORD /d 0 /f", 60, true);
                        if (!_pendingRecords.ContainsKey("RemoteAssistance_Policy"))
                        {
                            var record = new HardenRecord
                            {
                                ItemKey = "RemoteAssistance_Policy",
                                ItemName = "Disable Windows Remote Assistance",
                                ActionType = "RegistryValue",
                                OriginalValue = "",
                                Time = _currentBatchTime ?? DateTime.Now,
                            };
                            record.Commands.Add(@"reg delete ""HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services"" /v fAllowToGetHelp /f");
                            _pendingRecords["RemoteAssistance_Policy"] = record;
                        }
                    }

                    AddHardenLog("Disabled Remote Assistance", LogLevel.Info);
                    break;

                case "Disable Windows Script Host (WSH)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Windows Script Host...");
                    // Written directly and then again by reg add, as for Remote Assistance; the
                    // original is the fixed text 1, not a value read from the machine, and undo
                    // writes 1.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows Script Host\Settings"))
                    {
                        key.SetValue("Enabled", 0, RegistryValueKind.DWord);
                    }

                    RunCmdWithHistory(@"reg add ""HKLM\SOFTWARE\Microsoft\Windows Script Host\Settings"" /v Enabled /t REG_DWORD /d 0 /f", 
                        "DisableWSH", "Disable Windows Script Host (WSH)", "RegistryValue", "1", 
                        @"reg add ""HKLM\SOFTWARE\Microsoft\Windows Script Host\Settings"" /v Enabled /t REG_DWORD /d 1 /f");

                    // On Windows 11 the policy key is set too, under its own record key
                    // DisableWSH_Policy, so it is undone as a separate entry.
                    if (IsWindows11())
                    {
                        RunCmdWithHistory(@"reg add ""HKLM\SOFTWARE\Policies\Microsoft\Windows\ScriptHost"" /v Enabled /t REG_DWORD /d 0 /f", 
                            "DisableWSH_Policy", "Disable Windows Script Host (WSH)", "RegistryValue", "1", 
                            @"reg add ""HKLM\SOFTWARE\Policies\Microsoft\Windows\ScriptHost"" /v Enabled /t REG_DWORD /d 1 /f");
                    }

                    AddHardenLog("Disabled Windows Script Host (WSH)", LogLevel.Info);
                    break;

                case "Disable UPnP (prevent internal network scanning)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling UPnP...");
                    // Only the start type changes; a running instance is not stopped here, and
                    // undo sets manual, the fixed recorded original.
                    RunCmdWithHistory("sc config upnphost start= disabled", "upnphost", 
                        "Disable UPnP (prevent internal network scanning)", "ServiceConfig", "manual", "sc config upnphost start= manual");
                    AddHardenLog("Disabled UPnP service", LogLevel.Info);
                    break;

                case "Disable System Diagnostic Tracking Service":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Diagnostic Tracking...");
                    // Two services are disabled under one item; each gets its own record key and
                    // undo command, both restoring auto start.
                    RunCmdWithHistory("sc config diagtrack start= disabled", "diagtrack", 
                        "Disable System Diagnostic Tracking Service", "ServiceConfig", "auto", "sc config diagtrack start= auto");
                    RunCmdWithHistory("sc config dmwappushservice start= disabled", "dmwappushservice", 
                        "Disable System Diagnostic Tracking Service", "ServiceConfig", "auto", "sc config dmwappushservice start= auto");
                    AddHardenLog("Disabled diagnostic tracking service", LogLevel.Info);
                    break;
            }
        }

        /// <summary>
        /// Runs one system-setting item chosen by its exact display text; unmatched keys do
        /// nothing. Most cases are one recorded command, while ASLR picks values by Windows
        /// version, CFG and SEHOP add writes on Windows 11, and DEP depends on finding bcdedit.
        /// </summary>
        private void ExecuteSystemHardeningItem(string itemKey, ProgressForm progressForm, int completedItems, int totalItems)
        {
            switch (itemKey)
            {
                case "Harden critical registry key permissions":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Hardening registry permissions...");
                    // /inheritance:r removes inherited entries and /grant:r replaces the explicit
                    // grants, so only SYSTEM and Administrators keep access; no deny entry is set,
                    // as a deny for Everyone would also override their grants. The previous ACL is
                    // not captured. The undo command only re-enables inheritance and removes
                    // Everyone, so it does not restore the exact earlier permissions.
                    RunCmdWithHistory(@"icacls ""C:\Windows\System32\config"" /inheritance:r /grant:r SYSTEM:(F) Administrators:(F)", 
                        "HardenRegistry", "Harden critical registry key permissions", "Permission", "", 
                        @"icacls ""C:\Windows\System32\config"" /inheritance:e /remove Everyone");
                    AddHardenLog("Hardened critical registry key permissions", LogLevel.Info);
                    break;

                case "Lock system time (prevent time tampering attacks)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Locking system time...");
                    // Sets the time service's MaxPosPhaseCorrection to 1; undo writes the fixed
                    // value 172800, which is also what is recorded as the original.
                    RunCmdWithHistory(@"reg add ""HKLM\SYSTEM\CurrentControlSet\Services\W32Time\Config"" /v MaxPosPhaseCorrection /t REG_DWORD /d 1 /f", 
                        "LockSystemTime", "Lock system time (prevent time tampering attacks)", "RegistryValue", "172800", 
                        @"reg add ""HKLM\SYSTEM\CurrentControlSet\Services\W32Time\Config"" /v MaxPosPhaseCorrection /t REG_DWORD /d 172800 /f");
                    AddHardenLog("Locked system time", LogLevel.Info);
                    break;

                case "Disable Guest account":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Guest account...");
                    // The account's state before the run is not read; yes is recorded as the
                    // original, and undo activates Guest.
                    RunCmdWithHistory("net user Guest /active:no", "DisableGuest", "Disable Guest account", "UserAccount", "yes", "net user Guest /active:yes");
                    AddHardenLog("Disabled Guest account", LogLevel.Info);
                    break;

                case "Enable security audit policy":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling security audit...");
                    // Both success and failure auditing are turned on for the one subcategory
                    // named by its GUID; undo turns both off, and the original is empty because
                    // the earlier setting is not read.
                    RunCmdWithHistory(@"auditpol /set /subcategory:""{0cce9236-69ae-11d9-bed3-505054503030}"" /success:enable /failure:enable", 
                        "EnableAudit", "Enable security audit policy", "AuditPolicy", "", 
                        @"auditpol /set /subcategory:""{0cce9236-69ae-11d9-bed3-505054503030}"" /success:disable /failure:disable");
                    AddHardenLog("Enabled security audit policy", LogLevel.Info);
                    break;

                case "Disable USB/CD-ROM AutoRun":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling AutoRun...");
                    // 255 (0xFF) sets every bit of the drive-type mask. Undo writes 0x91, the
                    // system default, back, a fixed value that is not read from the machine first.
                    RunCmdWithHistory(@"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer"" /v NoDriveTypeAutoRun /t REG_DWORD /d 255 /f", 
                        "DisableAutoRun", "Disable USB/CD-ROM AutoRun", "RegistryValue", "0x91", 
                        @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer"" /v NoDriveTypeAutoRun /t REG_DWORD /d 0x91 /f");
                    AddHardenLog("Disabled USB/CD-ROM AutoRun", LogLevel.Info);
                    break;

                case "Enable Data Execution Prevention (DEP)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling DEP...");
                    // File.Exists returns false for a null or missing path, so the command runs
                    // only when the file is there; otherwise a warning is logged and nothing is
                    // recorded.
                    string depBcdeditPath = GetBcdeditPath();
                    if (File.Exists(depBcdeditPath))
                    {
                        // The path is quoted because it may contain spaces; OptIn is recorded as
                        // the original and is the value undo sets.
                        RunCmdWithHistory($"\"{depBcdeditPath}\" /set nx AlwaysOn", 
                            "EnableDEP", "Enable Data Execution Prevention (DEP)", "BCDEdit", 
                            "OptIn", $"\"{depBcdeditPath}\" /set nx OptIn");
                        AddHardenLog("Enabled Data Execution Prevention (DEP)", LogLevel.Info);
                    }
                    else
                    {
                        AddHardenLog("bcdedit.exe not found, DEP may not be enabled", LogLevel.Warning);
                    }
                    break;

                case "Enable ASLR memory randomization":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling ASLR...");
                    // Windows 11 gets 2 and earlier systems 1; on Windows 10 the command ends in
                    // /d 1. Undo writes 0 in both cases.
                    int moveImagesVal = IsWindows11() ? 2 : 1;
                    RunCmdWithHistory($@"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"" /v MoveImages /t REG_DWORD /d {moveImagesVal} /f", 
                        "EnableASLR_MoveImages", "Enable ASLR memory randomization", "RegistryValue", "0", 
                        @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"" /v MoveImages /t REG_DWORD /d 0 /f");
                    
                    // The MitigationOptions value and the record key (_Win11 or _Win10) both
                    // depend on the version. Each branch writes the QWORD directly with a long
                    // literal, matching RegistryValueKind.QWord, then again through reg add for
                    // the history; undo writes 0.
                    if (IsWindows11())
                    {
                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Kernel"))
                        {
                            key.SetValue("MitigationOptions", 0x300000000L, RegistryValueKind.QWord);
                        }
                        RunCmdWithHistory(@"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Kernel"" /v MitigationOptions /t REG_QWORD /d 0x300000000 /f", 
                            "EnableASLR_Mitigation_Win11", "Enable ASLR memory randomization", "RegistryValue", "0", 
                            @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Kernel"" /v MitigationOptions /t REG_QWORD /d 0 /f");
                    }
                    else
                    {
                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Kernel"))
                        {
                            key.SetValue("MitigationOptions", 0x200000000L, RegistryValueKind.QWord);
                        }
                        RunCmdWithHistory(@"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Kernel"" /v MitigationOptions /t REG_QWORD /d 0x200000000 /f", 
                            "EnableASLR_Mitigation_Win10", "Enable ASLR memory randomization", "RegistryValue", "0", 
                            @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Kernel"" /v MitigationOptions /t REG_QWORD /d 0 /f");
                    }
                    AddHardenLog("Enabled ASLR memory randomization", LogLevel.Info);
                    break;

                case "Enable Control Flow Guard (CFG)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling Control Flow Guard...");
                    // Writes DisableExceptionChainValidation 0 on the Image File Execution Options
                    // key under record key EnableCFG; the SEHOP item on Windows 11 writes the same
                    // value under EnableSEHOP_IFEO, and both undo commands write 1.
                    RunCmdWithHistory(@"reg add ""HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"" /v DisableExceptionChainValidation /t REG_DWORD /d 0 /f", 
                        "EnableCFG", "Enable Control Flow Guard (CFG)", "RegistryValue", "1", 
                        @"reg add ""HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"" /v DisableExceptionChainValidation /t REG_DWORD /d 1 /f");
                    if (IsWindows11())
                    {
                        // Windows 11 also gets ControlFlowGuard 1 under the Explorer key, with its
                        // own record key and an undo to 0.
                        RunCmdWithHistory(@"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer"" /v ControlFlowGuard /t REG_DWORD /d 1 /f", 
                            "EnableCFG_Explorer", "Enable Control Flow Guard (CFG)", "RegistryValue", "0", 
                            @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer"" /v ControlFlowGuard /t REG_DWORD /d 0 /f");
                    }
                    AddHardenLog("Enabled Control Flow Guard (CFG)", LogLevel.Info);
                    break;

                case "Enable SEHOP structured exception handling protection":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling SEHOP...");
                    // The lowercase kernel names the same key as Kernel in the ASLR case, since
                    // registry key names are not case sensitive; this value sits beside
                    // MitigationOptions without changing it.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\kernel"))
                    {
                        key.SetValue("DisableExceptionChainValidation", 0, RegistryValueKind.DWord);
                    }
                    RunCmdWithHistory(@"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel"" /v DisableExceptionChainValidation /t REG_DWORD /d 0 /f", 
                        "EnableSEHOP", "Enable SEHOP structured exception handling protection", "RegistryValue", "1", 
                        @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel"" /v DisableExceptionChainValidation /t REG_DWORD /d 1 /f");
                    if (IsWindows11())
                    {
                        RunCmdWithHistory(@"reg add ""HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"" /v DisableExceptionChainValidation /t REG_DWORD /d 0 /f", 
                            "EnableSEHOP_IFEO", "Enable SEHOP structured exception handling protection", "RegistryValue", "1", 
                            @"reg add ""HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"" /v DisableExceptionChainValidation /t REG_DWORD /d 1 /f");
                    }
                    AddHardenLog("Enabled SEHOP structured exception handling protection", LogLevel.Info);
                    break;

                case "Disable anonymous SAM account enumeration":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling anonymous SAM enumeration...");
                    // The original 0 is fixed rather than read, and undo writes 0.
                    RunCmdWithHistory(@"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Lsa"" /v restrictanonymoussam /t REG_DWORD /d 1 /f", 
                        "DisableSamEnum", "Disable anonymous SAM account enumeration", "RegistryValue", "0", 
                        @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Lsa"" /v restrictanonymoussam /t REG_DWORD /d 0 /f");
                    AddHardenLog("Disabled anonymous SAM account enumeration", LogLevel.Info);
                    break;
            }
        }

        /// <summary>
        /// Runs one account-policy item chosen by its exact display text; unmatched keys do
        /// nothing. Each case writes one recorded registry value, and only the PowerShell case
        /// reads the current value first.
        /// </summary>
        private void ExecuteAccountPolicyItem(string itemKey, ProgressForm progressForm, int completedItems, int totalItems)
        {
            switch (itemKey)
            {
                case "Enable UAC (prevent privilege escalation)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling UAC...");
                    // EnableLUA 1 with a fixed original 0; undo writes 0.
                    RunCmdWithHistory(@"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v EnableLUA /t REG_DWORD /d 1 /f", 
                        "EnableUAC", "Enable UAC (prevent privilege escalation)", "RegistryValue", "0", 
                        @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v EnableLUA /t REG_DWORD /d 0 /f");
                    AddHardenLog("Enabled UAC", LogLevel.Info);
                    break;

                case "Restrict PowerShell execution policy (RemoteSigned)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Restricting PowerShell...");
                    // The policy found before is the recorded original and what the undo command
                    // writes back. Only a plain policy name goes into that command line; a missing
                    // or other value reads as Restricted, the Windows default.
                    string oldPolicy = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell", "ExecutionPolicy", null) as string;
                    // Example: RemoteSigned or Bypass passes unchanged; a value containing a
                    // space, digit or symbol becomes Restricted before it is built into the undo
                    // command.
                    if (oldPolicy == null || oldPolicy.Length == 0 || !oldPolicy.All(char.IsLetter)) oldPolicy = "Restricted";
                    RunCmdWithHistory(@"reg add ""HKLM\SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell"" /v ExecutionPolicy /t REG_SZ /d RemoteSigned /f", 
                        "PowerShellRestrict", "Restrict PowerShell execution policy (RemoteSigned)", "RegistryValue", oldPolicy, 
                        $@"reg add ""HKLM\SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell"" /v ExecutionPolicy /t REG_SZ /d {oldPolicy} /f");
                    AddHardenLog("Set PowerShell execution policy to RemoteSigned", LogLevel.Info);
                    break;

                case "Restrict anonymous CMD command line invocation":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Restricting anonymous CMD...");
                    // Sets restrictanonymous 1 under Lsa with a fixed original 0; undo writes 0.
                    RunCmdWithHistory(@"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Lsa"" /v restrictanonymous /t REG_DWORD /d 1 /f", 
                        "RestrictAnonymousCMD", "Restrict anonymous CMD command line invocation", "RegistryValue", "0", 
                        @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Lsa"" /v restrictanonymous /t REG_DWORD /d 0 /f");
                    AddHardenLog("Restricted anonymous CMD invocation", LogLevel.Info);
                    break;

                case "Enable password complexity security policy":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling password complexity...");
                    // The original 0 is fixed rather than read, and undo writes 0.
                    RunCmdWithHistory(@"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v PasswordComplexity /t REG_DWORD /d 1 /f", 
                        "PasswordComplexity", "Enable password complexity security policy", "RegistryValue", "0", 
                        @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v PasswordComplexity /t REG_DWORD /d 0 /f");
                    AddHardenLog("Enabled password complexity security policy", LogLevel.Info);
                    break;

                case "Enable 5-minute auto lock screen (prevent unattended access)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling auto lock screen...");
                    // 300 seconds gives the five minutes in the item name; undo writes 0, the
                    // recorded original.
                    RunCmdWithHistory(@"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v InactivityTimeoutSecs /t REG_DWORD /d 300 /f", 
                        "AutoLockScreen", "Enable 5-minute auto lock screen (prevent unattended access)", "RegistryValue", "0", 
                        @"reg add ""HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"" /v InactivityTimeoutSecs /t REG_DWORD /d 0 /f");
                    AddHardenLog("Enabled 5-minute auto lock screen", LogLevel.Info);
                    break;
            }
        }

        /// <summary>
        /// Runs one file-permission item chosen by its exact display text through icacls; unmatched
        /// keys do nothing. No ACL is captured first, so every record has an empty original, and
        /// every undo command removes the entries for Everyone, also re-enabling inheritance where
        /// it was removed.
        /// </summary>
        private void ExecutePermissionManagementItem(string itemKey, ProgressForm progressForm, int completedItems, int totalItems)
        {
            switch (itemKey)
            {
                case "Prevent regular users from modifying Hosts file":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Locking Hosts file...");
                    // Everyone keeps read access (services and other accounts read the file) but
                    // no write; a deny entry would also override the Administrators grant.
                    RunCmdWithHistory(@"icacls ""C:\Windows\System32\drivers\etc\hosts"" /inheritance:r /grant:r SYSTEM:(F) Administrators:(F) Everyone:(R)", 
                        "LockHosts", "Prevent regular users from modifying Hosts file", "Permission", "", 
                        @"icacls ""C:\Windows\System32\drivers\etc\hosts"" /inheritance:e /remove Everyone");
                    AddHardenLog("Locked Hosts file", LogLevel.Info);
                    break;

                case "Prevent writing to startup directory":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Locking startup directory...");
                    // ApplicationData is the roaming profile of the account running this process,
                    // so only that user's Startup folder is changed, for example
                    // C:\Users\<name>\AppData\Roaming\Microsoft\Windows\Start
                    // Menu\Programs\Startup.
                    string startupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                        @"Microsoft\Windows\Start Menu\Programs\Startup");
                    // Adds a deny-write entry for Everyone next to the existing entries; the path
                    // is quoted because it contains spaces. Undo's /remove Everyone drops every
                    // entry for Everyone, grants as well as denies.
                    RunCmdWithHistory($@"icacls ""{startupPath}"" /deny Everyone:(W)", 
                        "LockStartup", "Prevent writing to startup directory", "Permission", "", 
                        $@"icacls ""{startupPath}"" /remove Everyone");
                    AddHardenLog("Locked startup directory", LogLevel.Info);
                    break;

                case "Lock critical system files against tampering":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Locking critical system files...");
                    // The wildcard makes icacls apply the entry to each matching .exe separately;
                    // undo uses the same pattern. Any explicit Everyone grant is replaced by read
                    // only; a deny entry for Everyone would also block SYSTEM, Administrators and
                    // Windows servicing from replacing the files.
                    RunCmdWithHistory(@"icacls ""C:\Windows\System32\*.exe"" /grant:r Everyone:(R)", 
                        "LockSystemFiles", "Lock critical system files against tampering", "Permission", "", 
                        @"icacls ""C:\Windows\System32\*.exe"" /remove Everyone");
                    AddHardenLog("Locked critical system files", LogLevel.Info);
                    break;

                case "Lock backup directory against deletion":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Locking backup directory...");
                    // With the Windows folder at C:\Windows this is C:\Windows\Backup.
                    string bakPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Backup");
                    // The folder is created when absent so icacls has a target to change.
                    if (!Directory.Exists(bakPath)) Directory.CreateDirectory(bakPath);
                    // Same deny-write entry and undo as for the startup folder, applied to the
                    // backup folder.
                    RunCmdWithHistory($@"icacls ""{bakPath}"" /deny Everyone:(W)", 
                        "LockBackup", "Lock backup directory against deletion", "Permission", "", 
                        $@"icacls ""{bakPath}"" /remove Everyone");
                    AddHardenLog("Locked backup directory", LogLevel.Info);
                    break;
            }
        }
    }
}
