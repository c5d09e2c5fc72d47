/*
 * Mirrors a source folder tree into a target folder tree from the console. It copies new or
 * changed files, then removes whatever the source no longer holds. SynchronizeFolders drives the
 * run: it lists the source files, copies them with an MD5 check, lists the target again, deletes
 * target files and folders that have no source match, and creates the empty folders the copy step
 * could not produce. Every helper takes the same two roots, which end in a separator, and turns
 * full paths into relative ones by cutting off the root's length. One shared errors list gathers
 * each failure message plus a final summary line, and it is written to a log file when one is
 * named.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BackupSync
{
  class BackupSync
  {
    /// <summary>
    /// Walks both sorted lists side by side, like a merge. Both lists come from GetFiles, so both
    /// follow the same order: subfolders first, then files, each level sorted. A target entry found
    /// at or after the current source entry moves the source pointer past it. Any target entry not
    /// found there is absent from the source and is deleted.
    /// </summary>
    private static void CompareFiles(string sourcePath, string targetPath, List<string> sourceFiles, List<string> targetFiles, List<string> errors, bool deleteAll)
    {
      // z is the index of the current target entry, kept alongside the foreach. y is the first
      // source index still open for matching, so each search starts past the last match and never
      // goes back.
      int z = 0;
      int y = 0;

      foreach(string file in targetFiles)
      {
        Console.WriteLine("Checking file " + (z + 1) + " of " + targetFiles.Count + "...");

        // Example: source a, b, c and target a, c, d. Target a is found at 0, so y becomes 1. Then
        // c is found at 2 searching from 1, so y becomes 3. For d, y equals the source count, so d
        // is deleted without a search.
        if (y < sourceFiles.Count)
        {
          // Gets the relative path. Root "C:\src\" is 7 chars, so Substring(7) of "C:\src\a\b.txt"
          // leaves "a\b.txt"; a drive root such as "E:\" works the same way. The target's relative
          // path is looked for from the current source entry on, so source entries that are missing
          // from the target, such as a file whose copy failed, are passed over.
          int x = sourceFiles.IndexOf(sourcePath + targetFiles[z].Substring(targetPath.Length), y);

          if (x >= 0)
          {
            y = x + 1;
          }
          else
          {
            DeleteTargetFile(targetPath, targetFiles[z], errors, deleteAll);
          }
        }
        else
        {
          DeleteTargetFile(targetPath, targetFiles[z], errors, deleteAll);
        }

        z++;
      }
    }

    /// <summary>
    /// Uses the same forward merge as CompareFiles, on lists from GetFolders. GetFolders puts every
    /// folder after all of its subfolders, so children are handled before their parents. That lets
    /// a parent emptied by earlier deletes be removed by the non-recursive Directory.Delete.
    /// </summary>
    private static void CompareFolders(string sourcePath, string targetPath, List<string> sourceFolders, List<string> targetFolders, List<string> errors)
    {
      int z = 0;
      int y = 0;

      foreach (string folder in targetFolders)
      {
        Console.WriteLine("Checking folder " + (z + 1) + " of " + targetFolders.Count + "...");

        if (y < sourceFolders.Count)
        {
          int x = sourceFolders.IndexOf(sourcePath + targetFolders[z].Substring(targetPath.Length), y);

          if (x >= 0)
          {
            y = x + 1;
          }
          else
          {
            // Unmatched folders are removed with no prompt, whatever deleteAll is, because
            // DeleteTargetFolder takes no such flag.
            DeleteTargetFolder(targetPath, targetFolders[z], errors);
          }
        }
        else
        {
          DeleteTargetFolder(targetPath, targetFolders[z], errors);
        }

        z++;
      }
    }

    /// <summary>
    /// A source folder that directly holds files already got its target folder during copying. This
    /// step only covers folders with no files of their own, since Directory.GetFiles looks at the
    /// top level only.
    /// </summary>
    private static void CreateNewEmptyFolders(string sourcePath, string targetPath, List<string> sourceFolders, List<string> errors)
    {
      int i = 0;

      foreach (string source in sourceFolders)
      {
        Console.WriteLine("Checking folder " + (i + 1) + " of " + sourceFolders.Count + "...");

        try
        {
          // Directory.Exists is tested first, so an existing target folder is left alone without
          // listing the source folder. sourceFolders[i] is the same entry as source.
          if (!Directory.Exists(targetPath + source.Substring(sourcePath.Length)) && Directory.GetFiles(sourceFolders[i]).Length == 0)
          {
            Directory.CreateDirectory(targetPath + source.Substring(sourcePath.Length));
            Console.WriteLine("Creating " + source.Substring(sourcePath.Length) + " at target path...");
          }
        }
        catch (Exception e)
        {
          // A failure on one folder is logged and the loop goes on to the next.
          Console.WriteLine(e.Message);
          errors.Add(e.Message);
        }

        i++;
      }
    }

    /// <summary>
    /// Copies each source file whose target copy may be stale, checks it by MD5, and clears the
    /// source's Archive flag once the hashes match. A mismatch counts as one failed attempt, and a
    /// file is tried at most three times.
    /// </summary>
    private static void CopyNewAndChangedFiles(string sourcePath, string targetPath, List<string> sourceFiles, List<string> errors, bool copyAll)
    {
      int i = 0;

      foreach (string source in sourceFiles)
      {
        Console.WriteLine("Checking file " + (i + 1) + " of " + sourceFiles.Count + "...");

        // Windows sets the Archive attribute when a file is written, so a set flag marks a change
        // since the last verified copy. A file with the flag clear is still copied when its target
        // copy is missing, or when copyAll is set.
        if (copyAll || (File.GetAttributes(source) & FileAttributes.Archive) == FileAttributes.Archive || !File.Exists(targetPath + source.Substring(sourcePath.Length)))
        {
          bool retry = false;
          int retries = 0;

          do
          {
            // The retry message appears only on repeat attempts. retries is always below 3 here,
            // because the loop stops once it reaches 3.
            if (!retry)
            {
              Console.WriteLine("Copying " + source.Substring(sourcePath.Length) + " to target path...");
            }
            else if (retries < 3)
            {
              Console.WriteLine("Retrying to copy " + source.Substring(sourcePath.Length) + " to target path...");
            }

            try
            {
              // Creates the file's parent folder in the target, along with any missing ancestors,
              // before the output stream is opened.
              if (!Directory.Exists(Path.GetDirectoryName(targetPath + source.Substring(sourcePath.Length))))
              {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath + source.Substring(sourcePath.Length)));
              }

              using FileStream inStream = new FileStream(source, FileMode.Open, FileAccess.Read);
              using FileStream outStream = new FileStream(targetPath + source.Substring(sourcePath.Length), FileMode.Create, FileAccess.Write);

              BinaryReader br = new BinaryReader(inStream);
              BinaryWriter bw = new BinaryWriter(outStream);

              // Copies in blocks of 1024 * 1024 = 1,048,576 bytes. For 2,500,000 bytes, two full
              // blocks leave 402,848. The last request then asks for 402,849, and ReadBytes
              // returns only the 402,848 left, which ends the loop.
              while (inStream.Position < inStream.Length)
              {
                if ((inStream.Length - inStream.Position) + 1 > 1024 * 1024)
                {
                  bw.Write(br.ReadBytes(1024 * 1024));
                }
                else
                {
                  bw.Write(br.ReadBytes((int)inStream.Length - (int)inStream.Position + 1));
                }
              }

              // Closing here, before the hash step, flushes the writer and releases both files so
              // GetMD5HashFromFile can open them again.
              bw.Close();
              br.Close();
              outStream.Close();
              inStream.Close();

              Console.WriteLine("Calculating and comparing checksums...");

              // Compares each file's MD5 as a lowercase hex string. A mismatch logs an error and
              // sets up another attempt; that entry stays in errors even if a later attempt
              // matches.
              if (GetMD5HashFromFile(source) != GetMD5HashFromFile(targetPath + source.Substring(sourcePath.Length)))
              {
                Console.Write("Checksum error!");
                Console.WriteLine("Checksum error: " + source.Substring(sourcePath.Length));
                errors.Add("Checksum error: " + source.Substring(sourcePath.Length));
                retries++;
                retry = true;
              }
              else
              {
                if (retry)
                {
                  // After a successful retry an OK entry follows the earlier checksum error in the
                  // log.
                  errors.Add("Checksum OK: " + source.Substring(sourcePath.Length));
                }

                Console.WriteLine("Checksum OK.");
                // Clears only the Archive bit, keeping the other attributes, and only after a
                // verified copy.
                File.SetAttributes(source, File.GetAttributes(source) & ~FileAttributes.Archive);
                retry = false;
              }
            }
            catch (Exception e)
            {
              // The exception is logged without changing retries. On a first attempt retry is
              // still false, so the loop ends and the Archive flag stays set for the next run.
              Console.WriteLine(e.Message);
              errors.Add(e.Message);
            }
          } while (retry && retries < 3);
        }

        i++;
      }
    }

    /// <summary>
    /// Returns the MD5 as 32 lowercase hex characters, two per byte of the 16-byte hash, formatted
    /// with "x2".
    /// </summary>
    private static String GetMD5HashFromFile(string fileName)  
    {  
      MD5 md5 = new MD5CryptoServiceProvider();

      using FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read);  
      byte[] hashBytes = md5.ComputeHash(file);  
      file.Close();

      StringBuilder sb = new StringBuilder();

      for (int i = 0; i < hashBytes.Length; i++ )  
      {  
        sb.Append(hashBytes[i].ToString("x2"));  
      }  

      return sb.ToString();  
    }  

    /// <summary>
    /// With deleteAll set, the file is removed without a prompt.
    /// </summary>
    private static void DeleteTargetFile(string targetPath, string targetFile, List<string> errors, bool deleteAll)
    {
      if (!deleteAll)
      {
        Console.WriteLine(targetFile.Substring(targetPath.Length) + " does not exist in source path and will be deleted.");
        Console.WriteLine("Are you sure you want to delete the file? (Y/n): ");
        string input = Console.ReadLine();

        // Only the exact answer "Y" deletes. A lowercase "y", an empty line or end of input
        // (ReadLine returns null) keep the file.
        if (input != null && input.Equals("Y"))
        {
          try
          {
            File.Delete(targetFile);
            Console.WriteLine(targetFile.Substring(targetPath.Length) + " has been deleted.");
          }
          catch (Exception e)
          {
            Console.WriteLine(e.Message);
            errors.Add(e.Message);
          }
        }
      }
      else
      {
        try
        {
          File.Delete(targetFile);
          Console.WriteLine(targetFile.Substring(targetPath.Length) + " has been deleted.");
        }
        catch(Exception e)
        {
          Console.WriteLine(e.Message);
          errors.Add(e.Message);
        }
      }
    }

    private static void DeleteTargetFolder(string targetPath, string targetFolder, List<string> errors)
    {
      try
      {
        // Without the recursive flag, only an empty folder is removed. A folder still holding
        // entries throws, and the message goes to errors.
        Directory.Delete(targetFolder);
        Console.WriteLine(targetFolder.Substring(targetPath.Length) + " has been deleted.");
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        errors.Add(e.Message);
      }
    }

    /// <summary>
    /// Appends every file under path, depth first: all sorted subfolders are walked before the
    /// folder's own sorted files. Returns false if any subfolder could not be listed or any path
    /// was left out, but keeps listing the rest.
    /// </summary>
    private static bool GetFiles(string path, List<string> files, List<string> errors)
    {
      bool success = true;
      // Errors listing path itself are not caught here. For a subfolder they land in the caller's
      // catch below; for the root they leave SynchronizeFolders.
      string[] folders = Directory.GetDirectories(path);
      string[] xFiles = Directory.GetFiles(path);
      Array.Sort(folders);
      Array.Sort(xFiles);

      foreach (string folder in folders)
      {
        try
        {
          // The recursive call comes first in the && so it always runs. With success first, one
          // failure would stop every later subfolder from being listed.
          success = GetFiles(folder, files, errors) && success;
        }
        catch(Exception e)
        {
          Console.WriteLine("Error listing folder " + folder + ". " + e.Message);
          errors.Add("Error listing folder " + folder + ". " + e.Message);
          success = false;
        }
      }

      foreach (string xFile in xFiles)
      {
        // Paths of 260 characters or more are skipped and reported, which marks the whole listing
        // as failed.
        if (xFile.Length < 260)
        {
          files.Add(xFile);
        }
        else
        {
          Console.WriteLine("Error: Path or filename to long for " + xFile);
          errors.Add("Error: Path or filename to long for " + xFile);
          success = false;
        }
      }

      return success;
    }

    /// <summary>
    /// Adds each level's folders only after all their descendants, so children always come before
    /// parents. Uses the same length limit and error handling as GetFiles.
    /// </summary>
    private static bool GetFolders(string path, List<string> folders, List<string> errors)
    {
      bool success = true;
      string[] xFolders = Directory.GetDirectories(path);
      Array.Sort(xFolders);

      foreach (string xFolder in xFolders)
      {
        try
        {
          success = GetFolders(xFolder, folders, errors) && success;
        }
        catch(Exception e)
        {
          Console.WriteLine("Error listing folder " + xFolder + ". " + e.Message);
          errors.Add("Error listing folder " + xFolder + ". " + e.Message);
          success = false;
        }
      }

      foreach (string xFolder in xFolders)
      {
        if (xFolder.Length < 260)
        {
          folders.Add(xFolder);
        }
        else
        {
          Console.WriteLine("Error: Path to long for " + xFolder);
          errors.Add("Error: Path to long for " + xFolder);
          success = false;
        }
      }

      return success;
    }

    /// <summary>
    /// sourcePath and targetPath must end in a directory separator. errPath null means no log file
    /// is written.
    /// </summary>
    public static void SynchronizeFolders(string sourcePath, string targetPath, bool copyAll, bool deleteAll, string errPath)
    {
      bool success = true;
      bool targetCorrupt = false;
      List<string> sourceFiles = new List<string>();
      List<string> targetFiles = new List<string>();
      List<string> errors = new List<string>();

      Console.WriteLine("Creating list of source files...");
      success = GetFiles(sourcePath, sourceFiles, errors);

      if (success)
      {
        Console.WriteLine("Copying new and changed files to target destination...");
        CopyNewAndChangedFiles(sourcePath, targetPath, sourceFiles, errors, copyAll);

        Console.WriteLine("Creating list of target files...");
        // Listed after copying, so the copies just made are part of the list.
        success = GetFiles(targetPath, targetFiles, errors);

        if (success)
        {
          // After copying, the target can hold fewer files than the source only if something went
          // missing, so the backup counts as corrupt and the deletion steps are skipped.
          if (targetFiles.Count >= sourceFiles.Count)
          {
            Console.WriteLine("Checking for deleted files...");
            CompareFiles(sourcePath, targetPath, sourceFiles, targetFiles, errors, deleteAll);

            List<string> sourceFolders = new List<string>();
            List<string> targetFolders = new List<string>();

            Console.WriteLine("Creating list of source folders...");
            // These results are not checked. A listing failure only adds entries to errors, and
            // the folder steps still run.
            GetFolders(sourcePath, sourceFolders, errors);
            Console.WriteLine("Creating list of target folders...");
            GetFolders(targetPath, targetFolders, errors);

            Console.WriteLine("Checking for new empty folders...");
            CreateNewEmptyFolders(sourcePath, targetPath, sourceFolders, errors);

            Console.WriteLine("Creating a new list of target folders...");
            targetFolders.Clear();
            // Listed again so targetFolders includes the folders CreateNewEmptyFolders just added.
            GetFolders(targetPath, targetFolders, errors);

            Console.WriteLine("Checking for deleted folders...");
            CompareFolders(sourcePath, targetPath, sourceFolders, targetFolders, errors);
          }
          else
          {
            Console.WriteLine("Backup at target destination is corrupt, please rerun the synchronization with the -a flag.");
            errors.Add("Backup at target destination is corrupt, please rerun the synchronization with the -a flag.");
            targetCorrupt = true;
          }
        }
        else
        {
          Console.WriteLine("Error could not synchronize!");
          errors.Add("Error could not synchronize!");
        }
      }
      else
      {
        Console.WriteLine("Error could not synchronize!");
        errors.Add("Error could not synchronize!");
      }

      // When the target was judged corrupt, no summary line is added and the corruption message
      // stays last.
      if (!targetCorrupt)
      {
        // errors holds every message of the run, including "Checksum OK" entries after retries.
        // Any entry at all yields the "some errors" summary.
        if (errors.Count == 0)
        {
          Console.WriteLine("Source and Target paths synchronized successfully!");
          errors.Add("Source and Target paths synchronized successfully!");
        }
        else
        {
          Console.WriteLine("Source and Target paths synchronized with some errors!");
          errors.Add("Source and Target paths synchronized with some errors!");
        }
      }

      // FileMode.Create creates or overwrites the log, which gets every entry of errors, one per
      // line, with the summary last.
      if (errPath != null)
      {
        using FileStream fStream = new FileStream(errPath, FileMode.Create, FileAccess.Write);
        using StreamWriter sWriter = new StreamWriter(fStream);

        foreach (string xError in errors)
        {
          sWriter.WriteLine(xError);
        }

        sWriter.Close();
        fStream.Close();
      }
    }
  }
}
