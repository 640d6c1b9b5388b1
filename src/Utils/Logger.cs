using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;

namespace WCF_VELMERA_SolvaLia.Utils
{
    public class Logger : IDisposable
    {
        string filePath;
        string fileName;
        StreamWriter file;
        string DEFAULT_FILE_PATH = ConfigurationManager.AppSettings["LogsFilePath"];

        public Logger()
        {
            filePath = getFilePath();
            fileName = getFileName();
            // The path is joined by plain concatenation, so the configured LogsFilePath must end
            // with a backslash; a missing setting leaves only the file name, relative to the
            // working directory.
            file = File.AppendText(filePath + fileName);
        }

        public Logger(string subcarpeta)
        {
            try
            {
                // Every logger built with the same subfolder within the same second gets the same
                // file name and appends to one file; while another one holds it open, this one
                // cannot open it, its writer stays null and it writes nothing.
                filePath = getFilePath()+ subcarpeta + "\\";
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                fileName = getFileName();
                file = File.AppendText(filePath + fileName);
            } catch
            {

            }            
        }

        public void log(Type clase, string msj)
        {
            var log = string.Format("[{0:dd/MM/yyyy HH:mm:ss}][{1}]:{2}", DateTime.Now, clase.FullName, msj);
            // The writer is not flushed per line; lines reach disk on Dispose.
            file?.WriteLine(log);
        }

        public void log(Type clase, IEnumerable<object> lista)
        {
            foreach (object it in lista)
            {
                // A null item in the list throws here.
                log(clase, it.ToString());
            }
        }

        private string getFilePath()
        {
            var path = ConfigurationManager.AppSettings["LogsFilePath"];
            if (path == null)
            {
                // This fallback reads the same setting, so a missing key still yields null.
                path = DEFAULT_FILE_PATH;
            }
            return path;
        }

        private string getFileName()
        {
            return string.Format("{0:yyyyMMdd_HHmmss}.log", DateTime.Now);
        }

        public void Dispose()
        {
            file?.Dispose();
        }
    }
}
