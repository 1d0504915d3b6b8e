/*
 * Declares a file-transfer client that is opened, moves files by remote name to or from a caller's
 * Stream, lists entries into a caller's list, deletes files and changes directory, and is then
 * closed, with Cancel and ForceClose as ways to stop early.
 */
using System.Collections.Generic;
using System.IO;

namespace Keyence.AR.Communication
{
    /// <summary>
    /// A client that moves files to and from a device.
    /// </summary>
    public interface IFileTransferRequestClient
    {
        CommunicationResult Open();

        CommunicationResult Close();

        CommunicationResult ForceClose();

        CommunicationResult Cancel();

        CommunicationResult Upload(string remoteName, Stream stream);

        CommunicationResult UploadForFirmwareUpdate(string remoteName, Stream stream);

        CommunicationResult Download(string remoteName, Stream stream);

        CommunicationResult GetFileList(IList<FtpFileInfo> fileList);

        CommunicationResult GetFileList(string remotePath, IList<FtpFileInfo> fileList);

        CommunicationResult GetFileSystemEntriesList(string remotePath, IList<FtpFileInfo> fileSystemEntriesList);

        CommunicationResult Delete(string remoteName);

        CommunicationResult ChangeWorkingDirectory(string remotePath);
    }
}
