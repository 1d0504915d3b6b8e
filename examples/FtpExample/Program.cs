/*
 * Runs a round trip against an FTP server: it uploads a local file, prints the server's file list,
 * downloads the file into memory and compares the bytes, then deletes the file and closes. Exit
 * codes are 0 when every step succeeds, 1 when a client call fails and 2 for wrong arguments, with
 * Check printing each failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Keyence.AR.Communication;

// Usage: FtpExample ADDRESS PORT FILE
// Uploads FILE, lists the server's files, downloads FILE back, compares, deletes it and closes.
internal static class Program
{
    private static int Main(string[] args)
    {
        // Exactly three arguments are needed; any other count prints the usage and exits with 2,
        // which is kept apart from 1 for a failed call.
        if (args.Length != 3)
        {
            Console.WriteLine("usage: FtpExample ADDRESS PORT FILE");
            return 2;
        }
        // Only the file name goes to the server, so dir/a.bin is uploaded, listed, downloaded and
        // deleted as a.bin.
        string name = Path.GetFileName(args[2]);
        byte[] content = File.ReadAllBytes(args[2]);

        using (FtpRequestClient client = new FtpRequestClient(IPAddress.Parse(args[0])))
        {
            client.Port = int.Parse(args[1]);
            client.CommandTimeout = 5000;
            client.DataTimeout = 5000;

            // The || stops at the first failure, so Upload runs only after Open succeeds;
            // returning inside the using still disposes the client.
            if (!Check("Open", client.Open()) ||
                !Check("Upload", client.Upload(name, new MemoryStream(content))))
            {
                return 1;
            }

            List<FtpFileInfo> files = new List<FtpFileInfo>();
            if (!Check("GetFileList", client.GetFileList(files)))
            {
                return 1;
            }
            foreach (FtpFileInfo file in files)
            {
                Console.WriteLine("{0,-30} {1:yyyy-MM-dd HH:mm}", file.Name, file.Time);
            }

            MemoryStream downloaded = new MemoryStream();
            if (!Check("Download", client.Download(name, downloaded)))
            {
                return 1;
            }
            // A mismatch prints differ but does not fail the run, which still deletes, closes and
            // exits with 0.
            Console.WriteLine(downloaded.ToArray().SequenceEqual(content) ? "match" : "differ");

            if (!Check("Delete", client.Delete(name)) || !Check("Close", client.Close()))
            {
                return 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Prints a failed call's result; true on success.
    /// </summary>
    private static bool Check(string call, CommunicationResult result)
    {
        // The result converts to bool by its implicit operator, which is true only for error code
        // 0.
        if (!result)
        {
            Console.WriteLine("{0} failed: {1}", call, result.GetDebugInfo());
        }
        return result;
    }
}
