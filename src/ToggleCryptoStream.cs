/*
 * Opens a file as a FileStream and returns it wrapped in a SimpleCryptoStream; PipeStream copies
 * one stream into another in 16 KB chunks.
 */
using System.IO;

public static class ToggleCryptoStream {
  public static Stream Open(string path, FileMode fileMode, FileAccess fileAccess) {
    var encryptedStream = new FileStream(path, fileMode, fileAccess);
    return new SimpleCryptoStream(encryptedStream);
  }

  private static void PipeStream(Stream input, Stream output) {
    var buffer = new byte[16 * 1024];
    int bytesRead;
    while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0) {
      output.Write(buffer, 0, bytesRead);
    }
  }
}
