using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorledor.Work;

/// <summary>
/// A Worktree is one checkout Git knows about. Branch is the branch checked out there,
/// "(detached)" when the tree is detached.
/// </summary>
public sealed record Worktree ( string Path, string Branch, string Head, bool Main, string LockReason, bool Prunable )
{
   // A lock reason may carry the pid of the session that took it. A lock whose process
   // is gone is stale.
   public int LockPid => Regex.Match ( LockReason, @"pid (\d+)" ) is { Success: true } match && int.TryParse ( match.Groups[1].Value, out int pid ) ? pid : 0;

   public bool Locked => LockReason.Length > 0 || LockedBare;
   public bool LockedBare { get; init; }
   /// <summary>
   /// A lock whose holder cannot be checked, because there is no pid, is never stale.
   /// </summary>
   public bool StaleLock => Locked && LockPid > 0 && !Worktrees.Alive ( LockPid );
   public string Name => System.IO.Path.GetFileName ( Path.TrimEnd ( '\\', '/' ) );
   // Trees this program made live under a .lorledor-worktrees folder.
   public bool Ours => Path.Replace ( '/', '\\' ).Contains ( @"\.lorledor-worktrees\", StringComparison.OrdinalIgnoreCase );
}

/// <summary>
/// What a Worktree is worth to look at in a list. Changed is the count of lines
/// `git status --porcelain` printed; Ahead and Behind are counted against the base branch.
/// </summary>
public sealed record WorktreeState ( Worktree Tree, int Changed, int Ahead, int Behind, bool Merged );

/// <summary>
/// Git worktree operations, run through the git command line with terminal prompts turned off.
/// </summary>
public static class Worktrees
{
   public static bool IsSessionWorktree ( string folder )
   {
      return folder.Replace ( '/', '\\' ).Contains ( @"\.lorledor-worktrees\", StringComparison.OrdinalIgnoreCase );
   }

   /// <summary>
   /// Whether folder is a session tree whose checked-out branch is the one named after its folder.
   /// </summary>
   public static bool IsCliWorktree ( string folder )
   {
      if ( !IsSessionWorktree ( folder ) || !System.IO.Directory.Exists ( folder ) )
      {
         return false;
      }

      var (code, output, _) = Git ( folder, "rev-parse", "--abbrev-ref", "HEAD" );
      // A session branch is "lorledor-worktree/" plus the folder name, e.g. folder "fix-bug-3fa2"
      // on branch "lorledor-worktree/fix-bug-3fa2".
      return code == 0 && output.Trim () == "lorledor-worktree/" + System.IO.Path.GetFileName ( folder.TrimEnd ( '\\', '/' ) );
   }

   public static bool Alive ( int pid )
   {
      try
      {
         using Process p = Process.GetProcessById ( pid );
         return !p.HasExited;
      }
      catch ( Exception )
      {
         // GetProcessById throws when no process has that pid, which counts as not alive.
         return false;
      }
   }

   /// <summary>
   /// The top folder of the tree holding folder, or null when it is not in one.
   /// </summary>
   public static string? TopOf ( string folder )
   {
      var (code, output, _) = Git ( folder, "rev-parse", "--show-toplevel" );
      if ( code != 0 || output.Trim ().Length <= 0 )
      {
         return null;
      }

      return System.IO.Path.GetFullPath ( output.Trim () );
   }

   /// <summary>
   /// The folder of the main tree of the repository holding folder, or null when its
   /// common git directory is not a .git folder.
   /// </summary>
   public static string? MainOf ( string folder )
   {
      // Absolute format, so a relative ".git" is never returned.
      var (code, output, _) = Git ( folder, "rev-parse", "--path-format=absolute", "--git-common-dir" );
      if ( code != 0 || output.Trim ().Length == 0 )
      {
         return null;
      }

      string common = System.IO.Path.GetFullPath ( output.Trim () ).TrimEnd ( '\\', '/' );
      if ( !string.Equals ( System.IO.Path.GetFileName ( common ), ".git", StringComparison.OrdinalIgnoreCase ) )
      {
         return null;
      }

      // The main tree is the folder that holds the common .git directory.
      return System.IO.Path.GetDirectoryName ( common );
   }

   /// <summary>
   /// A short name from up to four words of the prompt, cut to 32 characters, followed by
   /// four random hex digits.
   /// </summary>
   public static string NewName ( string prompt )
   {
      // Single characters are dropped, and letters outside a to z never match. "Fix the login bug"
      // gives "fix-the-login-bug-" plus four hex digits.
      IEnumerable<string> words = Regex.Matches ( prompt.ToLowerInvariant (), @"[a-z0-9]+" ).Select ( m => m.Value ).Where ( w => w.Length > 1 ).Take ( 4 );
      string name = string.Join ( '-', words );
      if ( name.Length > 32 )
      {
         // Trimming the dash keeps the cut from ending in one before the dash added below.
         name = name.Substring ( 0, 32 ).TrimEnd ( '-' );
      }

      // With no usable words the name starts with "work-".
      return ( name.Length > 0 ? name + '-' : "work-" ) + Guid.NewGuid ().ToString ( "N" ).Substring ( 0, 4 );
   }

   /// <summary>
   /// Every Worktree Git lists for the repository holding folder.
   /// </summary>
   public static List<Worktree> List ( string folder )
   {
      List<Worktree> list = [];
      var (code, output, _) = Git ( folder, "worktree", "list", "--porcelain" );
      if ( code != 0 )
      {
         return list;
      }

      // One record per tree, in `key value` lines; records end at the blank line.
      string path = "", branch = "", head = "", lockReason = "";
      bool locked = false, prunable = false, bare = false, any = false, first = true;
      void flush ()
      {
         if (  any )
         {
            // A bare entry is the repository's git directory, never a working tree, so it
            // is skipped. The first record listed is the main tree, so a bare repository's
            // linked trees have no main one.
            if ( !bare )
            {
               // LockedBare is a lock that carries no reason, so LockPid can never name a holder
               // for it.
               Worktree worktree = new ( System.IO.Path.GetFullPath ( path ), branch, head, first, lockReason, prunable ) { LockedBare = locked && lockReason.Length == 0 };
               list.Add ( worktree );
            }
            first = false;
         }

         path = branch = head = lockReason = "";
         locked = prunable = bare = any = false;
      }
      foreach ( string raw in output.Split ( '\n' ) )
      {
         string line = raw.TrimEnd ( '\r' );
         if ( line.Length == 0 )
         {
            flush ();
            continue;
         }

         // Set on any non-blank line, so repeated or trailing blank lines add no empty entry.
         any = true;
         if ( line.StartsWith ( "worktree " ) )
         {
            path = line.Substring ( 9 );
         }
         else if ( line.StartsWith ( "HEAD " ) )
         {
            head = line.Substring ( 5 );
         }
         else if ( line.StartsWith ( "branch " ) )
         {
            // "refs/heads/feature/x" becomes "feature/x".
            branch = line.Substring ( 7 ).Replace ( "refs/heads/", "" );
         }
         else if ( line == "detached" )
         {
            branch = "(detached)";
         }
         else if ( line == "bare" )
         {
            bare = true;
         }
         else if ( line == "locked" )
         {
            locked = true;
         }
         else if ( line.StartsWith ( "locked " ) )
         {
            locked = true;
            lockReason = line.Substring ( 7 );
         }
         else if ( line.StartsWith ( "prunable" ) )
         {
            prunable = true;
         }
      }

      // The last record may not be followed by a blank line.
      flush ();

      return list;
   }

   public static WorktreeState StateOf ( Worktree w, string baseBranch )
   {
      int changed = 0, behind = 0, ahead = 0;
      bool merged = false;
      if ( System.IO.Directory.Exists ( w.Path ) )
      {
         var (code, status, _) = Git ( w.Path, "status", "--porcelain" );
         if ( code == 0 )
         {
            changed = status.Split ( '\n' ).Count ( l => l.Trim ().Length > 0 );
         }
      }

      // The main tree and detached trees have no branch to compare with the base.
      if ( !w.Main && baseBranch.Length > 0 && w.Branch.Length > 0 && w.Branch != "(detached)" )
      {
         // An empty folder makes git run in this process's current directory.
         var (code, counts, _) = Git ( w.Path.Length > 0 && System.IO.Directory.Exists ( w.Path ) ? w.Path : "", "rev-list", "--left-right", "--count", $"{baseBranch}...{w.Branch}" );
         string[] parts = counts.Trim ().Split ( '\t', ' ' );
         if ( code == 0 && parts.Length >= 2 )
         {
            // parts[0] counts commits only in the base branch, the left side of "...", and
            // parts[1] commits only in this branch.
            int.TryParse ( parts[0], out behind );
            int.TryParse ( parts[1], out ahead );
         }

         // Merged when the branch holds no commit the base branch lacks.
         merged = ahead == 0;
      }

      // The record's Ahead gets the branch-only count and Behind the base-only count.
      return new WorktreeState ( w, changed, ahead, behind, merged );
   }

   /// <summary>
   /// Merge w into the main one and say what it did: null on success, else what went
   /// wrong. A failed merge is aborted.
   /// </summary>
   public static string? Merge ( Worktree main, Worktree w )
   {
      // The merge is refused while the main tree has uncommitted changes.
      if ( Git ( main.Path, "status", "--porcelain" ).Item2.Trim ().Length > 0 )
      {
         return main.Path + " has its own changes. Commit or stash them first.";
      }

      var (code, output, err) = Git ( main.Path, "merge", "--no-edit", w.Branch );
      if ( code == 0 )
      {
         return null;
      }

      // The abort's own result is ignored; the merge error is what gets reported.
      Git ( main.Path, "merge", "--abort" );
      return "Merge stopped: " + First ( err, output );
   }

   /// <summary>
   /// Delete w and its Git metadata. The main tree and a tree locked by a running session
   /// are refused; force removes a tree with changes.
   /// </summary>
   public static (bool ok, string message) Remove ( Worktree w, string baseBranch, bool force )
   {
      if ( w.Main )
      {
         return (false, "That is this folder's own Git worktree.");
      }

      if ( w.Locked && w.LockPid > 0 && Alive ( w.LockPid ) )
      {
         return (false, "Claude Code is running in it, pid " + w.LockPid + ".");
      }

      // Git refuses to remove a locked worktree, so a lock nobody holds is released first.
      if ( w.Locked )
      {
         Git ( w.Path, "worktree", "unlock", w.Path );
      }

      List<string> args = [ "worktree", "remove" ];
      if ( force )
      {
         args.Add ( "--force" );
      }

      args.Add ( w.Path );
      // Git runs from the parent folder because the tree's own folder is being deleted.
      var (code, output, err) = Git ( System.IO.Directory.GetParent ( w.Path )?.FullName ?? "", [ .. args ] );
      if ( code != 0 )
      {
         return (false, First ( err, output ));
      }

      // The branch is deleted only when it is merged into the base branch; otherwise it is kept.
      string branch = "";
      if ( w.Branch.Length > 0 && w.Branch != "(detached)" && baseBranch.Length > 0 )
      {
         // The tree is gone by now, so branch commands run in the first tree List returns, which
         // is the main one.
         string caller = Worktrees.List ( System.IO.Directory.GetParent ( w.Path )?.FullName ?? "" ).FirstOrDefault ()?.Path ?? "";
         // git branch prefixes the current branch with "*" and branches checked out in other trees
         // with "+".
         bool merged = Git ( caller, "branch", "--merged", baseBranch ).Item2.Split ( '\n' ).Select ( l => l.Trim ().TrimStart ( '*', '+', ' ' ) ).Contains ( w.Branch );
         // branch -d can still refuse, and then the branch is reported as kept.
         if ( merged && Git ( caller, "branch", "-d", w.Branch ).Item1 == 0 )
         {
            branch = $"; branch {w.Branch} merged into {baseBranch} and deleted";
         }
         else
         {
            branch = $"; branch {w.Branch} kept, not merged into {baseBranch}";
         }
      }

      return (true, "Removed " + w.Name + branch);
   }

   /// <summary>
   /// Release w's lock and say what it did: null on success, else what went wrong.
   /// </summary>
   public static string? Unlock ( Worktree w )
   {
      var (code, output, error) = Git ( w.Path, "worktree", "unlock", w.Path );
      return code != 0 ? First ( error, output ) : null;
   }

   /// <summary>
   /// Whether the .lorledor folder shows as untracked in the main tree's status and is
   /// not ignored.
   /// </summary>
   public static bool ShowsInStatus ( Worktree main )
   {
      // "?? " marks untracked entries. check-ignore -q exits 0 only when the path is ignored.
      return Git ( main.Path, "status", "--porcelain", "--", ".lorledor" ).Item2.Split ( '\n' ).Any ( l => l.StartsWith ( "?? " ) ) && Git ( main.Path, "check-ignore", "-q", ".lorledor/" ).Item1 != 0;
   }

   /// <summary>
   /// Put .lorledor/ in the repository's info/exclude and say what it did: null on
   /// success, else what went wrong.
   /// </summary>
   public static string? Exclude ( Worktree main )
   {
      var (code , output , err) = Git ( main.Path , "rev-parse" , "--git-common-dir" );
      if ( code != 0 )
      {
         return First ( err , output );
      }

      string common = output.Trim ();
      // Without --path-format=absolute git may print a path relative to the tree.
      if ( !System.IO.Path.IsPathRooted ( common ) )
      {
         common = System.IO.Path.Combine ( main.Path , common );
      }

      string file = System.IO.Path.Combine ( common , "info", "exclude" );
      try
      {
         System.IO.Directory.CreateDirectory ( System.IO.Path.GetDirectoryName ( file )! );
         string text = System.IO.File.Exists ( file ) ? System.IO.File.ReadAllText ( file ) : "";
         // An existing ".lorledor/" line prevents a duplicate entry.
         if ( !text.Split ( '\n' ).Any ( l => l.Trim () == ".lorledor/" ) )
         {
            // A newline is added first when the file lacks one, so the entry is not joined to the
            // last pattern.
            System.IO.File.AppendAllText ( file , ( text.Length > 0 && !text.EndsWith ( '\n' ) ? "\n" : "" ) + ".lorledor/\n" );
         }

         return null;
      }
      catch ( Exception e )
      {
         return e.Message;
      }
   }

   /// <summary>
   /// The first non-blank trimmed line across texts in order, or "" when every text is blank.
   /// </summary>
   static string First ( params string?[] texts ) =>
   ( from text in texts
     from line in ( text ?? "" ).Split ( '\n' )
     where line.Trim ().Length > 0
     select line.Trim () ).FirstOrDefault () ?? "";

   public static (int code, string output, string error) Git ( string folder, params string[] args )
   {
      ProcessStartInfo start = new ( "git" )
      {
         WorkingDirectory = folder,
         UseShellExecute = false,
         CreateNoWindow = true,
         RedirectStandardOutput = true,
         RedirectStandardError = true,
         RedirectStandardInput = true,
         StandardOutputEncoding = Encoding.UTF8,
         StandardErrorEncoding = Encoding.UTF8
      };

      // core.quotePath=false keeps non-ASCII paths unescaped in output. --no-optional-locks stops
      // read-only commands such as status from taking the index lock while sessions run git in the
      // same repository.
      foreach ( string a in new [] { "-c", "core.quotePath=false", "--no-optional-locks" }.Concat ( args ) )
      {
         start.ArgumentList.Add ( a );
      }

      start.Environment["GIT_TERMINAL_PROMPT"] = "0";
      try
      {
         using Process p = Process.Start ( start )!;
         // Closing standard input makes any prompt git tries to read get end of input instead of
         // waiting.
         p.StandardInput.Close ();
         // Standard error is drained on another task while standard output is read here, so git
         // cannot stall with one pipe full while the other is being read.
         var error = p.StandardError.ReadToEndAsync ();
         string output = p.StandardOutput.ReadToEnd ();
         // If git is still running after 30 seconds, reading ExitCode throws and the catch below
         // returns -1.
         p.WaitForExit ( 30_000 );
         return ( p.ExitCode, output, error.Result );
      }
      catch ( Exception e )
      {
         // -1 marks that git could not be run at all, for example when it is not on PATH.
         return ( -1, "", e.Message );
      }
   }
}
