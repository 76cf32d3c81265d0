using ZALDETOR;
using PelbeLia;
using System.Collections.Generic;
using System.ServiceProcess;

namespace ZALDETOR
{
    /// <summary>
    /// Terminal-side link to the background service: pipe messages, reader lists, tray icon and
    /// current settings. The SendMessage overloads match ZaldetorPipe's.
    /// </summary>
    public interface IServiceCommunication
    {
        Tray TrayIcon { get; set; }
        List<string> Readers {get; set; }
        List<string> InactiveReaders { get; set; }

        bool SendMessage(PipeCodes code, string message = "");
        bool SendMessage(PipeCodes code, object obj);
        bool StartPipeClient();
        bool ReconnectToService();

        bool CheckService();
        Settings GetCurrentSettings();
        void StopPipe();

    }

    
}
