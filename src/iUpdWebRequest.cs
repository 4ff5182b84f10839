/*
 * Serves one accepted TCP connection as a minimal HTTP file responder. Process reads the request
 * text and takes its second space-separated token as a path relative to the parent server's
 * rootDir. It then streams that file back after a hand-built header, or answers 404 when the file
 * is missing. A named mutex, shared by every thread that opens the same name, makes lookup and
 * sending run one request at a time. Each outcome is reported through the parent's WriteLog event
 * and is also appended by AddToLog to a text file beside the assembly.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Text;
using System.IO;
using System.Reflection;

namespace iUpdWebSrv
{
    internal class iUpdWebRequest
    {
      /// <summary>
      /// The accepted connection, owned by this object; Process closes it when it finishes.
      /// </summary>
      private TcpClient tcpClient;
      /// <summary>
      /// Sized in Process from the socket's receive buffer and reused for each chunk that is read.
      /// </summary>
      private byte[] readBuffer;
      /// <summary>
      /// Supplies rootDir and the WriteLog event sink.
      /// </summary>
      private iUpdWebServer parent;

      internal iUpdWebRequest(TcpClient client, iUpdWebServer parent)
      {
         tcpClient = client; 
         this.parent = parent;
      }
   
      /// <summary>
      /// Opens, writes and disposes the log file on every call, creating the file if it is absent.
      /// A null or empty message writes a blank line, and any other message gets a local timestamp
      /// prefix. Any failure is swallowed, so logging cannot end a request.
      /// </summary>
      private void AddToLog(string message) {
         try
         {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string LogFile = Path.Combine(assemblyDir, "iUpdWebSrvLog.txt");
            TextWriter tw = !File.Exists(LogFile) ? File.CreateText(LogFile) : File.AppendText(LogFile);
            try
            {
               if (string.IsNullOrEmpty(message))
                  tw.WriteLine();
               else
                  tw.WriteLine(DateTime.Now.ToString() + ": " + message);

               tw.Flush();
            }
            finally
            {
               if (tw != null)
                   tw.Dispose();
            }
         }
         catch { }
      }

      public void Process()
      {
         try
         {
             readBuffer = new byte[tcpClient.ReceiveBufferSize];
             String requestData = "";
             int bytesRead = 0;
             using (NetworkStream stream = tcpClient.GetStream())
             {
                 try
                 {
                     do
                     {
                         // Reads until nothing more is buffered on the socket, so bytes that
                         // arrive after that are not part of requestData.
                         bytesRead = stream.Read(readBuffer, 0, readBuffer.Length);
                         // ASCII decoding turns each non-ASCII byte into '?', so only the ASCII
                         // content of the request is kept.
                         requestData += Encoding.ASCII.GetString(readBuffer, 0, bytesRead);
                     }
                     while (stream.DataAvailable);

                     String strmsg = String.Empty;
                     // Check for empty string.
                     if (!String.IsNullOrEmpty(requestData))
                     {
                         String mutexName = "iUpdWebSrvMutex";
                         Mutex mutex = null;
                         bool createNew;
                         // Opens the mutex if another request already created it; otherwise
                         // creates it with a rule granting authenticated users Modify and
                         // Synchronize. If opening with full rights is denied, it retries, asking
                         // only for those two rights.
                         try
                         {
                             mutex = Mutex.OpenExisting(mutexName);
                         }
                         catch (WaitHandleCannotBeOpenedException)
                         {
                             SecurityIdentifier authenticatedUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                             MutexSecurity mSec = new MutexSecurity();
                             MutexAccessRule rule = new MutexAccessRule(authenticatedUsersSid, MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow);
                             mSec.AddAccessRule(rule);
                             mutex = new Mutex(false, mutexName, out createNew, mSec);
                         }
                         catch (UnauthorizedAccessException)
                         {
                             mutex = Mutex.OpenExisting(mutexName, MutexRights.Modify | MutexRights.Synchronize);
                         }
                         try
                         {
                             // Blocks until no other holder of the mutex is serving a file.
                             mutex.WaitOne();
                             // For "GET /dir/a%20b.bin?x=1 HTTP/1.1", tokens[1] is
                             // "/dir/a%20b.bin?x=1". Input without a space makes this index throw,
                             // which the outer catch logs.
                             string[] tokens = requestData.Split(' ');

                             // Traced on that example: slashes become backslashes, edge
                             // backslashes are trimmed, %20 becomes a space and every ".." is
                             // removed, giving "dir\a b.bin?x=1". The cut at the first '?' then
                             // gives "dir\a b.bin". Only %20 is decoded; other escapes stay
                             // literal.
                             string filename = tokens[1].Replace("/", "\\").Trim('\\').Replace("%20", " ").Replace("..", "");
                             if (filename.Contains("?"))
                                filename = filename.Remove(filename.IndexOf("?"));
                             // A rooted name is emptied so Path.Combine keeps rootDir in front.
                             // The empty name then resolves to rootDir itself, which is a
                             // directory, so FileInfo.Exists is false and a 404 follows.
                             if (Path.IsPathRooted(filename))
                                filename = String.Empty;
                             // Check to see if the file exists or not.
                             string fullFilename = Path.Combine(parent.rootDir, filename);

                             FileInfo fileInfo = new FileInfo(fullFilename);
                             if (fileInfo.Exists)
                             {
                                 string client = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString();
                                 // The log records the raw path token, before decoding and before
                                 // the query is cut off.
                                 string file = tokens[1].Replace("/", "\\").Trim('\\');
                                 parent.WriteLog(String.Format("Client: {0} request File: {1}", client, file));
                                 AddToLog(String.Format("Client: {0} request File: {1}", client, file));
                                 // Content-Length comes from the FileInfo taken at lookup, and the
                                 // empty line that closes the header block comes just before the
                                 // raw file bytes.
                                 strmsg = "HTTP/1.1 200 Ok\n";
                                 strmsg += "Server: iUpdWebSerber\n";
                                 strmsg += "Date: " + DateTime.UtcNow.ToString("r") + "\n";
                                 strmsg += "Content-type: application/iUpdateFile\n";
                                 strmsg += "Expires: Sat, 26 Jul 1997 05:00:00 GMT\n";
                                 strmsg += "Cache-Control: no-cache\n";
                                 strmsg += "Content-Disposition: filename= " + Path.GetFileName(fileInfo.FullName) + "\n";
                                 strmsg += "Content-Length: " + fileInfo.Length + "\n";
                                 strmsg += "Content-Transfer-Encoding: binary\n";
                                 strmsg += "\n";
                                 byte[] HeaderData = Encoding.ASCII.GetBytes(strmsg);
                                 stream.Write(HeaderData, 0, HeaderData.Length);
                                 // FileShare.Read lets other readers open the file at the same
                                 // time. The file is copied in chunks the size of the socket's
                                 // send buffer until Read returns 0.
                                 using (FileStream sourceStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                                 {
                                     byte[] buffer = new byte[tcpClient.SendBufferSize];
                                     int bytesCount;
                                     while ((bytesCount = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                                     {
                                         stream.Write(buffer, 0, bytesCount);
                                     }
                                 }
                             }
                             else
                             {
                                 parent.WriteLog("File not Found: " + tokens[1].Replace("/", "\\").Trim('\\'));
                                 AddToLog("File not Found: " + tokens[1].Replace("/", "\\").Trim('\\'));
                                 // The 404 carries no headers and no body.
                                 strmsg = "HTTP/1.1 404 Not Found\n";
                                 strmsg += "\n";
                                 byte[] HeaderData = Encoding.ASCII.GetBytes(strmsg);
                                 stream.Write(HeaderData, 0, HeaderData.Length);
                             }
                         }
                         finally
                         {
                             // Released in finally so a failure while sending does not leave later
                             // requests blocked on the mutex, and this request's handle is closed.
                             mutex.ReleaseMutex();
                             mutex.Close();
                         }
                     }
                     else
                     {
                         // An empty read, as when the client sends nothing, gets a bare 200 with
                         // no file lookup.
                         strmsg = "HTTP/1.1 200 Ok\n";
                         strmsg += "\n";
                         byte[] HeaderData = Encoding.ASCII.GetBytes(strmsg);
                         stream.Write(HeaderData, 0, HeaderData.Length);
                     }
                 }
                 catch (Exception except)
                 {
                     // Errors from parsing, the mutex, the file or the socket are logged here, not
                     // rethrown.
                     parent.WriteLog(except.ToString());
                     AddToLog(except.ToString());
                 }
                 finally
                 {
                     // Closes the stream and the connection before the worker thread is aborted,
                     // so the socket is released even when sending failed.
                     stream.Close();
                     tcpClient.Close();
                     Thread.CurrentThread.Abort();
                 }
             }
         }
         catch { }
      }
   }
}
