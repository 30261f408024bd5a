/*
 * Installs, upgrades and relocates a desktop launcher from a zip embedded in the executable, and
 * keeps its desktop, Start menu and pinned shortcuts pointing at it. Main reads the switches and
 * takes one of three paths: a quiet install that writes a log, an upgrade run on a worker thread
 * with an optional progress window, or the interactive SetupWindow. Install extracts the payload
 * into a tagged staging folder beside the target and swaps it in by renames, keeping a backup that
 * is restored if the swap fails, then repoints shortcuts. After an upgrade, MigrateLayout may
 * reorganise the surrounding folders. Steps append lines to a shared trace buffer that WriteLog
 * dumps into the log file at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Setup
{
    /// <summary>
    /// Current and legacy names of the launcher executable. LauncherExe accepts either name, but a
    /// freshly extracted payload must contain ExeName.
    /// </summary>
    internal const string ExeName = "L2AgentLauncher.exe";
    internal const string LegacyExeName = "L2ValterioLauncher.exe";
    internal const string FolderName = "L2AgentLauncher";
    /// <summary>
    /// MigrateLayout only reorganises a launcher whose parent folder has this name, turning that
    /// parent into GamesFolder with LauncherFolder and L2Folder inside it.
    /// </summary>
    internal const string ServersFolder = "AGENT SERVERS";
    internal const string NewFolderName = "LauncherL2Agent";
    /// <summary>
    /// UpgradeDestination relocates only a folder with this name, moving it to a sibling named
    /// FolderName.
    /// </summary>
    internal const string LegacyFolderName = "L2ValterioLauncher";
    internal const string DisplayName = "Agent Games";
    /// <summary>
    /// Shortcuts carrying either older display name are renamed to DisplayName by MigrateShortcuts,
    /// and DetectExisting searches for them too.
    /// </summary>
    internal const string LegacyDisplayName = "L2 Valterio Launcher";
    internal const string PreviousDisplayName = "L2 Agent Launcher";
    internal const string NewInstallRoot = @"C:\";
    internal const string GamesFolder = "AgentGames";
    internal const string LauncherFolder = "Launcher";
    internal const string L2Folder = "L2Agent";
    internal const string LegacyL2Folder = "L2 Agent";
    /// <summary>
    /// File name of the JSON marker that RemoveLegacyFolder writes into the new launcher folder
    /// when it cannot delete the old one.
    /// </summary>
    internal const string CleanupMarker = "legacy-cleanup.json";

    [STAThread]
    static int Main(string[] args)
    {
        string target = null;
        string log = null;
        bool quiet = false, shortcuts = true, upgrade = false, relaunch = false;
        int waitPid = 0;
        // Switches are compared after ToLowerInvariant, so any casing works. A value-taking switch
        // consumes the next argument only when one exists, and unknown arguments are ignored. A
        // non-numeric --wait-pid leaves waitPid at 0, which disables the wait.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i].ToLowerInvariant();
            if (arg == "--quiet" || arg == "/silent" || arg == "--silent") quiet = true;
            else if (arg == "--no-shortcuts") shortcuts = false;
            else if (arg == "--upgrade" || arg == "/upgrade") upgrade = true;
            else if (arg == "--relaunch") relaunch = true;
            else if (arg == "--target" && i + 1 < args.Length) target = args[++i];
            else if (arg == "--log" && i + 1 < args.Length) log = args[++i];
            else if (arg == "--wait-pid" && i + 1 < args.Length) int.TryParse(args[++i], out waitPid);
        }
        // An upgrade always gets a log. Without --log it is written to a fixed file under the temp
        // folder, so a silent upgrade still leaves its outcome and trace behind.
        if (log == null && upgrade) log = Path.Combine(Path.GetTempPath(), "L2AgentLauncherUpdate", "upgrade-log.txt");
        // A quiet upgrade is invoked silently by the launcher, whose renderer
        // may be tearing its window down; never show a modal failure on top of that.
        if (upgrade)
        {
            // Visual styles must be set before the first window is created, and in a quiet upgrade
            // no window is created at all.
            if (!quiet)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
            }
            return RunUpgrade(target, waitPid, relaunch, quiet, log);
        }
        // A quiet install needs --target. It returns 0 with the installed path in the log, or 1
        // with the error message; --no-shortcuts is honoured.
        if (quiet)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(target))
                    throw new Exception("Especifica --target para una instalación sin interfaz.");
                // With upgrade set to false, a non-empty target folder is refused rather than
                // replaced.
                string installed = Install(target, shortcuts, false, null);
                WriteLog(log, "OK\n" + installed);
                return 0;
            }
            catch (Exception exception)
            {
                WriteLog(log, "ERROR\n" + exception.Message);
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupWindow());
        return 0;
    }

    /// <summary>
    /// Process-wide buffer written by the upgrade worker thread and read by the main thread, so
    /// every access locks on the builder itself. It is never cleared, so a log holds everything
    /// traced since start.
    /// </summary>
    static readonly StringBuilder trace = new StringBuilder();

    internal static void Trace(string line)
    {
        lock (trace) trace.AppendLine(line);
    }

    /// <summary>
    /// Does nothing without a log path. Otherwise it overwrites the file with a local timestamp in
    /// sortable "s" form, the status text and the whole trace. The directory is created first, and
    /// any failure is swallowed so that logging cannot change the exit code.
    /// </summary>
    static void WriteLog(string log, string text)
    {
        if (log == null) return;
        string traceText;
        lock (trace) traceText = trace.ToString();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log)));
            File.WriteAllText(log, DateTime.Now.ToString("s") + "\n" + text + "\n" + traceText);
        }
        catch { }
    }

    // Replaces the launcher folder with the payload and exits.
    static int RunUpgrade(string target, int waitPid, bool relaunch, bool quiet, string log)
    {
        // These locals are written by the worker and read only after Join, which makes the
        // worker's writes visible here.
        Exception failure = null;
        string source = null;
        string installed = null;
        UpgradeWindow window = quiet ? null : new UpgradeWindow();
        // The work runs on a separate thread so that this thread can run the progress window's
        // message loop. Finish is called in the finally block on success and on failure alike.
        var worker = new Thread(delegate()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(target) || !Path.IsPathRooted(target))
                    throw new Exception("Falta la carpeta del launcher (--target).");
                // The trailing separator is trimmed so that SamePath, Path.GetFileName and the tag
                // suffixes appended later all behave as they would for a plain folder path.
                source = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
                // Waits up to 60 s for process waitPid to exit before any folder is renamed; a
                // timeout throws, so nothing is moved.
                if (waitPid > 0) WaitForExit(waitPid, 60000);
                // Upgrade mode replaces or relocates the existing folder. Shortcuts are passed as
                // false here, but Install still creates them when it migrates.
                installed = Install(source, false, true,
                    window == null ? (Action<string>)null : window.SetStatus);
                // Runs only after Install has succeeded. It catches its own errors and returns the
                // folder where the launcher finally sits.
                installed = MigrateLayout(installed,
                    window == null ? (Action<string>)null : window.SetStatus);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                if (window != null) window.Finish();
            }
        });
        // STA apartment, because this thread creates COM shortcut objects through WScript.Shell.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        // With a window, this thread pumps messages until Application.Run returns; in quiet mode
        // it goes straight to Join.
        if (window != null) Application.Run(window);
        worker.Join();

        // "migrated-from" is added only when the result differs from the source, for example
        // source C:\Games\L2ValterioLauncher and result C:\Games\L2AgentLauncher.
        WriteLog(log, failure == null
            ? "OK upgrade\n" + installed + (SamePath(installed, source) ? "" : "\nmigrated-from " + source)
            : "ERROR upgrade\n" + failure.Message);
        if (failure != null && !quiet)
            MessageBox.Show("No se pudo actualizar Agent Games.\n\n" + failure.Message +
                "\n\nSe conserva la versión anterior.", DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        if (relaunch)
        {
            // On success the new executable is started. On failure the old install at source is
            // started through LauncherExe, which accepts either executable name. If the target
            // never validated, source is null and nothing starts.
            string executable = failure == null
                ? Path.Combine(installed, ExeName)
                : (source == null ? null : LauncherExe(source));
            // Start errors are swallowed, so the exit code reflects only the upgrade itself.
            try { if (executable != null && File.Exists(executable))
                Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = true }); }
            catch { }
        }
        return failure == null ? 0 : 1;
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, and that counts as
    /// already exited. Passing the deadline throws. In every non-throwing case a fixed 800 ms pause
    /// follows before returning.
    /// </summary>
    static void WaitForExit(int pid, int timeoutMs)
    {
        try
        {
            using (Process process = Process.GetProcessById(pid))
            {
                // Polls HasExited, since under Mono WaitForExit(ms) returns false at once for a
                // process it did not start.
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (!process.HasExited)
                {
                    if (DateTime.UtcNow > deadline)
                        throw new Exception("El launcher no se cerró a tiempo. Ciérralo y vuelve a intentarlo.");
                    Thread.Sleep(250);
                }
            }
        }
        catch (ArgumentException) { }
        Thread.Sleep(800);
    }

    /// <summary>
    /// Ordinal, case-insensitive comparison after trimming trailing separators, so "C:\A\" and
    /// "c:\a" match. A null on either side counts as different, and relative or ".." forms are not
    /// normalised.
    /// </summary>
    internal static bool SamePath(string left, string right)
    {
        return left != null && right != null &&
               string.Equals(left.TrimEnd(Path.DirectorySeparatorChar), right.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the current executable name, falls back to the legacy one, and returns null when
    /// neither exists.
    /// </summary>
    internal static string LauncherExe(string dir)
    {
        string exe = Path.Combine(dir, ExeName);
        if (File.Exists(exe)) return exe;
        exe = Path.Combine(dir, LegacyExeName);
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// A folder counts as an install when it has either executable and resources\app.asar. Any IO
    /// error gives false.
    /// </summary>
    internal static bool IsLauncherFolder(string dir)
    {
        try { return Directory.Exists(dir) && LauncherExe(dir) != null && File.Exists(Path.Combine(dir, "resources", "app.asar")); }
        catch { return false; }
    }

    /// <summary>
    /// The only subfolders allowed are locales, resources and swiftshader, in any case, and there
    /// must be no top-level l2.exe; other top-level files are not checked. A missing or unreadable
    /// folder throws inside the try and so yields false.
    /// </summary>
    internal static bool IsPureLauncherFolder(string dir)
    {
        try
        {
            foreach (string item in Directory.GetDirectories(dir))
            {
                string name = Path.GetFileName(item).ToLowerInvariant();
                if (name != "locales" && name != "resources" && name != "swiftshader") return false;
            }
            return !File.Exists(Path.Combine(dir, "l2.exe"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns false for a folder that does not exist, so callers treat "missing" and "empty"
    /// separately.
    /// </summary>
    static bool IsEmptyDir(string dir)
    {
        return Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0;
    }

    // Only places that provably hold a launcher are ever replaced.
    internal static string UpgradeDestination(string source)
    {
        // Only a folder named L2ValterioLauncher is moved; any other name is upgraded in place.
        // C:\Games\L2ValterioLauncher goes to C:\Games\L2AgentLauncher if that sibling is absent,
        // empty or a pure launcher. A file or any other folder with that name keeps the upgrade in
        // place.
        if (!string.Equals(Path.GetFileName(source), LegacyFolderName, StringComparison.OrdinalIgnoreCase))
            return source;
        string sibling = Path.Combine(Path.GetDirectoryName(source), FolderName);
        if (File.Exists(sibling)) { Trace("sibling-is-file " + sibling + " -> in place"); return source; }
        if (!Directory.Exists(sibling) || IsEmptyDir(sibling)) return sibling;
        if (IsLauncherFolder(sibling) && IsPureLauncherFolder(sibling))
        {
            Trace("sibling-launcher-replaced " + sibling);
            return sibling;
        }
        // Never move into someone's unrelated folder: upgrade in place.
        Trace("sibling-occupied " + sibling + " -> in place");
        return source;
    }

    /// <summary>
    /// Retries every 500 ms on IOException or UnauthorizedAccessException; other exceptions
    /// propagate at once. The deadline is checked only after a failed attempt, so at least one
    /// attempt always runs, and the last one can start up to 500 ms past the deadline.
    /// </summary>
    static void MoveWithRetry(string from, string to, int timeoutMs)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            try { Directory.Move(from, to); return; }
            catch (IOException)
            {
                if (DateTime.UtcNow > deadline)
                    throw new Exception("Hay archivos del launcher en uso. Cierra el launcher y vuelve a intentarlo.");
            }
            catch (UnauthorizedAccessException)
            {
                if (DateTime.UtcNow > deadline)
                    throw new Exception("Sin permiso para reemplazar la carpeta del launcher o hay archivos en uso.");
            }
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Gives a suffix such as ".l2agent-stage-" plus 32 hex digits. CleanupOldFolders and the
    /// finally block in Install recognise folders by these prefixes.
    /// </summary>
    static string Tag(string kind)
    {
        return ".l2agent-" + kind + "-" + Guid.NewGuid().ToString("N");
    }

    // upgrade=true unlocks in-place replacement of an existing install.
    // report, if set, receives user-visible status lines.
    internal static string Install(string selected, bool shortcuts, bool upgrade, Action<string> report)
    {
        if (string.IsNullOrWhiteSpace(selected) || !Path.IsPathRooted(selected))
            throw new Exception("Selecciona una ruta absoluta.");
        // Trimming matters because tags are appended to this string. "C:\X\Launcher" plus a tag
        // becomes a sibling folder, whereas a trailing backslash would put the tagged folder
        // inside the target.
        string requested = Path.GetFullPath(selected).TrimEnd(Path.DirectorySeparatorChar);
        // True only for an existing, non-empty folder; an empty existing folder is acceptable for
        // a fresh install.
        bool requestedExists = Directory.Exists(requested) &&
            Directory.GetFileSystemEntries(requested).Length != 0;
        string target = requested;
        // An upgrade accepts only a folder that holds a launcher and nothing foreign, and only
        // then may UpgradeDestination redirect it to a sibling.
        if (upgrade)
        {
            if (!IsLauncherFolder(requested))
                throw new Exception("La carpeta no contiene una instalación del launcher: " + requested);
            if (!IsPureLauncherFolder(requested))
                throw new Exception("La carpeta del launcher contiene archivos que no son del launcher: " +
                    requested + ". Instala la versión nueva en una carpeta vacía.");
            target = UpgradeDestination(requested);
        }
        else if (requestedExists)
        {
            throw new Exception("La carpeta seleccionada contiene archivos existentes. Elige una carpeta vacía para evitar sobrescribirlos.");
        }
        // Migrating means an upgrade whose destination differs from the folder it was given.
        bool migrating = upgrade && !SamePath(requested, target);
        Trace((migrating ? "migrate " : (upgrade ? "upgrade-in-place " : "install ")) + requested + (migrating ? " -> " + target : ""));
        string parent = Path.GetDirectoryName(target);
        // Installing is refused when the target has no parent directory.
        if (string.IsNullOrEmpty(parent)) throw new Exception("Selecciona una subcarpeta para el launcher.");
        Directory.CreateDirectory(parent);
        // Removes leftover stage and backup folders from interrupted earlier runs before a new one
        // is made; when migrating, it does the same beside the old folder.
        CleanupOldFolders(target);
        if (migrating) CleanupOldFolders(requested);
        // The staging folder is a sibling of the target, so the final rename stays within one
        // parent folder.
        string staging = target + Tag("stage");
        string backup = null;
        Directory.CreateDirectory(staging);
        try
        {
            if (report != null) report("Preparando archivos…");
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LauncherPayload.zip"))
            {
                if (stream == null) throw new Exception("El instalador no contiene el paquete del launcher.");
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    string root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
                    // Uncompressed sizes from the entry headers are summed, and extraction stops
                    // once the total passes 1,073,741,824 bytes (1 GiB).
                    long total = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        total += entry.Length;
                        if (total > 1024L * 1024 * 1024) throw new Exception("El paquete supera el tamaño permitido.");
                        // Each entry must resolve under the staging root plus a separator, so an
                        // entry such as "..\x" that resolves outside staging is rejected before
                        // anything is written.
                        string outPath = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                        if (!outPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("El paquete contiene una ruta inválida.");
                        // An empty Name marks a directory entry whose FullName ends in a slash.
                        if (entry.Name.Length == 0)
                        {
                            Directory.CreateDirectory(outPath);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                        // CreateNew makes a duplicated entry name fail instead of silently
                        // overwriting the first copy.
                        using (Stream input = entry.Open(), output = new FileStream(outPath, FileMode.CreateNew, FileAccess.Write))
                            input.CopyTo(output);
                    }
                }
            }
            // The extracted tree is checked before any existing folder is touched, so an
            // incomplete payload leaves the old install untouched.
            if (!IsLauncherFolder(staging) || !File.Exists(Path.Combine(staging, ExeName)))
                throw new Exception("El paquete del launcher está incompleto.");
            if (report != null)
                report(migrating ? "Moviendo el launcher a la carpeta " + FolderName + "…" :
                    "Reemplazando la versión anterior…");
            // The destination is either absent, empty or a pure launcher, as chosen by
            // UpgradeDestination. An empty one is deleted; a non-empty one is renamed to a backup
            // first.
            if (migrating)
            {
                // Same parent, so both renames stay on one drive (no copy, no unmonitored window).
                if (Directory.Exists(target))
                {
                    if (IsEmptyDir(target)) Directory.Delete(target, false);
                    else backup = target + Tag("old");
                }
                if (backup != null) MoveWithRetry(target, backup, 60000);
                try { MoveWithRetry(staging, target, 30000); }
                catch
                {
                    // Puts the previous install back under its own name when staging cannot take
                    // its place; clearing backup, even when that move fails, keeps the finally
                    // block from deleting the previous install.
                    if (backup != null) try { MoveWithRetry(backup, target, 60000); } finally { backup = null; }
                    throw;
                }
            }
            else if (upgrade || requestedExists)
            {
                // A non-upgrade with an existing non-empty folder has already thrown, so only
                // in-place upgrades reach this branch. The old folder is renamed aside, then
                // staging takes its name.
                backup = target + Tag("old");
                MoveWithRetry(target, backup, 60000);
                try { MoveWithRetry(staging, target, 30000); }
                catch
                {
                    // Rollback: the old folder returns to its name before the error propagates, so
                    // a failed upgrade leaves the previous version runnable; if it cannot, backup
                    // is still cleared, so the previous version stays under the backup name.
                    try { MoveWithRetry(backup, target, 60000); } finally { backup = null; }
                    throw;
                }
            }
            else
            {
                // A fresh target is absent or empty at this point. An empty one is deleted because
                // Directory.Move cannot move onto an existing folder.
                if (Directory.Exists(target)) Directory.Delete(target, false);
                Directory.Move(staging, target);
            }
            Trace("placed " + target);
            if (report != null) report("Actualizando accesos directos…");
            // Old executable paths are built from the requested folder, so when migrating they
            // name the folder the launcher left behind.
            string targetExe = Path.Combine(target, ExeName);
            // Legacy names are only recognized inside folders that were ours.
            string[] oldExes = new string[] { Path.Combine(requested, LegacyExeName), Path.Combine(requested, ExeName) };
            // Repoint shortcuts that pointed at the launcher before they move.
            MigrateShortcuts(oldExes, targetExe, target, Path.GetDirectoryName(requested));
            // Shortcuts are made for fresh installs unless --no-shortcuts was given, and always on
            // migration. With failIfForeign set to !upgrade, a fresh install throws when a
            // same-named shortcut points elsewhere, leaving the placed folder in place.
            if (shortcuts || migrating)
            {
                try
                {
                    Shell shell = Shell.Current();
                    ReplaceShortcut(Path.Combine(shell.Desktop, DisplayName + ".lnk"), target, !upgrade);
                    string group = Path.Combine(shell.Programs, DisplayName);
                    Directory.CreateDirectory(group);
                    ReplaceShortcut(Path.Combine(group, DisplayName + ".lnk"), target, !upgrade);
                }
                catch (Exception exception)
                {
                    // Only a fresh install rethrows here; an upgrade records the error in the
                    // trace and carries on.
                    if (!upgrade) throw;
                    // The new version is already in place; a missing shortcut
                    // does not fail an upgrade.
                    Trace("shortcut-create-failed " + exception.Message);
                }
            }
            // The old folder is removed only after the new one is placed and the shortcuts have
            // been repointed.
            if (migrating) RemoveLegacyFolder(requested, target, report);
        }
        finally
        {
            // After a successful move the staging path no longer exists. The prefix check means
            // only a folder named as this target's stage is ever deleted recursively.
            string stagePath = Path.GetFullPath(staging);
            if (Path.GetFileName(stagePath).StartsWith(Path.GetFileName(target) + ".l2agent-stage-", StringComparison.OrdinalIgnoreCase) && Directory.Exists(stagePath))
                try { Directory.Delete(stagePath, true); } catch { }
            // On success backup holds the previous version and is removed here; rollback paths set
            // it to null so the previous install is never deleted.
            if (backup != null) try { Directory.Delete(backup, true); } catch { }
        }
        return target;
    }

    /// <summary>
    /// Wraps MoveWithRetry for MigrateLayout. A move that fails is traced and reported as false,
    /// never thrown.
    /// </summary>
    static bool TryMove(string from, string to, int timeoutMs)
    {
        try { MoveWithRetry(from, to, timeoutMs); Trace("layout-moved " + from + " -> " + to); return true; }
        catch (Exception exception) { Trace("layout-kept " + from + " (" + exception.Message + ")"); return false; }
    }

    /// <summary>
    /// Acts only when the launcher sits in a folder named "AGENT SERVERS" and no GamesFolder entry
    /// exists beside that folder. D:\X\AGENT SERVERS\L2AgentLauncher becomes
    /// D:\X\AgentGames\Launcher, with "L2 Agent" renamed to "L2Agent". Each move is independent, so
    /// a failed one keeps that piece where it was while the rest continue.
    /// </summary>
    internal static string MigrateLayout(string launcherDir, Action<string> report)
    {
        try
        {
            string parent = Path.GetDirectoryName(launcherDir);
            if (parent == null || !string.Equals(Path.GetFileName(parent), ServersFolder, StringComparison.OrdinalIgnoreCase)) return launcherDir;
            string grandParent = Path.GetDirectoryName(parent);
            string games = Path.Combine(grandParent, GamesFolder);
            if (Directory.Exists(games) || File.Exists(games)) { Trace("layout-skip " + games + " exists"); return launcherDir; }
            if (report != null) report("Organizando la carpeta " + GamesFolder + "…");
            // Captured before any move, so shortcuts that still point at the old path can be
            // recognised afterwards.
            string oldExe = Path.Combine(launcherDir, ExeName);
            string current = launcherDir;
            string oldL2 = Path.Combine(parent, LegacyL2Folder);
            string newL2 = Path.Combine(parent, L2Folder);
            if (Directory.Exists(oldL2) && !Directory.Exists(newL2) && !File.Exists(newL2))
                TryMove(oldL2, newL2, 10000);
            string newLauncher = Path.Combine(parent, LauncherFolder);
            if (!SamePath(current, newLauncher) && !Directory.Exists(newLauncher) && !File.Exists(newLauncher) && TryMove(current, newLauncher, 15000)) current = newLauncher;
            // If renaming the parent fails, current stays under AGENT SERVERS, perhaps already
            // renamed to Launcher.
            if (TryMove(parent, games, 15000)) current = Path.Combine(games, Path.GetFileName(current));
            if (!SamePath(current, launcherDir))
            {
                // The extra search folder is two levels above current; for
                // D:\X\AgentGames\Launcher that is D:\X.
                MigrateShortcuts(new string[] { oldExe }, Path.Combine(current, ExeName), current, Path.GetDirectoryName(Path.GetDirectoryName(current)));
                EnsureShortcuts(current);
            }
            return current;
        }
        catch (Exception exception) { Trace("layout-failed " + exception.Message); return launcherDir; }
    }

    /// <summary>
    /// Writes the desktop and Start menu shortcuts without failing on foreign ones, which are kept.
    /// Any error is only traced.
    /// </summary>
    internal static void EnsureShortcuts(string target)
    {
        try
        {
            Shell shell = Shell.Current();
            ReplaceShortcut(Path.Combine(shell.Desktop, DisplayName + ".lnk"), target, false);
            string group = Path.Combine(shell.Programs, DisplayName);
            Directory.CreateDirectory(group);
            ReplaceShortcut(Path.Combine(group, DisplayName + ".lnk"), target, false);
        }
        catch (Exception exception) { Trace("shortcut-create-failed " + exception.Message); }
    }

    // Removes the old folder after the new one is verified. A locked file
    // fails the rename or the delete, so the remaining path is recorded in a
    // cleanup marker inside the new folder instead.
    static void RemoveLegacyFolder(string source, string target, Action<string> report)
    {
        if (report != null) report("Eliminando la carpeta anterior…");
        string current = source;
        try
        {
            // Renaming first makes the old path disappear in one step. current then tracks the
            // renamed path, so the marker names whatever actually remains.
            string moving = source + Tag("old");
            MoveWithRetry(source, moving, 15000);
            current = moving;
            Directory.Delete(moving, true);
            Trace("legacy-removed " + source);
            return;
        }
        catch (Exception exception) { Trace("legacy-locked " + current + " (" + exception.Message + ")"); }
        try
        {
            // The JSON is built by hand with backslashes and quotes escaped, so C:\A is written as
            // "C:\\A". It is saved without a BOM and replaces any earlier marker.
            string body = "{\"paths\":[\"" + current.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]}";
            File.WriteAllText(Path.Combine(target, CleanupMarker), body, new UTF8Encoding(false));
            Trace("legacy-cleanup-scheduled " + current);
        }
        catch (Exception exception) { Trace("legacy-cleanup-marker-failed " + exception.Message); }
    }

    // Only leftovers named after the target folder are ever touched.
    static void CleanupOldFolders(string target)
    {
        // The wildcards only narrow the listing; a folder is deleted only if its name starts with
        // the stem plus one of the four exact markers, so "Launcher.l2agent-foo" survives. Errors
        // are ignored per folder and overall.
        try
        {
            string parent = Path.GetDirectoryName(target);
            string stem = Path.GetFileName(target);
            if (!Directory.Exists(parent)) return;
            string[] patterns = { stem + ".valterio-*", stem + ".l2agent-*" };
            foreach (string pattern in patterns)
                foreach (string item in Directory.GetDirectories(parent, pattern))
            {
                string name = Path.GetFileName(item);
                foreach (string marker in new string[] { ".valterio-old-", ".valterio-stage-", ".l2agent-old-", ".l2agent-stage-" })
                {
                    if (name.StartsWith(stem + marker, StringComparison.OrdinalIgnoreCase))
                    {
                        try { Directory.Delete(item, true); } catch { }
                        break;
                    }
                }
            }
        }
        catch { }
    }

    static object NewShell(out Type type)
    {
        // Without COM activation (Mono) the WScript stand-in beside Setup.exe takes its place.
        try { type = Type.GetTypeFromProgID("WScript.Shell"); }
        catch (NotImplementedException) { type = Type.GetType("WScript.Shell, WScript", true); }
        // The type is returned alongside the instance because every later call is late-bound
        // through InvokeMember.
        return Activator.CreateInstance(type);
    }

    static void Release(object instance)
    {
        // Only real COM objects are released; an ordinary managed instance is left alone.
        if (instance != null && Marshal.IsComObject(instance)) Marshal.ReleaseComObject(instance);
    }

    internal static string ShortcutTarget(string filename)
    {
        Type type;
        object shell = NewShell(out type);
        object shortcut = null;
        try
        {
            // CreateShortcut on an existing .lnk loads it, so TargetPath reads the saved target.
            // Both objects are released in the finally block even when a call throws.
            shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { filename });
            return (string)shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null);
        }
        finally
        {
            Release(shortcut);
            Release(shell);
        }
    }

    /// <summary>
    /// Compares the full target path, ignoring case, with exact executable paths. An unreadable or
    /// empty shortcut counts as not matching, so it is left as someone else's.
    /// </summary>
    static bool PointsToAny(string lnk, string[] exes)
    {
        try
        {
            string target = ShortcutTarget(lnk);
            if (string.IsNullOrEmpty(target)) return false;
            string full = Path.GetFullPath(target);
            foreach (string exe in exes)
                if (string.Equals(full, exe, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Depth 0 lists only the given folder, and each extra level descends one more layer of
    /// subfolders. An unreadable folder contributes whatever was collected before the error.
    /// </summary>
    static IEnumerable<string> Links(string dir, int depth)
    {
        var result = new List<string>();
        try
        {
            if (!Directory.Exists(dir)) return result;
            result.AddRange(Directory.GetFiles(dir, "*.lnk"));
            if (depth > 0)
                foreach (string sub in Directory.GetDirectories(dir))
                    result.AddRange(Links(sub, depth - 1));
        }
        catch { }
        return result;
    }

    /// <summary>
    /// The four shortcut locations that are read and written; all of them move together when
    /// sandboxed.
    /// </summary>
    internal sealed class Shell
    {
        internal string Desktop;
        internal string Programs;
        internal string TaskBar;
        internal string QuickLaunch;

        internal static Shell Current()
        {
            // L2AGENT_SETUP_TEST_SHELL redirects every touched location into a sandbox.
            string root = Environment.GetEnvironmentVariable("L2AGENT_SETUP_TEST_SHELL");
            if (!string.IsNullOrEmpty(root) && Path.IsPathRooted(root))
                return new Shell {
                    Desktop = Path.Combine(root, "Desktop"),
                    Programs = Path.Combine(root, "Programs"),
                    TaskBar = Path.Combine(root, "TaskBar"),
                    QuickLaunch = Path.Combine(root, "QuickLaunch")
                };
            // Quick Launch lies under roaming application data, and taskbar pins are shortcuts in
            // its "User Pinned\TaskBar" subfolder.
            string quick = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer", "Quick Launch");
            return new Shell {
                Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
                TaskBar = Path.Combine(quick, "User Pinned", "TaskBar"),
                QuickLaunch = quick
            };
        }
    }

    // Repoints shortcuts that targeted a launcher executable the installer owned.
    // A lnk that does not point at any of those executables is the user's and
    // is never touched, regardless of its name or location.
    internal static void MigrateShortcuts(string[] oldExes, string newExe, string newDir, string extraDir)
    {
        Shell shell = Shell.Current();
        // owned adds the new executable to the old ones. It decides whether an existing shortcut
        // with the new name may be overwritten, which also makes a rerun idempotent.
        string[] owned = new string[oldExes.Length + 1];
        oldExes.CopyTo(owned, 0);
        owned[oldExes.Length] = newExe;
        var links = new List<string>();
        links.AddRange(Links(shell.Desktop, 0));
        links.AddRange(Links(shell.Programs, 2));
        links.AddRange(Links(shell.TaskBar, 0));
        links.AddRange(Links(shell.QuickLaunch, 0));
        if (!string.IsNullOrEmpty(extraDir))
            links.AddRange(Links(extraDir, 0));
        foreach (string lnk in links)
        {
            try
            {
                // Only shortcuts that target one of the old executables are handled; the new
                // executable alone does not qualify.
                if (!File.Exists(lnk) || !PointsToAny(lnk, oldExes)) continue;
                // Taskbar pins are retargeted in place, never renamed.
                bool pinned = lnk.StartsWith(shell.TaskBar + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                string name = Path.GetFileNameWithoutExtension(lnk);
                // Programs\L2 Valterio Launcher\L2 Valterio Launcher.lnk becomes Programs\Agent
                // Games\Agent Games.lnk, and the old group folder is deleted once it is empty. A
                // desktop link keeps its folder and changes only its name.
                if (!pinned && (
                        string.Equals(name, LegacyDisplayName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, PreviousDisplayName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Carry the shortcut with the folder's new name.
                    string dir = Path.GetDirectoryName(lnk);
                    string leaf = Path.GetFileName(dir);
                    bool ownedGroup = string.Equals(leaf, LegacyDisplayName, StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(leaf, PreviousDisplayName, StringComparison.OrdinalIgnoreCase);
                    string destination = ownedGroup ? Path.Combine(Path.GetDirectoryName(dir), DisplayName) : dir;
                    string fresh = Path.Combine(destination, DisplayName + ".lnk");
                    // A foreign "Agent Games.lnk" already at the destination blocks the rename,
                    // and the old shortcut is then retargeted in place below.
                    if (!File.Exists(fresh) || PointsToAny(fresh, owned))
                    {
                        Directory.CreateDirectory(destination);
                        WriteShortcut(fresh, newExe, newDir, null);
                        File.Delete(lnk);
                        if (ownedGroup && IsEmptyDir(dir)) Directory.Delete(dir);
                        Trace("shortcut-renamed " + lnk + " -> " + fresh);
                        continue;
                    }
                }
                // An in-place retarget keeps the file name; its icon changes only if it pointed at
                // an old executable.
                WriteShortcut(lnk, newExe, newDir, oldExes);
                Trace("shortcut-retargeted " + lnk);
            }
            catch (Exception exception)
            {
                Trace("shortcut-failed " + lnk + " (" + exception.Message + ")");
            }
        }
    }

    /// <summary>
    /// CreateShortcut opens an existing file or starts a new one, and nothing reaches disk until
    /// Save. A failed read of the old icon just leaves oldIcon null.
    /// </summary>
    static void WriteShortcut(string filename, string exe, string dir, string[] oldExes)
    {
        Type type;
        object shell = NewShell(out type);
        object shortcut = null;
        try
        {
            shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { filename });
            Type shortcutType = shortcut.GetType();
            shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { exe });
            shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { dir });
            string oldIcon = null;
            try { oldIcon = (string)shortcutType.InvokeMember("IconLocation", BindingFlags.GetProperty, null, shortcut, null); }
            catch { }
            // Keep icons that a packaged game supplies itself; only retire ours.
            bool ownedIcon = false;
            // Passing oldExes means "retargeting": the icon changes only if it pointed at an old
            // exe, e.g. "...\L2ValterioLauncher.exe,0".
            if (oldExes != null && !string.IsNullOrEmpty(oldIcon))
                foreach (string candidate in oldExes)
                    if (oldIcon.StartsWith(candidate, StringComparison.OrdinalIgnoreCase)) ownedIcon = true;
            // Without oldExes (a new or verified shortcut) the icon is always set to the
            // launcher's first icon.
            if (oldExes == null || ownedIcon)
                shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { exe + ",0" });
            shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { DisplayName });
            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, new object[0]);
        }
        finally
        {
            Release(shortcut);
            Release(shell);
        }
    }

    /// <summary>
    /// A shortcut that exists and does not point at this target's executable is foreign: it is
    /// either refused with an error or kept untouched. A missing or matching shortcut is rewritten.
    /// </summary>
    static void ReplaceShortcut(string filename, string target, bool failIfForeign)
    {
        string exe = Path.Combine(target, ExeName);
        if (File.Exists(filename) && !PointsToAny(filename, new string[] { exe }))
        {
            if (failIfForeign)
                throw new Exception("El launcher se instaló, pero ya existe este acceso directo: " + filename + ". Puedes abrirlo desde su carpeta.");
            Trace("shortcut-foreign-kept " + filename);
            return;
        }
        // A folder creation error is ignored here; Save then reports the failure.
        try { Directory.CreateDirectory(Path.GetDirectoryName(filename)); } catch { }
        // Verified ownership (or a fresh name) uses the installer-owned icon.
        WriteShortcut(filename, exe, target, null);
    }

    /// <summary>
    /// Checks six shortcut paths, current name first, and returns the folder of the first target
    /// that holds a launcher. If none does, it tries both folder names under local application
    /// data. All errors are swallowed, and null means nothing was found.
    /// </summary>
    internal static string DetectExisting()
    {
        try
        {
            Shell shell = Shell.Current();
            string[] shortcuts = new string[] {
                Path.Combine(shell.Desktop, DisplayName + ".lnk"),
                Path.Combine(shell.Desktop, PreviousDisplayName + ".lnk"),
                Path.Combine(shell.Desktop, LegacyDisplayName + ".lnk"),
                Path.Combine(shell.Programs, DisplayName, DisplayName + ".lnk"),
                Path.Combine(shell.Programs, PreviousDisplayName, PreviousDisplayName + ".lnk"),
                Path.Combine(shell.Programs, LegacyDisplayName, LegacyDisplayName + ".lnk")
            };
            foreach (string shortcut in shortcuts)
            {
                try
                {
                    if (!File.Exists(shortcut)) continue;
                    string target = ShortcutTarget(shortcut);
                    if (string.IsNullOrEmpty(target)) continue;
                    string parent = Path.GetDirectoryName(Path.GetFullPath(target));
                    if (IsLauncherFolder(parent)) return parent;
                }
                catch { }
            }
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string name in new string[] { FolderName, LegacyFolderName })
            {
                string candidate = Path.Combine(local, name);
                if (IsLauncherFolder(candidate)) return candidate;
            }
        }
        catch { }
        return null;
    }
}
