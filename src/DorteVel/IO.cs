using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using NLog;

namespace DorteVel
{
  internal static class IO
  {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    [DebuggerStepThrough]
    public static string ReadNextLine(this TextReader reader)
    {
      var line = reader.ReadLine();
      while (line != null && (line = line.Trim()) == "")
        line = reader.ReadLine();
      return line;
    }

    /// <summary>
    /// Read part or all of a file from disk.
    /// </summary>
    /// <param name="zipFileName">The full path to the zip file.</param>
    /// <param name="targetFile">The name of the file within the zip file.
    /// The name is case-sensitive. If no file matching the name is found
    /// an exception will be thrown.</param>
    /// <param name="byteLimit">The number of bytes to return (-1=whole file).</param>
    /// <param name="startPosition">The offset (in bytes) of the first byte to return (0=first byte).</param>
    /// <returns>A byte array containing the specified part of the file read from disk.</returns>
    public static byte[] ReadFileFromZip(string zipFileName, ZipEntry targetFile, long byteLimit = -1, long startPosition = 0)
    {
      FileStream inputFileStream = null;
      try
      {
        // Both a missing archive and a missing entry surface as FileNotFoundException naming the
        // entry and the archive.
        inputFileStream = File.OpenRead(zipFileName);
        return ReadFileFromZip(inputFileStream, targetFile, byteLimit, startPosition);
      }
      catch (FileNotFoundException ex)
      {
        throw new FileNotFoundException(string.Format("{0} not found in {1}.", targetFile.Name, zipFileName), ex);
      }
      finally
      {
        if (inputFileStream != null)
        {
          inputFileStream.Close();
          inputFileStream.Dispose();
        }
      }
    }

    /// <summary>
    /// Entries are scanned in stream order and the first exact, case-sensitive match on Name wins;
    /// only targetFile.Name is used.
    /// </summary>
    public static byte[] ReadFileFromZip(Stream zipFileStream, ZipEntry targetFile, long byteLimit = -1, long startPosition = 0)
    {
      ZipInputStream zipInputStream = null;
      try
      {
        zipInputStream = new ZipInputStream(zipFileStream);
        var zipEntry = zipInputStream.GetNextEntry();
        while (zipEntry != null)
        {
          if (zipEntry.Name == targetFile.Name)
            break;
          else zipEntry = zipInputStream.GetNextEntry();
        }
        if (zipEntry == null)
          throw new FileNotFoundException(string.Format("{0} not found Zip Stream.", targetFile.Name));

        // The entry is copied out first: the zip stream's Length is the size in the entry's local
        // header, which a streamed zip leaves unknown.
        var entryStream = new MemoryStream();
        zipInputStream.CopyTo(entryStream);
        entryStream.Position = 0;
        return ReadData(entryStream, byteLimit, startPosition);
      }
      finally
      {
        if (zipInputStream != null)
          zipInputStream.Close();
      }
    }

    /// <summary>
    /// Read part or all of a file from disk.
    /// </summary>
    /// <param name="tarballName">The full path to the tarball file.</param>
    /// <param name="targetFile">The name of the file within the tarball.
    /// The name is case-sensitive. If no file matching the name is found
    /// an exception will be thrown.</param>
    /// <returns>A byte array containing the specified part of the file read from disk.</returns>
    public static byte[] ReadFileFromTarball(string tarballName, TarEntry targetFile)
    {
      FileStream inputFileStream = null;
      try
      {
        inputFileStream = File.OpenRead(tarballName);
        return ReadFileFromTarball(inputFileStream, targetFile);
      }
      catch (FileNotFoundException ex)
      {
        throw new FileNotFoundException(string.Format("{0} not found in {1}.", targetFile.Name, tarballName), ex);
      }
      finally
      {
        if (inputFileStream != null)
        {
          inputFileStream.Close();
          inputFileStream.Dispose();
        }
      }
    }

    public static byte[] ReadFileFromTarball(Stream tarballStream, TarEntry targetFile)
    {
      GZipStream gzipStream = null;
      TarInputStream tarInputStream = null;
      try
      {
        // The stream must hold a gzip-compressed tar archive.
        gzipStream = new GZipStream(tarballStream, CompressionMode.Decompress);
        tarInputStream = new TarInputStream(gzipStream);
        // The tar stream is kept from closing gzipStream, which the finally block closes itself.
        tarInputStream.IsStreamOwner = false;
        var tarEntry = tarInputStream.GetNextEntry();
        while (tarEntry != null)
        {
          if (tarEntry.Name == targetFile.Name)
            break;
          else tarEntry = tarInputStream.GetNextEntry();
        }
        if (tarEntry == null)
          throw new FileNotFoundException(string.Format("{0} not found in Tarball Stream.", targetFile.Name));

        // The cast to int limits an entry to int.MaxValue bytes.
        using (var s = new MemoryStream((int)tarEntry.Size))
        {
          tarInputStream.CopyEntryContents(s);
          return s.GetBuffer();
        }
      }
      finally
      {
        if (tarInputStream != null)
        {
          tarInputStream.Close();
          tarInputStream.Dispose();
        }
        if (gzipStream != null)
        {
          gzipStream.Close();
          gzipStream.Dispose();
        }
      }
    }

    public static byte[] ReadFileFromDisk(string fileName, long byteLimit=-1, long startPosition=0)
    {
      FileStream fileStream = null;
      try
      {
        // FileShare.Read lets other readers open the file at the same time.
        fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadData(fileStream, byteLimit, startPosition);
      }
      finally
      {
        if (fileStream != null) 
          fileStream.Close();
      }
    }

    private static byte[] ReadData(this Stream fs, long byteLimit=-1, long startPosition=0)
    {
      // startPosition is clamped to the range 0 to Length; a byteLimit of zero or less means the
      // rest of the stream from startPosition.
      if (startPosition < 0)
        startPosition = 0;
      else if (startPosition > fs.Length)
        startPosition = fs.Length;
      if (byteLimit <= 0)
        byteLimit = fs.Length - startPosition;

      var skippedBytes = fs.SkipForward(startPosition);
      // A short skip raises IOException instead of returning data from the wrong offset.
      if (skippedBytes != startPosition)
        throw new IOException(string.Format("Error seeking stream to position {0}", startPosition));
      return fs.ReadBytes(byteLimit);
    }

    private static byte[] ReadBytes(this Stream fs, long byteLimit)
    {
      // The buffer is always byteLimit long; if the stream ends early the tail stays zero, e.g.
      // limit 10 with 6 bytes left gives 6 data bytes then 4 zeros.
      var buffer = new byte[byteLimit];
      int totalBytesRead = 0;
      while (totalBytesRead < byteLimit)
      {
        // Read may return fewer bytes than requested, so the loop continues until the limit or end
        // of stream.
        int bytesRead = fs.Read(buffer, totalBytesRead, (int)(byteLimit - totalBytesRead));
        if (bytesRead <= 0)
          break;
        totalBytesRead += bytesRead;
      }
      return buffer;
    }

    private static long SkipForward(this Stream fs, long skipCount)
    {
      // Seek returns the new absolute position, which the caller compares with skipCount, so this
      // only agrees when the stream starts at position 0.
      if (skipCount > 0 && fs.CanSeek)
      {
        return fs.Seek(skipCount, SeekOrigin.Current);
      }

      // Streams that cannot seek are read and discarded; the result is the bytes actually
      // consumed, less than skipCount at end of stream.
      int totalBytesRead = 0;
      var readBuffer = new byte[skipCount];
      while (totalBytesRead < skipCount)
      {
        int bytesRead = fs.Read(readBuffer, totalBytesRead, (int)skipCount - totalBytesRead);
        if (bytesRead <= 0)
          break;
        totalBytesRead += bytesRead;
      }

      return totalBytesRead;
    }

    /// <summary>
    /// Printing runs on a thread-pool thread and returns at once; errors are logged, never thrown
    /// to the caller.
    /// </summary>
    public static void PrintHtmlDocument(string fileName)
    {
      ThreadPool.QueueUserWorkItem(a =>
      {
        try
        {
          using (var completed = new ManualResetEvent(false))
          using (var pump = new WebPagePump())
          {
            pump.Completed += wb =>
            {
              wb.Print();
              completed.Set();
            };
            pump.Navigate(new Uri(fileName));
            // Waits up to 30 s for the page to load and print, then 60 s more before the pump is
            // disposed.
            if (completed.WaitOne(30000))
              Thread.Sleep(60000);
          }
        }
        catch (Exception e)
        {
          Logger.Error(e, "Error printing \"{0}\":", fileName);
        }
      });
    }
  }
}
