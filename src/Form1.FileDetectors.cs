/*
 * Runs per-file detection checks against a path and, when one matches, hands the path to
 * QuarantineFileAsync, writes an AddProtectLog entry and returns true. Most checks first read
 * their on/off toggle in ProtectItems, then test the file name, its location or its first few
 * kilobytes against fixed word lists, size limits and scoring rules. HasValidDigitalSignature,
 * IsSuspiciousPE, HasRandomFileName and ContainsKeyword are helpers used by the executable and
 * archive checks. A return of false covers both a clean file and a check that hit an error. The
 * same partial class also builds the left navigation bar and five same-sized content panels, each
 * button switching pages by name through SwitchPage.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Management;
using System.Timers;
using Microsoft.Win32;
using System.Net.Http;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace WinRansomProtect
{
    public partial class Form1 : Form
    {
        // Builds the navigation bar and the content panels
        private void MyInitializeComponent()
        {
            this.panelNav = new System.Windows.Forms.Panel();
            this.btnProtect = new System.Windows.Forms.Button();
            this.btnHarden = new System.Windows.Forms.Button();
            this.btnLog = new System.Windows.Forms.Button();
            this.btnSetting = new System.Windows.Forms.Button();
            this.btnAbout = new System.Windows.Forms.Button();
            this.pnlProtect = new System.Windows.Forms.Panel();
            this.pnlHarden = new System.Windows.Forms.Panel();
            this.pnlLog = new System.Windows.Forms.Panel();
            this.pnlSetting = new System.Windows.Forms.Panel();
            this.pnlAbout = new System.Windows.Forms.Panel();
            panelNav.SuspendLayout(); this.SuspendLayout();

            // Panel Nav
            panelNav.BackColor = COLOR_NAV_NORMAL;
            panelNav.Dock = DockStyle.Left;
            panelNav.Width = NAV_WIDTH;

            // Nav buttons
            btnProtect.FlatStyle = FlatStyle.Flat; btnProtect.ForeColor = Color.White; btnProtect.Font = new System.Drawing.Font("Segoe UI", 11, FontStyle.Bold);
            btnProtect.Location = new System.Drawing.Point(0, 20); btnProtect.Size = new System.Drawing.Size(NAV_WIDTH, CARD_HEIGHT);
            btnProtect.Text = "🛡️ Protection"; btnProtect.Click += (s, e) => SwitchPage("Protection"); btnProtect.FlatAppearance.BorderSize = 0;
            btnHarden.FlatStyle = FlatStyle.Flat; btnHarden.ForeColor = Color.White; btnHarden.Font = new System.Drawing.Font("Segoe UI", 11, FontStyle.Bold);
            btnHarden.Location = new System.Drawing.Point(0, 80); btnHarden.Size = new System.Drawing.Size(NAV_WIDTH, CARD_HEIGHT);
            btnHarden.Text = "🔒 Hardening"; btnHarden.Click += (s, e) => SwitchPage("Hardening"); btnHarden.FlatAppearance.BorderSize = 0;
            btnLog.FlatStyle = FlatStyle.Flat; btnLog.ForeColor = Color.White; btnLog.Font = new System.Drawing.Font("Segoe UI", 11, FontStyle.Bold);
            btnLog.Location = new System.Drawing.Point(0, 140); btnLog.Size = new System.Drawing.Size(NAV_WIDTH, CARD_HEIGHT);
            btnLog.Text = "📋 Log Center"; btnLog.Click += (s, e) => SwitchPage("Log Center"); btnLog.FlatAppearance.BorderSize = 0;
            btnSetting.FlatStyle = FlatStyle.Flat; btnSetting.ForeColor = Color.White; btnSetting.Font = new System.Drawing.Font("Segoe UI", 11, FontStyle.Bold);
            btnSetting.Location = new System.Drawing.Point(0, 200); btnSetting.Size = new System.Drawing.Size(NAV_WIDTH, CARD_HEIGHT);
            btnSetting.Text = "⚙ Settings"; btnSetting.Click += (s, e) => SwitchPage("Settings"); btnSetting.FlatAppearance.BorderSize = 0;
            btnAbout.FlatStyle = FlatStyle.Flat; btnAbout.ForeColor = Color.White; btnAbout.Font = new System.Drawing.Font("Segoe UI", 11, FontStyle.Bold);
            btnAbout.Location = new System.Drawing.Point(0, 260); btnAbout.Size = new System.Drawing.Size(NAV_WIDTH, CARD_HEIGHT);
            btnAbout.Text = "📌 About"; btnAbout.Click += (s, e) => SwitchPage("About"); btnAbout.FlatAppearance.BorderSize = 0;
            panelNav.Controls.Add(btnProtect); panelNav.Controls.Add(btnHarden); panelNav.Controls.Add(btnLog);
            panelNav.Controls.Add(btnSetting); panelNav.Controls.Add(btnAbout);

            // Content panels sit below the top panel, right of the nav bar
            pnlProtect.Location = new System.Drawing.Point(NAV_WIDTH, TOP_PANEL_HEIGHT); pnlProtect.Size = new System.Drawing.Size(FORM_WIDTH - NAV_WIDTH, 580); pnlProtect.BackColor = COLOR_BG; pnlProtect.Visible = false;
            pnlHarden.Location = new System.Drawing.Point(NAV_WIDTH, TOP_PANEL_HEIGHT); pnlHarden.Size = new System.Drawing.Size(FORM_WIDTH - NAV_WIDTH, 580); pnlHarden.BackColor = COLOR_BG; pnlHarden.Visible = false;
            pnlLog.Location = new System.Drawing.Point(NAV_WIDTH, TOP_PANEL_HEIGHT); pnlLog.Size = new System.Drawing.Size(FORM_WIDTH - NAV_WIDTH, 580); pnlLog.BackColor = COLOR_BG; pnlLog.Visible = false;
            pnlSetting.Location = new System.Drawing.Point(NAV_WIDTH, TOP_PANEL_HEIGHT); pnlSetting.Size = new System.Drawing.Size(FORM_WIDTH - NAV_WIDTH, 580); pnlSetting.BackColor = COLOR_BG; pnlSetting.Visible = false;
            pnlAbout.Location = new System.Drawing.Point(NAV_WIDTH, TOP_PANEL_HEIGHT); pnlAbout.Size = new System.Drawing.Size(FORM_WIDTH - NAV_WIDTH, 580); pnlAbout.BackColor = COLOR_BG; pnlAbout.Visible = false;

            this.ClientSize = new System.Drawing.Size(FORM_WIDTH, FORM_HEIGHT);
            this.Controls.Add(panelNav); this.Controls.Add(pnlProtect); this.Controls.Add(pnlHarden); this.Controls.Add(pnlLog);
            this.Controls.Add(pnlSetting); this.Controls.Add(pnlAbout);
            panelNav.ResumeLayout(false); this.ResumeLayout(false);
        }

        // ==================== BLOCK COMMON RANSOMWARE EXTENSIONS ====================
        private bool DetectBlockCommonRansomwareExtensions(string path)
        {
            // When the user has switched this check off, it returns false before touching the
            // file, which looks the same to the caller as a clean file.
            if (!ProtectItems["Ransomware Signature Detection"]["Block common ransomware encryption extensions"])
                return false;

            // Any exception, such as one from a path GetExtension rejects, is swallowed, and the
            // file is reported as not matched.
            try
            {
                // GetExtension keeps the leading dot and gives an empty string when there is none;
                // lower-casing makes "report.DOCX" test as ".docx".
                string ext = System.IO.Path.GetExtension(path).ToLower();
                if (_ransomExts.Contains(ext))
                {
                    // Quarantine is requested before the log entry is written, and the log shows
                    // the name without its extension plus the extension on its own.
                    QuarantineFileAsync(path);
                    AddProtectLog($"Blocked ransomware encryption extension | File: {System.IO.Path.GetFileNameWithoutExtension(path)} | Extension: {ext}", LogLevel.Critical);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Unlike the other checks, this one reads no ProtectItems toggle. For files under Desktop
        /// or Downloads the tests run in a fixed order: family and tool keywords in the name, then
        /// the issuer-listed signature (which ends the checks with false), then PE structure, then
        /// random-looking names. The first test that hits quarantines the file.
        /// </summary>
        private bool DetectMaliciousExecutable(string path)
        {
            try
            {
                // The file name is lowered for keyword tests; the whole path is lowered so the
                // folder prefix tests compare in one case.
                string fileName = System.IO.Path.GetFileName(path).ToLower();
                string pathLower = path.ToLower();

                // System paths
                string[] systemPaths = {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLower(),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLower(),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower(),
                };

                // Check if in system folder
                foreach (var sysPath in systemPaths)
                {
                    // Empty folder paths are skipped because every string starts with "", which
                    // would let every file through as a system file.
                    if (sysPath != "" && pathLower.StartsWith(sysPath))
                        return false; // Allow system files
                }

                // Check if user directory or Downloads
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop).ToLower();
                // Downloads is built as the profile folder plus "Downloads", not read from the
                // shell, so a Downloads folder moved elsewhere does not match this prefix.
                string downloadsDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads").ToLower();

                // Only Desktop and Downloads are inspected. Executables anywhere else that are not
                // under a system folder fall through to the final false without any test.
                if (pathLower.StartsWith(desktopDir) || pathLower.StartsWith(downloadsDir))
                {
                    // STRICT: Only detect known ransomware patterns in user directories

                    // Check for known ransomware families in filename
                    string[] ransomwarePatterns = {
                        "wannacry", "locky", "cerber", "gandcrab", "ryuk", "revil", "conti",
                        "lockbit", "hive", "blackcat", "blackbyte", "avaddon",
                        "clop", "pysa", "dharma", "djvu", "stop", "ransomware", "cryptolocker",
                        "cryptowall", "encryptor", "decryptor", "filelock", "filecrypt",
                        "malware", "trojan", "backdoor", "rootkit",
                        "miner", "coinminer", "cryptominer", "xmrig", "infostealer", "keylogger"
                    };

                    // The first matching pattern quarantines the file. Patterns of five letters or
                    // fewer use the letter-boundary rule in ContainsKeyword, so "desktop_tool.exe"
                    // does not match "stop", while "stop_setup.exe" does.
                    foreach (var pattern in ransomwarePatterns)
                    {
                        // This test runs before the signature test, so a signed file whose name
                        // holds a pattern is still quarantined.
                        if (ContainsKeyword(fileName, pattern))
                        {
                            // High confidence match - block
                            QuarantineFileAsync(path);
                            AddProtectLog($"Blocked high-confidence malicious EXE | File: {System.IO.Path.GetFileName(path)}", LogLevel.Critical);
                            return true;
                        }
                    }

                    // Signed executables from known issuers are trusted
                    try
                    {
                        // A file signed by a listed issuer ends the checks here, so IsSuspiciousPE
                        // and HasRandomFileName never run for it. Unsigned files, and files signed
                        // by issuers not on the list, go on to the next tests.
                        if (HasValidDigitalSignature(path))
                        {
                            AddProtectLog($"Skipped signed executable: {System.IO.Path.GetFileName(path)}", LogLevel.Info);
                            return false; // Signed = trusted
                        }
                    }
                    catch { }

                    // UNSIGNED executables: Block ONLY suspicious patterns
                    // STRICT check for suspicious PE patterns
                    try
                    {
                        // IsSuspiciousPE returns false on read errors, so a file that cannot be
                        // opened passes this test and goes on to the name test.
                        if (IsSuspiciousPE(path))
                        {
                            QuarantineFileAsync(path);
                            AddProtectLog($"Blocked suspicious PE file | File: {System.IO.Path.GetFileName(path)}", LogLevel.Critical);
                            return true;
                        }
                    }
                    catch { }

                    // Check for random/generated filenames (common in malware)
                    try
                    {
                        // HasRandomFileName looks only at the name, so this test works even when
                        // the content could not be read.
                        if (HasRandomFileName(path))
                        {
                            QuarantineFileAsync(path);
                            AddProtectLog($"Blocked suspicious random-named EXE | File: {System.IO.Path.GetFileName(path)}", LogLevel.Critical);
                            return true;
                        }
                    }
                    catch { }

                    // For all other unsigned executables in user dirs, just log info level (not block)
                    AddProtectLog($"Skipped executable in user directory: {System.IO.Path.GetFileName(path)}", LogLevel.Info);
                    // Executables in Desktop or Downloads that pass every test are logged at Info
                    // and left in place.
                    return false;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged at Error and the file is treated as not matched.
                AddProtectLog($"DetectMaliciousExecutable error: {ex.Message}", LogLevel.Error);
                return false;
            }
        }

        // Check if file has a certificate from a known issuer
        private bool HasValidDigitalSignature(string path)
        {
            // Returns true only when three gates pass: CreateFromSignedFile can read an
            // Authenticode signer certificate, that certificate's chain builds, and its issuer
            // text contains a listed name. Every exception path returns false.
            try
            {
                // Simple check: try to get certificate
                var certificate = X509Certificate.CreateFromSignedFile(path);
                // CreateFromSignedFile throws a CryptographicException for an unsigned file, which
                // the catch below turns into false.
                if (certificate != null)
                {
                    // The certificate must chain up to a trusted root before its issuer is considered
                    using (var certificate2 = new X509Certificate2(certificate))
                    using (var chain = new X509Chain())
                    {
                        // Revocation is checked online, so the chain build may contact the
                        // network. The flags let expired certificates pass, and they also pass
                        // certificates whose revocation status cannot be found, so an older signed
                        // installer still builds its chain.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid |
                                                              X509VerificationFlags.IgnoreCtlNotTimeValid |
                                                              X509VerificationFlags.IgnoreEndRevocationUnknown |
                                                              X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
                        // A chain that cannot be built returns false without looking at the issuer
                        // at all.
                        if (!chain.Build(certificate2))
                            return false;
                    }

                    try
                    {
                        // Issuer is the full distinguished name, lowered, for example "cn=...,
                        // o=... corporation, c=us", so each entry is a substring match on that
                        // text. Short entries such as "hp", "amd" or "msi" match any issuer text
                        // that holds those letters in a row.
                        string issuer = certificate.Issuer.ToLower();
                        string[] validIssuers = { "microsoft", "google", "mozilla", "adobe", "apple",
                                                    "oracle", "vmware", "intel", "amd", "nvidia", "github",
                                                    "jetbrains", "autodesk", "corel", "eset", "mcafee",
                                                    "symantec", "norton", "kaspersky", "bitdefender", "trend micro",
                                                    "tencent", "alibaba", "baidu", "sogou", "kingsoft", "qihoo",
                                                    "huawei", "xiaomi", "lenovo", "dell", "hp", "asus", "acer", "msi",
                                                    "gigabyte", "slack", "zoom", "cisco", "ibm", "oracle" };

                        // The first entry found in the issuer returns true. If none matches, the
                        // method falls through to false even though a valid signature exists.
                        foreach (string validIssuer in validIssuers)
                        {
                            if (issuer.Contains(validIssuer))
                                return true;
                        }
                    }
                    catch { }

                    // Certificate exists but issuer not in whitelist
                    return false;
                }
            }
            catch (CryptographicException)
            {
                // No certificate = not signed
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        // Check for suspicious PE structure
        private bool IsSuspiciousPE(string path)
        {
            // A return of true means the file looks suspicious. Files that do not start with "MZ",
            // and files that cannot be read, return false, so only files that begin like
            // executables can be flagged.
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // Only the first 4096 bytes are examined; a single Read may return fewer, so
                    // later offset tests are bounded by bytesRead.
                    byte[] header = new byte[4096];
                    int bytesRead = fs.Read(header, 0, header.Length);

                    // 64 bytes is the size of the DOS header, whose last four bytes at offset 60
                    // hold the offset of the PE header.
                    if (bytesRead < 64)
                        return false;

                    // Check PE header
                    if (header[0] != 'M' || header[1] != 'Z')
                        return false;

                    // Get PE signature offset
                    int peOffset = BitConverter.ToInt32(header, 60);

                    // Offsets below 64 would overlap the DOS header, and offsets above 4096 lie
                    // beyond the buffer; both count as suspicious. A common value such as 128
                    // passes.
                    if (peOffset < 64 || peOffset > 4096)
                        return true; // Suspicious PE offset

                    // Check PE signature
                    if (peOffset + 4 < bytesRead &&
                        header[peOffset] == 'P' && header[peOffset + 1] == 'E' &&
                        header[peOffset + 2] == 0 && header[peOffset + 3] == 0)
                    {
                        // Valid PE - check file size (malware usually small)
                        FileInfo fi = new FileInfo(path);
                        // Any well-formed PE under 51200 bytes is flagged before its section count
                        // is looked at; for example, a 40 KB tool is flagged and a 60 KB one goes
                        // on to the section test.
                        if (fi.Length < 51200) // Less than 50KB
                            return true; // Suspicious

                        // Check number of sections
                        if (peOffset + 6 < bytesRead)
                        {
                            // NumberOfSections is the two-byte field 6 bytes after the start of
                            // "PE\0\0" (the 4-byte signature, then the 2-byte Machine field).
                            // Counts of 2 or 13 return true, and 3 through 12 pass.
                            short sectionCount = BitConverter.ToInt16(header, peOffset + 6);
                            if (sectionCount < 3 || sectionCount > 12)
                                return true; // Unusual section count
                        }

                        // This is reached only when the PE signature is present, the file is at
                        // least 50 KB, and the section count is in range or lies past the bytes
                        // read.
                        return false; // Appears to be valid
                    }

                    // An "MZ" file whose PE signature is missing at the stated offset, or lies
                    // beyond the bytes read, is flagged.
                    return true; // Invalid PE structure
                }
            }
            catch
            {
                // Read failures count as not suspicious rather than suspicious.
                return false;
            }
        }

        // Check for random filename (high entropy name)
        private bool HasRandomFileName(string path)
        {
            // The extension is removed first, and names shorter than 16 characters are never
            // treated as random.
            try
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(path);

                // A null or empty name, for example for a path ending in a separator, also returns
                // false.
                if (string.IsNullOrEmpty(fileName) || fileName.Length < 16)
                    return false;

                // Count digits vs letters
                int digits = fileName.Count(char.IsDigit);
                // char.IsLetter counts letters in any script, so non-Latin names add to the letter
                // count.
                int letters = fileName.Count(char.IsLetter);

                // Malware often has mix: hex strings, GUIDs, random chars
                // A hex run needs a letter, so a run of digits alone (a date such as 20240115) is not one
                bool hasHexPattern = Regex.IsMatch(fileName, @"(?=[a-fA-F0-9]{8,})[0-9]*[a-fA-F]");
                // hasRandomPattern needs the name to end in at least 8 ASCII letters or digits and
                // to hold more than 3 digits and more than 3 letters. For example,
                // "a8k2j4m9q7w3z5r6t1y0p" has 10 digits and 11 letters.
                bool hasRandomPattern = Regex.IsMatch(fileName, @"[a-zA-Z0-9]{8,}$") &&
                                           digits > 3 && letters > 3;
                bool noWordBoundaries = !fileName.Contains("-") && !fileName.Contains("_") &&
                                         !fileName.Contains(".") && !fileName.Contains(" ");

                // Combine heuristics
                if (hasHexPattern && fileName.Length > 16)
                    return true; // Likely random hex

                // That 21-character example has no hex run of 8 or more that includes a letter, so
                // the first rule misses. It has no separators and is longer than 20, so it is
                // flagged here. A name like "3f2a9c7b1e4d8a6f0b" (18 characters) is caught by the
                // hex rule instead.
                if (hasRandomPattern && noWordBoundaries && fileName.Length > 20)
                    return true; // Likely generated name

                // Names with separators, or 16 to 20 characters with no hex run, are treated as
                // ordinary.
                return false;
            }
            catch
            {
                // Any failure counts as not random.
                return false;
            }
        }

        // Whether the lower-cased text holds the keyword. A keyword of five letters or fewer counts
        // only where no letter touches it ("hive" in "hive_setup", not in "archive"); longer ones
        // match anywhere.
        private static bool ContainsKeyword(string text, string keyword)
        {
            // The text must already be lower-case, because the lookarounds only treat a to z as
            // letters; digits and punctuation count as boundaries, so "stop" matches in
            // "stop2.exe". Escaping keeps any regex characters in a keyword literal.
            return keyword.Length > 5 ? text.Contains(keyword) : Regex.IsMatch(text, "(?<![a-z])" + Regex.Escape(keyword) + "(?![a-z])");
        }

        // ==================== IDENTIFY MALICIOUS STRINGS ====================
        private bool DetectIdentifyMaliciousStrings(string path)
        {
            // This check has no extension or location filter, so every file passed in is read,
            // once its toggle is on.
            if (!ProtectItems["Ransomware Signature Detection"]["Identify malicious signature strings in ransomware"])
                return false;

            try
            {
                // A file that has already been moved or deleted returns false without logging.
                if (!System.IO.File.Exists(path))
                    return false;

                string content = "";
                // FileShare.ReadWrite lets the read succeed while another process still has the
                // file open for writing.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    byte[] buffer = new byte[8192];
                    int read = fs.Read(buffer, 0, buffer.Length);
                    // Only the first 8 KB is decoded as UTF-8. Phrases beyond that point, or text
                    // stored as UTF-16 (where null bytes sit between letters), are not seen.
                    content = System.Text.Encoding.UTF8.GetString(buffer, 0, read).ToLower();
                }

                // Ransom notes typically contain these phrases
                if (content.Contains("encrypt") || content.Contains("ransom"))
                {
                    // Both groups must match. "Your files were encrypted, pay in bitcoin" is
                    // caught. "How to restore" alone is not, because the text must also contain
                    // "encrypt" or "ransom", and "decrypt" does not contain "encrypt".
                    if (content.Contains("bitcoin") || content.Contains("decrypt") || content.Contains("restore"))
                    {
                        QuarantineFileAsync(path);
                        AddProtectLog($"Blocked ransomware malicious signature strings | File: {path}", LogLevel.Critical);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read failures, such as a file locked by another process, are logged only at
                // Debug.
                AddProtectLog($"DetectIdentifyMaliciousStrings error: {ex.Message}", LogLevel.Debug);
            }
            return false;
        }

        // ==================== BLOCK RANSOM NOTES (STRICT) ====================
        private bool DetectBlockRansomNotes(string path)
        {
            // The name test runs first, so files whose names miss every pattern are never opened
            // or sized.
            if (!ProtectItems["Ransomware Signature Detection"]["Block ransomware ransom notes"])
                return false;

            try
            {
                string fileName = System.IO.Path.GetFileName(path).ToLower();

                // Extended ransom note file name patterns (strict)
                string[] suspiciousNames = { "readme", "decrypt", "restore", "instruction",
                                             "read_me", "how_to_decrypt" };
                // Matching is by substring on the whole lowered file name, extension included, so
                // "readme.md", "restore_log.txt" and "my_instructions.pdf" all pass on to the
                // later tests.
                bool isSuspiciousName = suspiciousNames.Any(n => fileName.Contains(n));

                if (!isSuspiciousName)
                    return false;

                // Check if file is in system directory (STRICT whitelist)
                string pathLower = path.ToLower();
                // Each entry is matched anywhere in the lowered path, not as a whole folder name.
                // Any path containing, for example, "windows" or "temp" as part of a longer folder
                // name is skipped too.
                string[] systemPaths = { "program files", "program files (x86)", "windows", "temp",
                                         "system32", "syswow64", "microsoft.net", "windowsapps" };

                foreach (var sysPath in systemPaths)
                {
                    if (pathLower.Contains(sysPath))
                    {
                        AddProtectLog($"Skipped file in system directory: {fileName}", LogLevel.Info);
                        return false; // Whitelist system paths
                    }
                }

                // STRICT file type checking
                string ext = System.IO.Path.GetExtension(path).ToLower();

                // Plain text and similar types - allow reading
                string[] textExts = { ".txt", ".log", ".csv", ".rtf", ".md", ".html", ".htm", ".hta", ".xml", ".json" };
                // Documents/Images/Archives - content can't be checked, quarantined for review
                string[] safeExts = { ".docx", ".doc", ".pdf", ".jpg", ".jpeg", ".png", ".gif",
                                       ".bmp", ".tiff", ".xls", ".xlsx", ".ppt", ".pptx",
                                       ".zip", ".rar", ".7z" };

                // STRICT SIZE CHECK - different limits for different types
                FileInfo fi = new FileInfo(path);
                // The 100 KB default applies to every type with no branch below, which includes
                // all text types as well as .xls, .xlsx, .ppt and .pptx.
                long maxSizeBytes = 102400; // Default: 100KB for text files

                // Documents and images can be much larger
                if (ext == ".pdf") maxSizeBytes = 5242880; // 5MB for PDF
                else if (ext == ".docx" || ext == ".doc") maxSizeBytes = 2097152; // 2MB for Word
                else if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".tiff") maxSizeBytes = 5242880; // 5MB for images
                else if (ext == ".zip" || ext == ".rar" || ext == ".7z") maxSizeBytes = 10485760; // 10MB for archives

                // The size window runs from 50 bytes up to the limit, both ends inclusive; files
                // outside it are skipped before any content is read.
                if (fi.Length > maxSizeBytes)
                {
                    AddProtectLog($"Skipped large file (likely normal document): {fileName} ({fi.Length} bytes)", LogLevel.Info);
                    return false; // Too large for ransom note, definitely not one
                }

                if (fi.Length < 50)
                {
                    AddProtectLog($"Skipped file too small: {fileName} ({fi.Length} bytes)", LogLevel.Info);
                    return false; // Too small to be anything meaningful
                }

                // TEXT FILES: Scan with strict keyword validation
                if (textExts.Contains(ext))
                {
                    // Read first 4KB only
                    string header = "";
                    // Only the first 4 KB is read, again with ReadWrite sharing so a file that is
                    // still open for writing can be scanned.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        byte[] bytes = new byte[4096];
                        int read = fs.Read(bytes, 0, bytes.Length);
                        header = Encoding.UTF8.GetString(bytes, 0, read).ToLower();
                    }

                    // Ransom note characteristics
                    bool hasMoneyKeywords = header.Contains("bitcoin") || header.Contains("btc") ||
                                             header.Contains("wallet") || header.Contains("pay") ||
                                             header.Contains("payment") || header.Contains("ransom") ||
                                             header.Contains("money");
                    // All keyword tests are plain substrings, so "pay" also matches inside words
                    // such as "display" or "payload".
                    bool hasDecryptKeywords = header.Contains("decrypt") || header.Contains("restore") ||
                                               header.Contains("recover") || header.Contains("unlock");
                    bool hasDataKeywords = header.Contains("files") || header.Contains("document") ||
                                            header.Contains("data") || header.Contains("photo") ||
                                            header.Contains("picture") || header.Contains("important");

                    // Ransom note typically has at least 2 of the 3 categories above
                    int matchCount = (hasMoneyKeywords ? 1 : 0) + (hasDecryptKeywords ? 1 : 0) + (hasDataKeywords ? 1 : 0);
                    // A note needs two of the three groups. For example, "send 0.1 btc to restore
                    // access" hits money and decrypt for a count of 2, while "important data"
                    // alone scores 1.
                    bool looksLikeRansomNote = matchCount >= 2;

                    // Strong indicators override the count requirement
                    string[] strongIndicators = { "your files have been encrypted", "decrypt your files",
                                                   "send bitcoin", "pay the ransom", "files are encrypted",
                                                   "decryption key", "private key", "wallet address" };
                    // The first strong phrase found marks the file as a note even when fewer than
                    // two groups matched, and the loop stops there.
                    foreach (var indicator in strongIndicators)
                    {
                        if (header.Contains(indicator))
                        {
                            looksLikeRansomNote = true;
                            AddProtectLog($"Detected strong ransom note keyword: {indicator}", LogLevel.Info);
                            break;
                        }
                    }

                    if (looksLikeRansomNote)
                    {
                        QuarantineFileAsync(path);
                        AddProtectLog($"Blocked ransomware ransom note | File: {fileName}", LogLevel.Critical);
                        return true;
                    }
                    else
                    {
                        // The log shows how many of the three groups matched, to help explain why
                        // a file was let through.
                        AddProtectLog($"Skipped non-ransom note file: {fileName} (feature match: {matchCount}/3)", LogLevel.Info);
                    }
                }
                // SAFE files (images, PDF, Office) - quarantine for review
                else if (safeExts.Contains(ext))
                {
                    // For these binary formats the content is not inspected; a matching name plus
                    // a size inside the window is enough to quarantine the file.
                    AddProtectLog($"Non-auto-detectable format, auto-quarantine: {fileName} ({ext})", LogLevel.Info);
                    QuarantineFileAsync(path);
                    AddProtectLog($"Suspicious ransom note quarantined | File: {fileName} | Format: {ext} | Filename matched ransom note pattern", LogLevel.Warning);

                    if (Config.ShowAlert)
                    {
                        // The popup points the user to the quarantine folder so a legitimate
                        // document can be moved back.
                        ShowAlertPopup($"🛡️ Suspicious ransom note quarantined: {fileName}\nFormat: {ext.ToUpper()}\n\n✅ Your files are safe.\n📁 To restore a legitimate file, go to:\n{Config.QuarantinePath}", false);
                    }
                    return true;
                }
                // Unknown types - skip for safety
                else
                {
                    // Extensions on neither list are left in place even when the name matches.
                    AddProtectLog($"Unknown format, skipped: {fileName} ({ext})", LogLevel.Info);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The stack trace is included because this method's error path is logged at Error
                // level rather than swallowed.
                AddProtectLog($"DetectBlockRansomNotes error: {ex.Message}\n{ex.StackTrace}", LogLevel.Error);
            }
            return false;
        }

        // ==================== IDENTIFY MALWARE DISGUISED AS SYSTEM PROGRAMS ====================
        private bool DetectIdentifyDisguisedMalware(string path)
        {
            // Only five exact names are guarded; a name like "svchost32.exe" does not match.
            if (!ProtectItems["Ransomware Signature Detection"]["Identify malware disguised as system programs"])
                return false;

            try
            {
                string fileName = System.IO.Path.GetFileName(path).ToLower();
                // Environment.SystemDirectory is the System32 folder, and the system copies of
                // these programs are accepted there.
                string systemPath = Environment.SystemDirectory.ToLower();
                // GetFullPath turns relative paths and ".." segments into an absolute form before
                // the prefix test.
                string pathLower = System.IO.Path.GetFullPath(path).ToLower();
                // The genuine Explorer lives in the Windows folder itself, not in System32
                string windowsExplorer = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe").ToLower();

                string[] systemProgs = { "svchost.exe", "explorer.exe", "winlogon.exe", "services.exe", "lsass.exe" };
                // A guarded name is quarantined unless it lies under System32 or is exactly the
                // Explorer in the Windows folder. For example, "C:\Users\x\svchost.exe" is
                // quarantined. If SystemDirectory came back empty, no path would count as under
                // it.
                if (systemProgs.Any(s => fileName.Equals(s)) && (systemPath == "" || !pathLower.StartsWith(systemPath)) && pathLower != windowsExplorer)
                {
                    QuarantineFileAsync(path);
                    // Unlike the other detectors, this block is logged at Info rather than
                    // Critical.
                    AddProtectLog($"Blocked malware disguised as system program | File: {path}", LogLevel.Info);
                    return true;
                }
            }
            catch { }
            return false;
        }

        // ==================== DETECT MALICIOUS COMPRESSED PACKAGES (STRICT) ====================
        private bool DetectBundledMaliciousPackages(string path)
        {
            // Only the six listed archive extensions are examined; anything else returns false at
            // once.
            if (!ProtectItems["Ransomware Signature Detection"]["Detect bundled malicious compressed packages"])
                return false;

            try
            {
                string ext = System.IO.Path.GetExtension(path).ToLower();

                // Must be archive type
                if (!new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz" }.Contains(ext))
                    return false;

                // STRICT checks - reduce false positives significantly
                string pathLower = System.IO.Path.GetFullPath(path).ToLower();

                // Whitelist: system/trusted paths
                if (IsPathTrusted(pathLower))
                    return false;

                // Check file size: malware archives usually 1KB - 100MB
                FileInfo fi = new FileInfo(path);
                // Archives under 1 KB or over 100 MB (104857600 bytes) are not scanned.
                if (fi.Length < 1024 || fi.Length > 104857600)
                    return false; // Too small or too large

                // Detect EXE files hidden inside archives
                try
                {
                    // Opening with FileAccess.Read alone shares the file only for reading. A file
                    // still held open for writing elsewhere fails here, and the inner catch logs
                    // the error.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        byte[] buffer = new byte[8192]; // Read first 8KB
                        int read = fs.Read(buffer, 0, buffer.Length);

                        // Look for MZ header (EXE signature) inside archive
                        int mzCount = 0;
                        List<int> mzOffsets = new List<int>();

                        // The loop stops one byte early so buffer[i + 1] stays within the bytes
                        // read. Each "MZ" byte pair in the first 8 KB counts, wherever it appears.
                        for (int i = 0; i < read - 1; i++)
                        {
                            if (buffer[i] == 'M' && buffer[i + 1] == 'Z')
                            {
                                mzCount++;
                                mzOffsets.Add(i);
                            }
                        }

                        // Also look for ".exe" strings (common in extracted archives)
                        string text = System.Text.Encoding.ASCII.GetString(buffer, 0, read).ToLower();
                        int exeCount = 0;
                        int index = 0;
                        // Ordinal search, stepping past each hit, counts non-overlapping ".exe"
                        // strings; the count appears in the scan log.
                        while ((index = text.IndexOf(".exe", index, StringComparison.Ordinal)) != -1)
                        {
                            exeCount++;
                            index += 4;
                        }

                        // ⚠️ DETECT: ZIP/RAR containing executable (hidden archive)
                        bool containsDisguisedExe = false;
                        // The name is tested without its extension, so "photo.zip" is tested as
                        // "photo".
                        string fileName = System.IO.Path.GetFileNameWithoutExtension(path).ToLower();

                        // Check if it looks like a document but contains EXE
                        if (new[] { "invoice", "payment", "report", "document", "photo", "image", "scan",
                                    "receipt", "contract", "form", "application", "扫描", "发票", "收据",
                                    "合同", "报表", "照片", "图片", "申请", "简历", "resume", "cv", "简历"
                                  }.Any(k => fileName.Contains(k)) && mzCount > 0)
                        {
                            // The disguised flag needs both a document-like word in the name and
                            // at least one "MZ" pair in the first 8 KB.
                            containsDisguisedExe = true;
                            AddProtectLog($"Detected disguised archive: {System.IO.Path.GetFileName(path)} (looks like document but contains EXE)", LogLevel.Warning);
                        }

                        // SCORING SYSTEM: Each indicator adds points, total >= 35 = suspicious
                        int score = 0;

                        // Ransomware keywords in filename = heavy
                        bool hasRansomKeyword = new[] {
                            "wannacry", "locky", "cerber", "gandcrab", "ryuk", "revil", "conti",
                            "lockbit", "hive", "blackcat", "blackbyte", "royal", "avaddon",
                            "clop", "pysa", "dharma", "djvu", "stop", "enigma", "cryptolocker",
                            "cryptowall", "zepto", "cry", "ransom", "encrypt", "decrypt",
                            "crypt", "crypto", "encryption", "decryption", "cryptor",
                            "malware", "virus", "trojan", "worm", "backdoor", "rootkit",
                            "exploit", "payload", "dropper", "downloader", "keylogger",
                            "spyware", "adware", "ransomware", "botnet", "malicious",
                            "infected", "dangerous", "threat", "exploit", "injection",
                            "bypass", "evasion", "obfuscated", "packed", "crypted",
                            "stealer", "hack", "crack", "patch", "keygen",
                            "activator", "loader", "injector", "bitcoin",
                            "btc", "monero", "xmr", "ethereum", "eth", "wallet",
                            "cryptocurrency", "crypto wallet"
                        }.Any(k => ContainsKeyword(fileName, k) || ContainsKeyword(text, k));

                        // Location checks too (desktop/downloads)
                        string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop).ToLower();
                        string downloadsDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads").ToLower();
                        // The Downloads prefix is built the same way as in
                        // DetectMaliciousExecutable, from the profile folder.
                        bool inUserLocation = pathLower.StartsWith(desktopDir) || pathLower.StartsWith(downloadsDir);

                        // Internet zone check (mark of the web)
                        bool fromInternet = false;
                        try
                        {
                            // Zone.Identifier is an NTFS alternate data stream on the file. ZoneId
                            // 3 marks the Internet zone and 4 marks Restricted Sites; a missing
                            // stream or a read failure leaves fromInternet false.
                            string motw = path + ":Zone.Identifier";
                            if (System.IO.File.Exists(motw))
                            {
                                string zoneContent = System.IO.File.ReadAllText(motw);
                                fromInternet = zoneContent.Contains("ZoneId=3") || zoneContent.Contains("ZoneId=4");
                            }
                        }
                        catch { }

                        // Calculate confidence score
                        int confidence = 0;
                        // The weights add up as follows: disguised adds 40, a keyword in the name
                        // or in the first 8 KB adds 50, each MZ pair adds 8, a Desktop or
                        // Downloads location adds 10, and a mark of the web adds 15.
                        if (containsDisguisedExe) confidence += 40;
                        if (hasRansomKeyword) confidence += 50;
                        // This term has no cap, so five MZ pairs add 40 by themselves.
                        confidence += mzCount * 8; // Each MZ adds score
                        if (inUserLocation) confidence += 10;
                        if (fromInternet) confidence += 15;

                        // Many dotted/slashed segments in the archive content
                        if (text.Split(new[] { '.', '/' }, StringSplitOptions.RemoveEmptyEntries).Length > 20)
                            confidence += 10;

                        // Reduce confidence for legitimate software distributions
                        if (inUserLocation && mzCount <= 1 && !containsDisguisedExe && !hasRansomKeyword)
                            confidence -= 35; // Downloaded EXE only = likely legitimate installer

                        // Check if filename contains legitimate software names
                        bool looksLikeLegitSoftware = new[] {
                            "chrome", "firefox", "edge", "opera", "brave", "winrar", "7zip",
                            "winzip", "bandizip", "notepad", "vscode", "visualstudio", "devenv",
                            "python", "node", "npm", "git", "wps", "office", "word", "excel",
                            "powerpoint", "qq", "wechat", "dingtalk", "feishu", "lark",
                            "photoshop", "illustrator", "autocad", "vmware", "virtualbox", "docker"
                        }.Any(k => fileName.Contains(k));

                        // Reduce confidence significantly for known legitimate software
                        if (looksLikeLegitSoftware)
                            confidence -= 20;

                        // Portable/Green versions
                        if (fileName.Contains("portable") || fileName.Contains("green") || fileName.Contains("绿色"))
                            confidence -= 15;

                        // Normal version in filename (like software v1.2.3.exe)
                        if (System.Text.RegularExpressions.Regex.IsMatch(fileName, @"v\d+\.\d+\.\d+") ||
                            System.Text.RegularExpressions.Regex.IsMatch(fileName, @"版本\d+"))
                            confidence -= 10;

                        // Log for debugging
                        AddProtectLog($"📊 Archive scan: {System.IO.Path.GetFileName(path)} | Score: {confidence} | " +
                            $"MZ:{mzCount} EXE:{exeCount} Disguised:{containsDisguisedExe} Ransom:{hasRansomKeyword} " +
                            $"UserLoc:{inUserLocation} Internet:{fromInternet}", LogLevel.Debug);

                        // BLOCK threshold: confidence >= 60 = HIGH risk (block immediately)
                        if (confidence >= 60)
                        {
                            // The final score also includes up to 10 for many dot or slash
                            // segments, then subtracts 35, 20, 15 and 10 for a plain installer, a
                            // known software name, a portable build and a version string. Example:
                            // "invoice_scan.zip" on the Desktop with one MZ pair and ZoneId=3
                            // scores 40+8+10+15 = 73 and is blocked. "setup.zip" in Downloads with
                            // one MZ pair from the Internet scores 8+10+15-35 = -2 and passes.
                            string reason = "";
                            // The reason reports only the strongest flag, in the order keyword,
                            // disguise, score.
                            if (hasRansomKeyword)
                                reason = $"Ransomware keyword detected";
                            else if (containsDisguisedExe)
                                reason = $"Disguised as document";
                            else
                                reason = $"Suspicious pattern (score: {confidence})";

                            QuarantineFileAsync(path);
                            AddProtectLog($"Blocked malicious archive | File: {System.IO.Path.GetFileName(path)} | Reason: {reason}", LogLevel.Critical);

                            if (Config.ShowAlert)
                            {
                                ShowAlertPopup($"Malicious archive blocked: {System.IO.Path.GetFileName(path)} (Score: {confidence})", false);
                            }

                            // Returning true tells the caller that this archive was handled.
                            return true;
                        }
                        // QUARANTINE threshold: confidence >= 35 = MEDIUM risk (quarantine for review)
                        else if (confidence >= 35)
                        {
                            // Scores from 35 to 59 are also quarantined, but they are logged at
                            // Warning instead of Critical.
                            QuarantineFileAsync(path);

                            // Within this band, scores from 50 to 59 are labelled High and scores
                            // from 35 to 49 Medium.
                            string riskLevel = confidence >= 50 ? "High" : "Medium";
                            string suspiciousReason = "";
                            if (hasRansomKeyword)
                                suspiciousReason = $"Ransomware keyword detected";
                            else if (containsDisguisedExe)
                                suspiciousReason = $"Disguised as document";
                            else
                                suspiciousReason = $"Suspicious pattern (score: {confidence})";

                            AddProtectLog($"Suspicious archive quarantined | File: {System.IO.Path.GetFileName(path)} | " +
                                $"Score: {confidence} | Risk: {riskLevel} | Reason: {suspiciousReason}", LogLevel.Warning);

                            // The popup shows the score out of 100, though the sum can exceed 100
                            // or fall below 0.
                            if (Config.ShowAlert)
                            {
                                ShowAlertPopup($"Suspicious archive quarantined: {System.IO.Path.GetFileName(path)}\n" +
                                    $"Risk Score: {confidence}/100 ({riskLevel} risk)\n\n" +
                                    $"If this is a legitimate file, you can restore it from:\n{Config.QuarantinePath}", false);
                            }

                            return true;
                        }
                        // SAFE: confidence < 35 = LOW risk (allow)
                        else
                        {
                            // Scores below 35, including negative ones, leave the archive in
                            // place.
                            AddProtectLog($"Archive passed (safe) | File: {System.IO.Path.GetFileName(path)} | Score: {confidence}", LogLevel.Info);
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This inner catch covers opening, reading and scoring the archive.
                    AddProtectLog($"DetectBundledMaliciousPackages error: {ex.Message}", LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                // This outer catch covers path resolution and FileInfo failures that happen before
                // the read.
                AddProtectLog($"DetectBundledMaliciousPackages error: {ex.Message}", LogLevel.Error);
            }
            // Every error path ends here and reports the archive as not matched.
            return false;
        }
    }
}
