using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace iUpdWebSrv
{
   public class iUpdWebServer
   {
      internal int port = 8080;
      internal string rootDir = String.Empty;
      private TcpListener tcpListener;
      private Thread iUpdWebSrvThread;

      public delegate void MessageHandler(iUpdWebServerEventArgs e);
      private MessageHandler _message_handler;

      /// <summary>
      /// Add and remove retry Combine or Remove until no other thread has replaced the handler list
      /// in between.
      /// </summary>
      public event MessageHandler OnMessage
      {
         add
         {
            MessageHandler oldHandler;
            MessageHandler currentHandler = _message_handler;
            do
            {
               oldHandler = currentHandler;
               MessageHandler newHandler = (MessageHandler)Delegate.Combine(oldHandler, value);
               currentHandler = Interlocked.CompareExchange(ref _message_handler, newHandler, oldHandler);
            } while ((Object)currentHandler != (Object)oldHandler);
         }
         remove
         {
            MessageHandler oldHandler;
            MessageHandler currentHandler = _message_handler;
            do
            {
               oldHandler = currentHandler;
               MessageHandler newHandler = (MessageHandler)Delegate.Remove(oldHandler, value);
               currentHandler = Interlocked.CompareExchange(ref _message_handler, newHandler, oldHandler);
            } while ((Object)currentHandler != (Object)oldHandler);
         }
      }

      public int Port
      {
         get { return port; }
         set { port = value; }
      }

      public string RootDir
      {
         get { return rootDir; }
         set { rootDir = value; }
      }

      private void StartTcpListener()
      {
         bool HaveError = false;
         // Listens on every local interface.
         tcpListener = new TcpListener(IPAddress.Any, port);
         tcpListener.Start();
         WriteLog("Listening On: " + port);
         WriteLog("Directory: " + rootDir);
         // Nothing sets HaveError, so this loop runs until Stop aborts the thread.
         while (!HaveError)
         {
            try
            {
               // Each connection gets its own thread. Accept failures are swallowed, and the loop
               // goes back to accepting.
               iUpdWebRequest request = new iUpdWebRequest(tcpListener.AcceptTcpClient(), this);
               Thread thread = new Thread(request.Process);
               thread.Start();
            }
            catch (SocketException) {}
            catch (Exception) {}
         }
      }

      internal void WriteLog(string EventMessage)
      {
         // Handlers run on the calling worker thread, not on the thread that subscribed. The field
         // is read once, so a handler removed on another thread cannot leave it null before the call.
         MessageHandler handler = _message_handler;
         if (handler != null)
         {
            iUpdWebServerEventArgs e = new iUpdWebServerEventArgs(EventMessage);
            handler(e);
         }
      }

      public void Start()
      {
         iUpdWebSrvThread = new Thread(new ThreadStart(StartTcpListener));
         iUpdWebSrvThread.Start();
      }

      /// <summary>
      /// Aborts the listening thread first, which ends its blocking accept, then stops the listener.
      /// Stopping the listener first leaves the thread failing accepts in a loop, and an abort that
      /// lands in that loop can crash the Mono runtime. If Start was never called, the resulting
      /// exception is swallowed.
      /// </summary>
      public void Stop()
      {
         try
         {
            iUpdWebSrvThread.Abort();
            tcpListener.Stop();
         }
         catch { }
      }

      public bool IsRunning()
      {
          if (iUpdWebSrvThread != null)
              return iUpdWebSrvThread.IsAlive;
          return false;
      }
   }
}
