/*
 * Runs the BackupSync program end to end through its entry point. Each test builds files in its
 * own source and target folders under a random temp root, then calls Run with arguments and
 * scripted console input. It then checks the target tree, the console text and any log file. The
 * constructor creates the folders and Dispose deletes the whole root. Run swaps Console.Out and
 * Console.In for the call and restores them in a finally block, because the console is
 * process-wide state that every test shares.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace BackupSync.Tests
{
  /// <summary>
  /// Runs the program through its entry point, as a user starts it, on a fresh source and target
  /// folder for each test. All tests are in this one class, so xunit never runs two of them at
  /// once while the console is redirected.
  /// </summary>
  public class BackupSyncTests : IDisposable
  {
    /// <summary>
    /// Xunit makes a new class instance for each test, so every test gets its own root named by a
    /// new GUID.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string source;
    private readonly string target;

    public BackupSyncTests()
    {
      source = Path.Combine(root, "src");
      target = Path.Combine(root, "tgt");
      Directory.CreateDirectory(source);
      Directory.CreateDirectory(target);
    }

    public void Dispose()
    {
      // Recursive delete removes source, target and any log file a test wrote under root.
      Directory.Delete(root, true);
    }

    private static string Run(string input, params string[] args)
    {
      TextWriter oldOut = Console.Out;
      TextReader oldIn = Console.In;
      StringWriter output = new StringWriter();
      Console.SetOut(output);
      Console.SetIn(new StringReader(input));

      try
      {
        // Entry points are static, so the instance argument is null and args is passed as the
        // single string-array parameter. An exception thrown by the program reaches the test
        // wrapped in TargetInvocationException, after the finally has restored the console.
        Assembly.Load("BackupSync").EntryPoint.Invoke(null, new object[] { args });
      }
      finally
      {
        Console.SetOut(oldOut);
        Console.SetIn(oldIn);
      }

      return output.ToString();
    }

    private static void Write(string folder, string relativePath, string content)
    {
      // Creates any missing parent folders first, so relativePath may name files inside
      // subfolders.
      Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, relativePath)));
      File.WriteAllText(Path.Combine(folder, relativePath), content);
    }

    private static string[] Lines(string text)
    {
      // Dropping empty entries removes blank lines and the piece after the trailing newline, so
      // Last() returns the final printed line.
      return text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void PlainRunCopiesNewFilesCreatesEmptyFoldersAndDeletesOnlyConfirmedFiles()
    {
      // 1024 * 1024 + 12345 = 1060921 bytes, more than 1 MiB, filled from a fixed seed so the
      // content is the same on every run.
      byte[] big = new byte[1024 * 1024 + 12345];
      new Random(7).NextBytes(big);
      Directory.CreateDirectory(Path.Combine(source, "sub", "deep"));
      File.WriteAllBytes(Path.Combine(source, "sub", "deep", "big.bin"), big);
      Write(source, "a.txt", "a");
      Write(source, Path.Combine("sub", "b.txt"), "b");
      Directory.CreateDirectory(Path.Combine(source, "empty"));
      Write(target, "x.txt", "x");
      Write(target, "y.txt", "y");
      Directory.CreateDirectory(Path.Combine(target, "extra"));

      // The two answers go to the delete prompts. The test expects x.txt to be removed after the Y
      // and y.txt to be kept after the n, while the extra folder is also expected to be gone.
      string output = Run("Y\nn\n", source, target);

      Assert.Equal(big, File.ReadAllBytes(Path.Combine(target, "sub", "deep", "big.bin")));
      Assert.Equal("a", File.ReadAllText(Path.Combine(target, "a.txt")));
      Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
      Assert.True(Directory.Exists(Path.Combine(target, "empty")));
      Assert.False(File.Exists(Path.Combine(target, "x.txt")));
      Assert.True(File.Exists(Path.Combine(target, "y.txt")));
      Assert.False(Directory.Exists(Path.Combine(target, "extra")));
      Assert.Equal("Source and Target paths synchronized successfully!", Lines(output).Last());
    }

    [Fact]
    public void CopyAllOverwritesAChangedFile()
    {
      Write(source, "a.txt", "new");
      Write(target, "a.txt", "old");

      // Off Windows, a plain run without -a is expected to leave the differing file untouched. On
      // Windows this check is skipped.
      if (!OperatingSystem.IsWindows())
      {
        Run("", source, target);
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "a.txt")));
      }

      // With -a, the file is expected to be overwritten even though a copy already exists.
      Run("", "-a", source, target);

      Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
    }

    [Fact]
    public void DeleteAllDeletesExtraFilesWithoutAsking()
    {
      Write(source, "a.txt", "a");
      Write(source, "c.txt", "c");
      Write(target, "a.txt", "a");
      Write(target, "b.txt", "b");
      Write(target, "c.txt", "c");
      Write(target, Path.Combine("gone", "x.txt"), "x");

      // The input is empty, so a prompt would have nothing to read. The test expects no prompt,
      // and expects the gone folder to be removed together with its file.
      string output = Run("", "-d", source, target);

      Assert.DoesNotContain("Are you sure", output);
      Assert.True(File.Exists(Path.Combine(target, "a.txt")));
      Assert.True(File.Exists(Path.Combine(target, "c.txt")));
      Assert.False(File.Exists(Path.Combine(target, "b.txt")));
      Assert.False(Directory.Exists(Path.Combine(target, "gone")));
    }

    [Fact]
    public void LogFileReplacesAnEarlierLogWithTheErrorsAndTheSummary()
    {
      string log = Path.Combine(root, "log.txt");
      File.WriteAllText(log, "earlier run\n");
      Write(source, "a.txt", "a");
      Write(target, Path.Combine("kept", "k.txt"), "k");

      // The single n answers the prompt for the target's extra content. The test expects the
      // earlier log text to be replaced, not appended to. It expects the first log line to name
      // the kept folder and also to appear on the console, and the second line to be the error
      // summary.
      string output = Run("n\n", "-l", log, source, target);

      string[] logLines = File.ReadAllLines(log);
      Assert.Equal(2, logLines.Length);
      Assert.Contains(Path.Combine(target, "kept"), logLines[0]);
      Assert.Contains(logLines[0], Lines(output));
      Assert.Equal("Source and Target paths synchronized with some errors!", logLines[1]);
    }

    [Theory]
    [InlineData("-l", "LOG", "-d", "-a")]
    [InlineData("-d", "-l", "LOG", "-a")]
    public void FlagsInAnyOrderActTogether(params string[] flags)
    {
      string log = Path.Combine(root, "log.txt");
      Write(source, "a.txt", "new");
      Write(target, "a.txt", "old");
      Write(target, "b.txt", "b");

      // LOG is replaced by the log path, and source and target go last, e.g. -d, -l, <log>, -a,
      // <src>, <tgt>.
      Run("", flags.Select(flag => flag == "LOG" ? log : flag).Concat(new[] { source, target }).ToArray());

      Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
      Assert.False(File.Exists(Path.Combine(target, "b.txt")));
      Assert.Equal("Source and Target paths synchronized successfully!", File.ReadAllLines(log).Last());
    }

    [Theory]
    [InlineData("Too few arguments...", "SRC")]
    [InlineData("Argument Error...", "-x", "SRC", "TGT")]
    [InlineData("Too many arguments...", "-a", "-d", "-l", "log", "-x", "SRC", "TGT")]
    [InlineData("Error: Source or target directory does not exist.", "-a", "MISSING", "TGT")]
    [InlineData("Error: Source or target directory does not exist.", "-l", "log", "-d", "SRC", "MISSING")]
    public void ArgumentErrorsCopyNothing(string message, params string[] args)
    {
      Write(source, "a.txt", "a");

      // The placeholders become real paths. MISSING is a folder under root that is never created.
      string output = Run("", args.Select(arg => arg == "SRC" ? source : arg == "TGT" ? target : arg == "MISSING" ? Path.Combine(root, "missing") : arg).ToArray());

      Assert.Contains(message, Lines(output));
      // The usage line is expected only for count and flag errors, that is, messages not starting
      // with "Error", and not for a missing folder.
      Assert.Equal(!message.StartsWith("Error"), output.Contains("Usage: BackupSync.exe [-a] [-d] [-l logfilename] sourcepath targetpath"));
      // An empty target shows that not even a.txt was copied.
      Assert.Empty(Directory.GetFileSystemEntries(target));
    }

    [Fact]
    public void OnlyAnExactCapitalYDeletes()
    {
      Write(target, "p.txt", "p");
      Write(target, "q.txt", "q");

      // Neither a lowercase y nor an empty line may count as a yes.
      Run("y\n\n", source, target);

      Assert.True(File.Exists(Path.Combine(target, "p.txt")));
      Assert.True(File.Exists(Path.Combine(target, "q.txt")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("sub")]
    public void TooLongPathInTheSourceStopsTheRun(string folder)
    {
      Write(source, "a.txt", "a");
      // 250 letters plus ".txt" make a 254-character name, placed at the source root or under sub.
      // The run must report failure and leave the target empty, so a.txt is not copied either.
      Write(source, Path.Combine(folder, new string('L', 250) + ".txt"), "long");

      string output = Run("", source, target);

      Assert.Contains("Error could not synchronize!", Lines(output));
      Assert.Empty(Directory.GetFileSystemEntries(target));
    }

    [Fact]
    public void DeletionWalksPassOverSourceEntriesMissingFromTheTarget()
    {
      Write(source, "a.txt", "a");
      Write(source, "b.txt", "b");
      Write(source, "c.txt", "c");
      Directory.CreateDirectory(Path.Combine(source, "e"));
      Directory.CreateDirectory(Path.Combine(source, "f"));
      // The folder b.txt makes the copy of b.txt fail, and the file e makes creating the folder e fail.
      Directory.CreateDirectory(Path.Combine(target, "b.txt"));
      Write(target, "d.txt", "d");
      Write(target, "e", "blocks the folder e");

      // The test expects the failures for b.txt and e not to stop the rest of the run. d.txt must
      // still be listed for deletion, c.txt must not be, and the folder f must exist.
      string output = Run("", source, target);

      Assert.Contains("d.txt does not exist in source path and will be deleted.", Lines(output));
      Assert.DoesNotContain("c.txt does not exist in source path and will be deleted.", Lines(output));
      Assert.True(Directory.Exists(Path.Combine(target, "f")));
    }

    [Fact]
    public void ChecksumErrorOnEveryAttemptIsLoggedAndNotReportedAsSuccess()
    {
      string log = Path.Combine(root, "log.txt");
      // A file under /proc reports length 0 but has content, so each copy of it comes out empty.
      File.CreateSymbolicLink(Path.Combine(source, "version"), "/proc/version");

      Run("", "-l", log, source, target);

      // The log is expected to hold exactly three checksum error lines and then the error summary.
      Assert.Equal(new[] { "Checksum error: version", "Checksum error: version", "Checksum error: version", "Source and Target paths synchronized with some errors!" }, File.ReadAllLines(log));
    }

    [Fact]
    public void CorruptTargetEndsWithTheCorruptMessageAndDeletesNothing()
    {
      string log = Path.Combine(root, "log.txt");
      Write(source, "a.txt", "a");
      Write(source, Path.Combine("sub", "b.txt"), "b");
      Write(source, Path.Combine("sub", "c.bin"), "c");
      // A folder named a.txt in the target stands where the file should go. The test expects both
      // sub files to be copied anyway and no delete prompt. It expects console and log to end with
      // the corrupt message, and the log to name the blocked path.
      Directory.CreateDirectory(Path.Combine(target, "a.txt"));

      string output = Run("", "-l", log, source, target);

      string corrupt = "Backup at target destination is corrupt, please rerun the synchronization with the -a flag.";
      Assert.Equal(corrupt, Lines(output).Last());
      Assert.DoesNotContain("Are you sure", output);
      Assert.True(File.Exists(Path.Combine(target, "sub", "b.txt")));
      Assert.True(File.Exists(Path.Combine(target, "sub", "c.bin")));
      string[] logLines = File.ReadAllLines(log);
      Assert.Equal(corrupt, logLines.Last());
      Assert.Contains(logLines, line => line.Contains(Path.Combine(target, "a.txt")));
    }
  }
}
