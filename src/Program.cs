/*
 * Reads the command line and starts at most one synchronization run. Arguments are matched by
 * their count: the last two are always the source and target paths. The ones before them must be
 * the flags -a (copy every file), -d (delete without asking) and -l followed by a log file name,
 * in one of the orders accepted for that count. Each path gets a trailing separator if it lacks
 * one, and both folders must exist before BackupSync.SynchronizeFolders is called. Any other
 * layout prints the usage text and returns.
 */
using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace BackupSync
{
  class Program
  {
    /// <summary>
    /// Main returns void, so a rejected command line and a finished run are told apart only by the
    /// console text.
    /// </summary>
    static void Main(string[] args)
    {
      Console.WriteLine();
      Console.WriteLine("BackupSync");
      Console.WriteLine("v1.01");
      Console.WriteLine("Programmed by Sam Sample.");
      Console.WriteLine("© 2010-2012 Sam Sample, All rights reserved.");
      Console.WriteLine();

      // Fewer than two arguments cannot hold both paths.
      if (args.Length < 2)
      {
        Console.WriteLine("Too few arguments...");
        Console.WriteLine("Usage: BackupSync.exe [-a] [-d] [-l logfilename] sourcepath targetpath");
        Console.WriteLine();
        return;
      }
      else if (args.Length == 2)
      {
        // With two arguments there are no flags. The run copies only changed or missing files,
        // asks before each deletion and writes no log.
        string sourcePath = args[0];
        string targetPath = args[1];

        // A trailing separator is required. BackupSync cuts relative paths off by the length of
        // the root, so the root must end in a separator.
        if (!sourcePath.EndsWith(Path.DirectorySeparatorChar.ToString())) { sourcePath = sourcePath + Path.DirectorySeparatorChar; }
        if (!targetPath.EndsWith(Path.DirectorySeparatorChar.ToString())) { targetPath = targetPath + Path.DirectorySeparatorChar; }

        // Existence is checked on the paths after the separator is added. If either folder is
        // missing, nothing is synchronized.
        if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
        {
          BackupSync.SynchronizeFolders(sourcePath, targetPath, false, false, null);
        }
        else
        {
          Console.WriteLine("Error: Source or target directory does not exist.");
          return;
        }
      }
      else if (args.Length == 3)
      {
        // With three arguments, args[0] is the single flag and must be exactly -a or -d, case
        // included. A lone -l cannot fit, since it needs a file name after it.
        string sourcePath = args[1];
        string targetPath = args[2];

        if (!sourcePath.EndsWith(Path.DirectorySeparatorChar.ToString())) { sourcePath = sourcePath + Path.DirectorySeparatorChar; }
        if (!targetPath.EndsWith(Path.DirectorySeparatorChar.ToString())) { targetPath = targetPath + Path.DirectorySeparatorChar; }

        // Example: -a src dst sets copyAll, so every source file is copied and checked whatever
        // its Archive flag.
        if (args[0] == "-a")
        {
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, false, null);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-d")
        {
          // -d alone keeps the normal copy rule but deletes unmatched target files without asking.
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, false, true, null);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else
        {
          Console.WriteLine("Argument Error...");
          Console.WriteLine("Usage: BackupSync.exe [-a] [-d] [-l logfilename] sourcepath targetpath");
          Console.WriteLine();
          return;
        }
      }
      else if (args.Length == 4)
      {
        // With four arguments, the two entries before the paths are either -a and -d in either
        // order, or -l with its log name in args[1].
        string sourcePath = args[2];
        string targetPath = args[3];

        if (!sourcePath.EndsWith(Path.DirectorySeparatorChar.ToString())) { sourcePath = sourcePath + Path.DirectorySeparatorChar; }
        if (!targetPath.EndsWith(Path.DirectorySeparatorChar.ToString())) { targetPath = targetPath + Path.DirectorySeparatorChar; }

        // Both orders of -a and -d lead to the same call, with copyAll and deleteAll both set.
        if (args[0] == "-a" && args[1] == "-d")
        {
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, true, null);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-d" && args[1] == "-a")
        {
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, true, null);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-l")
        {
          // args[1] is passed as errPath as given. The log is written once the run ends.
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, false, false, args[1]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else
        {
          // Any other pair ends here, for example -a -l, which would need a fifth argument for the
          // log name.
          Console.WriteLine("Argument Error...");
          Console.WriteLine("Usage: BackupSync.exe [-a] [-d] [-l logfilename] sourcepath targetpath");
          Console.WriteLine();
          return;
        }
      }
      else if (args.Length == 5)
      {
        // Five arguments hold -l with its name plus one of -a or -d. The name always follows -l:
        // when -l comes first the other flag is at args[2], and when it comes second the name is
        // at args[2].
        string sourcePath = args[3];
        string targetPath = args[4];

        if (!sourcePath.EndsWith(Path.DirectorySeparatorChar.ToString())) { sourcePath = sourcePath + Path.DirectorySeparatorChar; }
        if (!targetPath.EndsWith(Path.DirectorySeparatorChar.ToString())) { targetPath = targetPath + Path.DirectorySeparatorChar; }

        if (args[0] == "-a" && args[1] == "-l")
        {
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, false, args[2]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-l" && args[2] == "-a")
        {
          // Example: -l run.log -a src dst matches here, with args[1] as the log name and copyAll
          // set.
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, false, args[1]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-d" && args[1] == "-l")
        {
          // Same layouts as the two -a branches above, but deleteAll is set instead of copyAll.
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, false, true, args[2]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-l" && args[2] == "-d")
        {
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, false, true, args[1]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else
        {
          Console.WriteLine("Argument Error...");
          Console.WriteLine("Usage: BackupSync.exe [-a] [-d] [-l logfilename] sourcepath targetpath");
          Console.WriteLine();
          return;
        }
      }
      else if (args.Length == 6)
      {
        // Six arguments hold all three flags. Every branch sets both copyAll and deleteAll and
        // differs only in where the log name sits, which is always the entry right after -l.
        string sourcePath = args[4];
        string targetPath = args[5];

        if (!sourcePath.EndsWith(Path.DirectorySeparatorChar.ToString())) { sourcePath = sourcePath + Path.DirectorySeparatorChar; }
        if (!targetPath.EndsWith(Path.DirectorySeparatorChar.ToString())) { targetPath = targetPath + Path.DirectorySeparatorChar; }

        // With -l third, its name is at args[3].
        if (args[0] == "-a" && args[1] == "-d" && args[2] == "-l")
        {
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, true, args[3]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-d" && args[1] == "-a" && args[2] == "-l")
        {
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, true, args[3]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-l" && args[2] == "-a" && args[3] == "-d")
        {
          // With -l first, the name is args[1] and the other two flags fill args[2] and args[3] in
          // either order.
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, true, args[1]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-l" && args[2] == "-d" && args[3] == "-a")
        {
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, true, args[1]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-a" && args[1] == "-l" && args[3] == "-d")
        {
          // With -l in the middle, the name is at args[2], with -a and -d on either side.
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, true, args[2]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else if (args[0] == "-d" && args[1] == "-l" && args[3] == "-a")
        {
          if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
          {
            BackupSync.SynchronizeFolders(sourcePath, targetPath, true, true, args[2]);
          }
          else
          {
            Console.WriteLine("Error: Source or target directory does not exist.");
            return;
          }
        }
        else
        {
          // The six orders of the three flags are all matched above, so only a misspelled or
          // repeated flag gets here.
          Console.WriteLine("Argument Error...");
          Console.WriteLine("Usage: BackupSync.exe [-a] [-d] [-l logfilename] sourcepath targetpath");
          Console.WriteLine();
          return;
        }
      }
      else
      {
        // More than six arguments cannot match any accepted layout.
        Console.WriteLine("Too many arguments...");
        Console.WriteLine("Usage: BackupSync.exe [-a] [-d] [-l logfilename] sourcepath targetpath");
        Console.WriteLine();
        return;
      }
    }
  }
}
