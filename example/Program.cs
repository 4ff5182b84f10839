using System;
using iUpdWebSrv;

namespace iUpdWebSrvExample
{
   /// <summary>
   /// Serves the folder given on the port given until Enter is pressed.
   /// Usage: iUpdWebSrvExample.exe PORT FOLDER
   /// </summary>
   class Program
   {
      static void Main(string[] args)
      {
         iUpdWebServer server = new iUpdWebServer();
         server.Port = Int32.Parse(args[0]);
         server.RootDir = args[1];
         server.OnMessage += delegate(iUpdWebServerEventArgs e) { Console.WriteLine(e.Message); };
         server.Start();
         Console.ReadLine();
         server.Stop();
      }
   }
}
